/*
 * Installs, updates and uninstalls a desktop application, with the route chosen in Main from its
 * command-line arguments. With no removal flag, the wizard drives Install. Install validates fixed
 * target folders and prepares them with restricted access rules. It then copies the embedded
 * application and this executable, as the maintenance file, through ReplaceFile, and registers an
 * uninstall entry. Any failure there rolls back every replaced file in reverse order. The
 * uninstall route copies itself to the temp folder and relaunches that copy with a removal flag,
 * which then deletes the data, files, shortcuts and registry entry. Install and removal work runs
 * only while the shared mutex from LibraryLocations is held.
 */
using System;
using System.IO;
using System.Linq;

static class Setup
{
    const string AppName = "Библиотека";
    /// <summary>
    /// Key under the Windows Uninstall list; RegisterInstallation writes it and RemoveInstallation
    /// deletes the whole tree.
    /// </summary>
    const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TordanexBookshelf";
    const string ApplicationFile = "Bookshelf.exe";
    const string MaintenanceFile = "UninstallBookshelf.exe";
    /// <summary>
    /// Read once when the type initialises. ValidateProgramDirectory accepts no other path, so this
    /// is in effect the only install location.
    /// </summary>
    static readonly string DefaultInstallDirectory = LibraryLocations.InstallDirectory;
    /// <summary>
    /// Both shortcuts use the same file name in the all-users folders. RemoveShortcut deletes one
    /// only when its target is this application, so an unrelated shortcut with that name is kept.
    /// </summary>
    internal static readonly string StartShortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Библиотека.lnk");
    internal static readonly string DesktopShortcut = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Библиотека.lnk");

    /// <summary>
    /// Chooses the machine-wide hive when LibraryLocations.IsWindows is true and the per-user hive
    /// otherwise. Every registry read, write and delete in this class goes through it.
    /// </summary>
    static Microsoft.Win32.RegistryKey InstallRegistry
    {
        get { return LibraryLocations.IsWindows
            ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser; }
    }

    /// <summary>
    /// One entry per file written by ReplaceFile. Backup holds the previous contents, or is null
    /// when the destination did not exist before, so Restore can undo the write.
    /// </summary>
    sealed class InstalledFile
    {
        internal string Destination, Backup;

