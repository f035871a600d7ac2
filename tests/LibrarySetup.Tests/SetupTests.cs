/*
 * Exercises the setup program against the real file system and per-user registry: folder
 * validation, installing, updating once the library process exits, uninstalling with or without
 * data, detecting an existing installation, and rolling back a failed update. xUnit creates a new
 * instance for each test, so the constructor clears any earlier installation folder and uninstall
 * key before every test. Private Setup methods are reached through Call, which rethrows the inner
 * exception so assertions see its real type. The Install helper always passes the default program
 * and book folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Setup installs into $XDG_DATA_HOME/Library and registers under $HOME/.mono/registry; Mono reads HOME
// once at start-up, so test.runsettings gives the test run a temporary HOME and XDG_DATA_HOME.
public class SetupTests {
  const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TordanexBookshelf";
  readonly string directory, app, maintenance, books;

  public SetupTests() {
    directory = LibraryLocations.InstallDirectory;
    // Guards the deletion below: it only proceeds when the install folder lies under the temporary
    // path set up for the test run.
    Assert.StartsWith(Path.GetTempPath(), directory);
    app = Path.Combine(directory, "Bookshelf.exe");
    maintenance = Path.Combine(directory, "UninstallBookshelf.exe");
    books = LibraryLocations.DefaultBookDirectory(LibraryLocations.DataDirectory);
    if (Directory.Exists(directory)) Directory.Delete(directory, true);
    // Passing false makes a missing key a no-op instead of an error.
    Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
  }

  static object Call(string method, object argument) {
    try {
      return typeof(Setup).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { argument });
    } catch (TargetInvocationException error) {
      // Rethrows the real exception and keeps its stack trace; the following throw is unreachable
      // but the compiler requires it.
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
      throw;
    }
  }

  static T Get<T>(InstallWizard wizard, string name) {
    // Reads a private instance field of the wizard by name, so a renamed field breaks these tests.
    return (T)typeof(InstallWizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
  }

  static InstallResult Install(bool update) {
    return Setup.Install(new InstallOptions { ProgramDirectory = LibraryLocations.InstallDirectory,
      BookDirectory = LibraryLocations.DefaultBookDirectory(LibraryLocations.DataDirectory), UpdateExisting = update },
      new Progress<InstallProgress>());
  }

  [Fact]
  public void FoldersMustBeTheSharedLibraryFolders() {
    // Surrounding spaces, quotes and a trailing slash are stripped, yielding the plain install
    // path.
    Assert.Equal(directory, Setup.ValidateProgramDirectory(" \"" + directory + "/\" "));
    Assert.Equal(books, Setup.ValidateBookDirectory(books));
    // Rejects a relative path, the install folder's parent, and the program folder reused as the
    // book folder.
    Assert.Contains("полный путь", Assert.Throws<IOException>(() => Setup.ValidateProgramDirectory("Library")).Message);
    Assert.Contains("общую папку", Assert.Throws<IOException>(() => Setup.ValidateProgramDirectory(Path.GetDirectoryName(directory))).Message);
    Assert.Contains("Папка для книг", Assert.Throws<IOException>(() => Setup.ValidateBookDirectory(directory)).Message);
  }

  [Fact]
  public void InstallPutsBothFilesInPlaceAndRegistersTheUninstaller() {
    Assert.Equal(app, Install(false).ApplicationPath);
    Assert.Equal("Bookshelf", AssemblyName.GetAssemblyName(app).Name);
    // The maintenance program is a byte-for-byte copy of the setup assembly.
    Assert.Equal(File.ReadAllBytes(typeof(Setup).Assembly.Location), File.ReadAllBytes(maintenance));
    Assert.True(Directory.Exists(books));
    using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
      Assert.Equal("\"" + maintenance + "\" --uninstall", key.GetValue("UninstallString"));
  }

  [Fact]
  public void AfterTheLibraryExitsTheInstallerUpdatesTheInstalledCopy() {
    Install(false);
    // Overwrites the program with text so the final assembly-name check proves it was rewritten.
    File.WriteAllText(app, "older");
    // A short-lived process whose id is passed to setup as the library to wait for.
    using (var library = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false })) {
      int exit = -1;
      // Main runs on an STA thread because it shows a Windows Forms wizard; as a background thread
      // it cannot keep the test process alive.
      var main = new Thread(() => exit = (int)Call("Main", new[] { "--after-library-exit", library.Id.ToString() })) { IsBackground = true };
      main.SetApartmentState(ApartmentState.STA);
      main.Start();
      InstallWizard wizard = null;
      // Polls for up to 30 seconds until the wizard reaches step 5; by then the library process
      // must have exited, showing that setup waited for it.
      Assert.True(SpinWait.SpinUntil(() => (wizard = Application.OpenForms.OfType<InstallWizard>().FirstOrDefault()) != null
        && Get<int>(wizard, "step") == 5, 30000));
      Assert.True(library.HasExited);
      // Runs on the wizard's UI thread; clearing launch keeps Finish from starting the library.
      wizard.Invoke((Action)(() => { Get<CheckBox>(wizard, "launch").Checked = false; Get<Button>(wizard, "next").PerformClick(); }));
      Assert.True(main.Join(10000));
      Assert.Equal(0, exit);
    }
    Assert.Equal("Bookshelf", AssemblyName.GetAssemblyName(app).Name);
  }

  [Fact]
  public void UninstallKeepingDataRemovesOnlyTheProgram() {
    Install(false);
    string catalog = Path.Combine(LibraryLocations.DataDirectory, "shelves.xml");
    File.WriteAllText(catalog, "<library/>");
    Call("RemoveInstallation", directory);
    Assert.False(File.Exists(app) || File.Exists(maintenance));
    Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    // The catalog and book folder survive when only the installation is removed.
    Assert.True(File.Exists(catalog) && Directory.Exists(books));
  }

  [Fact]
  public void UninstallWithDataRemovesTheWholeLibraryFolder() {
    Install(false);
    File.WriteAllText(Path.Combine(books, "book.pdf"), "%PDF");
    // Removing the data first and then the installation leaves no install folder behind.
    Call("RemoveLibraryData", LibraryLocations.DataDirectory);
    Call("RemoveInstallation", directory);
    Assert.False(Directory.Exists(directory));
  }

  [Fact]
  public void WithoutRegistryBothFilesAndTheBookshelfAssemblyAreNeeded() {
    Directory.CreateDirectory(directory);
    File.WriteAllText(app, "not a program");
    File.Copy(typeof(Setup).Assembly.Location, maintenance);
    // A non-assembly program file fails; with the real Bookshelf resource it passes; without the
    // maintenance file it fails again.
    Assert.False(Setup.HasInstalledLibrary(directory));
    using (var program = typeof(Setup).Assembly.GetManifestResourceStream("Bookshelf.exe"))
    using (var output = File.Create(app))
      program.CopyTo(output);
    Assert.True(Setup.HasInstalledLibrary(directory));
    File.Delete(maintenance);
    Assert.False(Setup.HasInstalledLibrary(directory));
  }

  [Fact]
  public void FailedUpdateRestoresThePreviousProgram() {
    Directory.CreateDirectory(directory);
    File.WriteAllText(app, "previous");
    // A folder at the maintenance path makes writing that file fail partway through the update.
    Directory.CreateDirectory(maintenance);
    Assert.ThrowsAny<IOException>(() => Install(true));
    Assert.Equal("previous", File.ReadAllText(app));
    // Only the two original entries remain, so no temporary or backup files are left behind.
    Assert.Equal(new[] { app, maintenance }, Directory.GetFileSystemEntries(directory).OrderBy(path => path));
  }

  [Fact]
  public void DataRemovalRefusesAnotherFolder() {
    string other = Path.Combine(Path.GetDirectoryName(directory), "other");
    Directory.CreateDirectory(other);
    Assert.Throws<IOException>(() => Call("RemoveLibraryData", other));
    // The refused folder is left in place.
    Assert.True(Directory.Exists(other));
  }
}