        internal void Restore()
        {
            // No backup means the file is new, so undoing it deletes it; otherwise File.Replace
            // moves the backup back over the destination and keeps no further copy.
            if (Backup == null) new FileInfo(Destination).Delete();
            else File.Replace(Backup, Destination, null);
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        int parent;
        // The "--after-library-exit <pid>" form waits for that process and then falls through.
        // With two arguments every removal flag below is false, so it continues into the wizard.
        if (args.Length == 2 && args[0] == "--after-library-exit")
        {
            // A pid that is not a number, or is zero or negative, ends with exit code 1 and no
            // message.
            if (!int.TryParse(args[1], out parent) || parent <= 0) return 1;
            try
            {
                // SpinUntil polls HasExited for up to 15000 ms; on timeout the user is told to
                // close the application. GetProcessById throws ArgumentException when no such
                // process runs, which is treated as already exited.
                using (var library = System.Diagnostics.Process.GetProcessById(parent))
                    if (!System.Threading.SpinWait.SpinUntil(() => library.HasExited, 15000))
                        return ReportError(new IOException("Закройте «Библиотеку» и повторите обновление."));
            }
            catch (ArgumentException) { }
            catch (Exception error) { return ReportError(error); }
        }
        var removeData = args.Length == 1 && args[0] == "--remove-with-data";
        // "--remove-with-data" implies removal of the installation too, so removeInstalled is true
        // for either removal flag.
        var removeInstalled = removeData || args.Length == 1 && args[0] == "--remove-installed";
        // Uninstall does no removal itself. It copies the running executable to a random temp name
        // and starts the copy with a removal flag, so the installed maintenance file is not the
        // running image when the copy tries to delete it.
        if (args.Length == 1 && args[0] == "--uninstall")
        {
            var choice = ChooseUninstallData();
            // Keep returns Yes and maps to "--remove-installed"; Remove returns No and maps to
            // "--remove-with-data". Cancel or closing the dialog exits with 0 and changes nothing.
            if (choice != System.Windows.Forms.DialogResult.Yes && choice != System.Windows.Forms.DialogResult.No) return 0;
            try
            {
                var removal = Path.Combine(Path.GetTempPath(),
                    "TordanexBookshelf-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(System.Windows.Forms.Application.ExecutablePath, removal);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(removal,
                    choice == System.Windows.Forms.DialogResult.No ? "--remove-with-data" : "--remove-installed")
                    { UseShellExecute = true });
                return 0;
            }
            catch (Exception error) { return ReportError(error); }
        }
        string appToLaunch = null;
        bool acquired;
        // When acquired is false, another holder has the mutex and the method returns 1 before the
        // inner try, so ReleaseMutex runs only after a successful acquire. Dispose runs in both
        // cases.
        System.Threading.Mutex instanceLock = LibraryLocations.OpenSharedMutex(out acquired);
        try
        {
            if (!acquired)
            {
                System.Windows.Forms.MessageBox.Show("Закройте «Библиотеку» и повторите операцию.",
                    AppName, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }
            try
            {
                string directory = DefaultInstallDirectory;
                if (removeInstalled)
                {
                    // Data is removed before the program files; if data removal throws, the
                    // installation stays intact and the error is reported.
                    if (removeData) RemoveLibraryData(LibraryLocations.DataDirectory);
                    RemoveInstallation(directory);
                    System.Windows.Forms.MessageBox.Show(removeData
                        ? "Приложение и его данные удалены."
                        : "Приложение удалено. Полки и сохранённые PDF остались на компьютере.", AppName);
                    return 0;
                }
                // Tells the wizard whether an installation already exists at the target.
                bool installed = HasInstalledLibrary(directory);
                using (var wizard = new InstallWizard(directory,
                    LibraryLocations.GetBookDirectory(LibraryLocations.DataDirectory), installed))
                {
                    wizard.ShowDialog();
                    // A failed update exits with 1; otherwise the path chosen by the wizard is
                    // kept and launched only after the mutex is released and disposed.
                    if (wizard.UpdateFailed) return 1;
                    appToLaunch = wizard.AppToLaunch;
                }
            }
            catch (Exception error) { return ReportError(error); }
            finally { instanceLock.ReleaseMutex(); }
        }
        finally { instanceLock.Dispose(); }
        if (appToLaunch != null)
        {
            try
            {
                // The quoted path is passed to explorer.exe, so the application is started by
                // Explorer rather than directly as a child of this process.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                    "\"" + appToLaunch + "\"")
                { WorkingDirectory = Path.GetDirectoryName(appToLaunch), UseShellExecute = true });
            }
            catch (Exception error) { return ReportError(error); }
        }
        return 0;
    }

    /// <summary>
    /// The registry route needs InstallLocation to equal the directory and at least one of the two
    /// files to be present. Without it, both files must exist and the application file must be a
    /// .NET assembly named "Bookshelf"; a native or unloadable file gives false.
    /// </summary>
    internal static bool HasInstalledLibrary(string directory)
    {
        string app = Path.Combine(directory, ApplicationFile);
        string maintenance = Path.Combine(directory, MaintenanceFile);
        using (var key = InstallRegistry.OpenSubKey(RegistryPath))
        {
            string location = key == null ? null : key.GetValue("InstallLocation") as string;
            if (SameDirectory(location, directory) && (File.Exists(app) || File.Exists(maintenance)))
                return true;
        }
        if (!File.Exists(app) || !File.Exists(maintenance)) return false;
        try { return System.Reflection.AssemblyName.GetAssemblyName(app).Name == "Bookshelf"; }
        catch (System.BadImageFormatException) { return false; }
        catch (System.IO.FileLoadException) { return false; }
    }

    /// <summary>
    /// Plain ordinal, case-insensitive text comparison with no path normalisation: "C:\A" equals
    /// "c:\a", but "C:\A\" does not. Two nulls compare equal and null against a path does not.
    /// </summary>
    static bool SameDirectory(string first, string second)
    {
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    static string CheckDirectory(string input)
    {
        // Surrounding spaces are trimmed first, then quotes, so a pasted value such as "
        // "D:\Books" " becomes D:\Books.
        string value = (input ?? "").Trim().Trim('"');
        // Rejects relative paths and drive-relative forms: "D:books" counts as rooted on Windows,
        // but its third character is not a separator, so it is refused. Very short inputs are
        // refused as well.
        if (!Path.IsPathRooted(value) || value.Length < 3
            || value[1] == ':' && value[2] != '\\' && value[2] != '/')
            throw new IOException("Укажите полный путь к папке, например D:\\Библиотека.");
        return LibraryLocations.FullDirectory(value);
    }

    internal static string ValidateProgramDirectory(string input)
    {
        var value = CheckDirectory(input);
        // Refuses a drive root such as "D:\" as the program folder. The next check then limits the
        // result to the default install directory.
        if (SameDirectory(value, Path.GetPathRoot(value)))
            throw new IOException("Укажите отдельную папку для программы внутри диска.");
        if (!SameDirectory(value, DefaultInstallDirectory))
            throw new IOException("Установка выполняется в общую папку «Библиотеки».");
        return value;
    }

    internal static string ValidateBookDirectory(string input)
    {
        var value = CheckDirectory(input);
        // The book folder must be exactly the default book folder under the data directory; any
        // other valid path throws.
        if (!SameDirectory(value, LibraryLocations.DefaultBookDirectory(LibraryLocations.DataDirectory)))
            throw new IOException("Папка для книг должна находиться в общей папке «Библиотеки».");
        return value;
    }

    static void PrepareSharedFolders(string directory, string books)
    {
        string data = LibraryLocations.DataDirectory;
        // All three paths are checked for reparse points before anything is created or has its
        // access rules changed.
        foreach (string path in new[] { directory, data, books }) RejectRedirectedPath(path);
        if (Directory.Exists(directory))
        {
            // An existing install folder may hold only the data folder and the two program files,
            // compared by name without case. Any other entry aborts installation before
            // permissions are touched.
            var allowed = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Data", ApplicationFile, MaintenanceFile };
            if (Directory.EnumerateFileSystemEntries(directory).Any(
                path => !allowed.Contains(Path.GetFileName(path))))
                throw new IOException("В папке C:\\Library есть посторонние файлы. Переместите их перед установкой.");
        }
        // Off Windows the folder is only created, with no ownership check or access rules.
        if (!LibraryLocations.IsWindows) { Directory.CreateDirectory(directory); }
        else if (Directory.Exists(directory))
        {
            var security = Directory.GetAccessControl(directory,
                System.Security.AccessControl.AccessControlSections.Owner);
            var owner = (System.Security.Principal.SecurityIdentifier)security.GetOwner(
                typeof(System.Security.Principal.SecurityIdentifier));
            // An existing folder owned by anyone other than Administrators or SYSTEM is refused,
            // because its access rules are about to be replaced wholesale.
            if (!owner.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid)
                && !owner.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid))
                throw new IOException("Для установки нужна папка C:\\Library, принадлежащая группе «Администраторы». Переименуйте существующую папку и запустите установщик снова.");
            // The install folder gets the read-only variant: users can run the program but not
            // change it.
            Directory.SetAccessControl(directory, SharedDirectoryAccess(false));
        }
        else
        {
            Directory.CreateDirectory(directory, SharedDirectoryAccess(false));
        }
        // Reparse checks are repeated immediately before each create, since the data and book
        // paths are created only after the install folder's access rules change.
        RejectRedirectedPath(data); Directory.CreateDirectory(data);
        // The data folder gets the writable variant; the book folder is only created and gets no
        // explicit rules here.
        if (LibraryLocations.IsWindows) Directory.SetAccessControl(data, SharedDirectoryAccess(true));
        RejectRedirectedPath(books); Directory.CreateDirectory(books);
    }

    /// <summary>
    /// Only the final path itself is tested, not its parent folders; a path that does not exist
    /// passes.
    /// </summary>
    static void RejectRedirectedPath(string path)
    {
        if ((Directory.Exists(path) || File.Exists(path))
            && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Папка или файл перенаправлены: " + path);
    }

    static System.Security.AccessControl.DirectorySecurity SharedDirectoryAccess(bool writable)
    {
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Do not inherit NTFS ACLs into the shared library.
        security.SetAccessRuleProtection(true, false);
        // Administrators become owner, and together with SYSTEM they get full control that is
        // inherited by subfolders and files.
        security.SetOwner(new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null));
        foreach (System.Security.Principal.WellKnownSidType sid in new[]
            { System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
              System.Security.Principal.WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(sid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                    | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        var users = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
        // Read-only variant: authenticated users get read and execute on the folder and everything
        // below it. Writable variant: read, execute and write on the folder itself only, so users
        // can create entries in it.
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users,
            writable ? System.Security.AccessControl.FileSystemRights.ReadAndExecute
                | System.Security.AccessControl.FileSystemRights.Write
                : System.Security.AccessControl.FileSystemRights.ReadAndExecute,
            writable ? System.Security.AccessControl.InheritanceFlags.None
                : System.Security.AccessControl.InheritanceFlags.ContainerInherit
                    | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        // Inherit-only Modify applies to children and not to the folder, so users can change or
        // delete what is inside the data folder but not the folder itself.
        if (writable) security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users,
            System.Security.AccessControl.FileSystemRights.Modify,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit
                | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.InheritOnly,
            System.Security.AccessControl.AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Proves write access by creating a uniquely named file with CreateNew and deleting it; any
    /// failure propagates to the caller.
    /// </summary>
    static void EnsureWritable(string directory)
    {
        Directory.CreateDirectory(directory);
        string probe = Path.Combine(directory, ".library-write-" + Guid.NewGuid().ToString("N"));
        using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
            FileShare.None)) { }
        File.Delete(probe);
    }

    internal static InstallResult Install(InstallOptions options, IProgress<InstallProgress> progress)
    {
        // Progress runs 5, 16, 16–55 while copying the program, 55–73 for the maintenance file, 85
        // for shortcuts and 100 at the end.
        string directory = ValidateProgramDirectory(options.ProgramDirectory);
        string app = Path.Combine(directory, ApplicationFile);
        string maintenance = Path.Combine(directory, MaintenanceFile);
        // Redirection is checked before the first write, so a linked folder or file stops
        // installation with nothing changed.
        RejectRedirectedPath(directory); RejectRedirectedPath(app); RejectRedirectedPath(maintenance);
        Report(progress, 5, "Проверка папок…");
        // An update skips folder preparation and book and data checks; only the program folder is
        // probed for writing.
        if (!options.UpdateExisting)
        {
            string books = ValidateBookDirectory(options.BookDirectory);
            PrepareSharedFolders(directory, books);
            EnsureWritable(books);
            EnsureWritable(LibraryLocations.DataDirectory);
        }
        EnsureWritable(directory);
        Report(progress, 16, "Копирование файлов программы…");

        // Filled in write order. On any failure before the catch finishes, entries are restored
        // from last to first and the error is rethrown.
        var changes = new System.Collections.Generic.List<InstalledFile>();
        try
        {
            using (var source = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(ApplicationFile))
            {
                if (source == null) throw new IOException("Установщик не содержит файл программы.");
                ReplaceFile(changes, app, source, progress, 16, 55, "Копирование программы…");
            }
            // The maintenance file is a byte copy of the running setup assembly, which is what
            // later handles "--uninstall".
            using (var source = File.OpenRead(System.Reflection.Assembly.GetExecutingAssembly().Location))
                ReplaceFile(changes, maintenance, source, progress, 55, 73, "Копирование модуля удаления…");
            // Kept inside the try so a registry failure also rolls back both copied files.
            RegisterInstallation(directory, app, maintenance);
        }
        catch
        {
            for (int index = changes.Count - 1; index >= 0; index--)
                changes[index].Restore();
            throw;
        }
        // Backups are removed only after everything succeeded; a backup that cannot be deleted is
        // left behind without an error.
        foreach (var change in changes)
            if (change.Backup != null) { try { new FileInfo(change.Backup).Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        var failures = new System.Collections.Generic.List<string>();
        // Shortcut problems do not fail the install: each failed location is collected and
        // returned as a single warning text.
        if (!options.UpdateExisting)
        {
            Report(progress, 85, "Настройка ярлыков…");
            ConfigureShortcut(StartShortcut, app, options.StartShortcut, "меню «Пуск»", failures);
            ConfigureShortcut(DesktopShortcut, app, options.DesktopShortcut, "рабочий стол", failures);
        }
        Report(progress, 100, options.UpdateExisting ? "Обновление завершено." : "Установка завершена.");
        return new InstallResult { ApplicationPath = app,
            Warning = failures.Count == 0 ? null : "Не удалось обновить: " + string.Join(", ", failures) + "." };
    }

    static void Report(IProgress<InstallProgress> progress, int percent, string message)
    {
        progress.Report(new InstallProgress(percent, message));
    }

    static void ReplaceFile(System.Collections.Generic.List<InstalledFile> changes, string destination,
        Stream input, IProgress<InstallProgress> progress, int first, int last, string message)
    {
        // Data is written to a uniquely named temp file beside the destination, so the destination
        // is swapped in only after the full copy.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var change = new InstalledFile { Destination = destination };
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[131072];
                long length = input.Length, copied = 0L;
                int read, reported = first;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    copied += read;
                    // Maps bytes copied onto the range from first to last. For example, with first
                    // 16, last 55 and half of a 1,000,000-byte stream copied, the value is 16 + 39
                    // × 500000 / 1000000 = 35. Max guards a zero-length input; the product is a
                    // long, so it does not overflow.
                    int percent = first + (int)((last - first) * copied / Math.Max(1L, length));
                    // A report is sent only when the whole-number percentage changes, not for
                    // every 128 KB block.
                    if (percent != reported)
                    {
                        reported = percent;
                        Report(progress, reported, message);
                    }
                }
            }
            // An existing destination is swapped by File.Replace, which keeps the old contents at
            // the .bak path for rollback; a new destination is simply moved into place.
            if (File.Exists(destination))
            {
                change.Backup = temporary + ".bak";
                File.Replace(temporary, destination, change.Backup);
            }
            else File.Move(temporary, destination);
            // The change is recorded only after the swap succeeds, so a file that failed here is
            // not restored by the caller.
            changes.Add(change);
        }
        finally
        {
            // After a successful replace or move the temp file is already gone and this does
            // nothing; after a failure it removes the partial copy and ignores errors.
            TryDeleteFile(temporary);
        }
    }

    static void RegisterInstallation(string directory, string app, string maintenance)
    {
        var values = new System.Collections.Generic.Dictionary<string, object>
        {
            { "DisplayName", AppName },
            { "Publisher", "TordaNex" },
            { "DisplayVersion", LibraryVersion.Number },
            { "InstallLocation", directory },
            { "DisplayIcon", app },
            { "UninstallString", "\"" + maintenance + "\" --uninstall" },
            { "NoModify", 1 },
            { "NoRepair", 1 }
        };
        using (var key = InstallRegistry.CreateSubKey(RegistryPath))
        {
            // Current values are read unexpanded so that a rollback writes back the stored text,
            // not an expanded form.
            var previous = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var item in values)
                previous.Add(item.Key, key.GetValue(item.Key, null,
                    Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames));
            try
            {
                foreach (var item in values) key.SetValue(item.Key, item.Value);
            }
            catch
            {
                foreach (var item in previous)
                {
                    // Values that did not exist before are deleted, and the others are restored;
                    // then the original error is rethrown.
                    if (item.Value == null) key.DeleteValue(item.Key, false);
                    else key.SetValue(item.Key, item.Value);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Returns false only for I/O or access errors, which lets callers retry; any other exception
    /// propagates. A null path counts as success.
    /// </summary>
    static bool TryDeleteFile(string file)
    {
        if (file == null) return true;
        try { new FileInfo(file).Delete(); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The full exception goes to standard error and only its message goes to the dialog; exit code
    /// 1 is returned to Main's caller.
    /// </summary>
    static int ReportError(Exception error)
    {
        Console.Error.WriteLine(error);
        System.Windows.Forms.MessageBox.Show(error.Message, AppName,
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        return 1;
    }

    static void WriteShortcut(string app, string shortcutPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));
        // Uses the WScript.Shell COM object through late binding. Each COM object is released in
        // its own finally, even when Save throws.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        try
        {
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            try
            {
                shortcut.TargetPath = app;
                shortcut.WorkingDirectory = Path.GetDirectoryName(app);
                shortcut.Description = AppName;
                // The icon is the first icon resource inside the application file.
                shortcut.IconLocation = app + ",0";
                shortcut.Save();
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }

    static void ConfigureShortcut(string path, string app, bool selected, string location,
        System.Collections.Generic.List<string> failures)
    {
        try
        {
            // A cleared option removes an existing shortcut only when it points to this
            // application. Any exception just records the location label for the warning.
            if (selected) WriteShortcut(app, path); else RemoveShortcut(path, app);
        }
        catch (Exception) { failures.Add(location); }
    }

    static void RemoveShortcut(string path, params string[] targets)
    {
        if (!File.Exists(path)) return;
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        try
        {
            dynamic shortcut = shell.CreateShortcut(path);
            try
            {
                string target = shortcut.TargetPath;
                // The shortcut's target is compared with each candidate case-insensitively,
                // without normalisation; a match deletes the .lnk file, otherwise it stays.
                if (Array.Exists(targets, candidate => SameDirectory(candidate, target)))
                    File.Delete(path);
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>
    /// Returns Yes for keep, No for remove-all and Cancel otherwise. Enter chooses keep and Esc
    /// chooses cancel.
    /// </summary>
    static System.Windows.Forms.DialogResult ChooseUninstallData()
    {
        using (var form = new System.Windows.Forms.Form())
        {
            form.Text = "Удаление «Библиотеки»";
            form.ClientSize = new System.Drawing.Size(520, 186);
            form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            form.MinimizeBox = false; form.MaximizeBox = false; form.ShowInTaskbar = true;
            var prompt = new System.Windows.Forms.Label
            {
                Text = "Что сделать с полками, настройками и копиями PDF, сохранёнными в программе?\r\n\r\nПри полном удалении следующая установка начнётся с пустой библиотеки. Исходные PDF вне программы сохранятся.",
                Left = 20, Top = 18, Width = 480, Height = 88
            };
            var keep = new System.Windows.Forms.Button { Text = "Сохранить данные", Left = 20,
                Top = 124, Width = 150, Height = 34, DialogResult = System.Windows.Forms.DialogResult.Yes };
            var remove = new System.Windows.Forms.Button { Text = "Удалить всё", Left = 180,
                Top = 124, Width = 150, Height = 34, DialogResult = System.Windows.Forms.DialogResult.No };
            var cancel = new System.Windows.Forms.Button { Text = "Отмена", Left = 350,
                Top = 124, Width = 150, Height = 34, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            form.Controls.Add(prompt); form.Controls.Add(keep); form.Controls.Add(remove); form.Controls.Add(cancel);
            form.AcceptButton = keep; form.CancelButton = cancel;
            return form.ShowDialog();
        }
    }

    static void RemoveLibraryData(string data)
    {
        // Refuses any folder other than the known data directory before deleting anything.
        if (!SameDirectory(data, LibraryLocations.DataDirectory))
            throw new IOException("Не удалось проверить папку данных приложения.");
        if (!Directory.Exists(data)) return;
        // Both the install folder and the data folder must not be reparse points before the
        // recursive delete starts.
        RejectRedirectedPath(LibraryLocations.InstallDirectory);
        RejectRedirectedPath(data);
        DeleteDataDirectory(data);
    }

    static void DeleteDataDirectory(string directory)
    {
        // Deletes depth-first and then removes the folder itself. Any error stops deletion partway
        // and propagates.
        foreach (string path in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) != 0)
            {
                // Delete only the link itself, not its target.
                if ((attributes & FileAttributes.ReparsePoint) != 0) Directory.Delete(path);
                else DeleteDataDirectory(path);
                continue;
            }
            // A read-only flag is cleared so File.Delete can succeed; reparse-point files are
            // deleted as they are.
            if ((attributes & FileAttributes.ReadOnly) != 0 && (attributes & FileAttributes.ReparsePoint) == 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
        Directory.Delete(directory);
    }

    static void RemoveInstallation(string directory)
    {
        RejectRedirectedPath(directory);
        string maintenance = Path.Combine(directory, MaintenanceFile);
        if (File.Exists(maintenance))
        {
            // Up to 16 delete attempts with 100 ms pauses, about 1.5 s in all, to wait out a file
            // still in use, such as by the uninstall process that launched this one; after that an
            // error is thrown.
            for (int attempt = 0; ; attempt++)
            {
                if (TryDeleteFile(maintenance)) break;
                if (attempt >= 15) throw new IOException("Не удалось удалить модуль удаления.");
                System.Threading.Thread.Sleep(100);
            }
        }
        string app = Path.Combine(directory, ApplicationFile);
        // File.Delete does not throw for a missing file, but it throws if the application is still
        // in use.
        File.Delete(app);
        RemoveShortcut(StartShortcut, app);
        RemoveShortcut(DesktopShortcut, app);
        // The false argument means a missing key is not an error.
        InstallRegistry.DeleteSubKeyTree(RegistryPath, false);
        // The folder is removed only when empty, so a kept data folder inside it also keeps the
        // install folder.
        if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0)
            Directory.Delete(directory);
    }
}
