using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class CoverRendererTests : IDisposable {
  readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + " Обложки");
  readonly string current = Environment.CurrentDirectory;

  public CoverRendererTests() {
    Directory.CreateDirectory(folder);
    Environment.CurrentDirectory = folder;
  }

  public void Dispose() {
    Environment.CurrentDirectory = current;
    Directory.Delete(folder, true);
  }

  static string Stub() {
    string directory = AppDomain.CurrentDomain.BaseDirectory, stub;
    while (!File.Exists(stub = Path.Combine(directory, "stubs", "WindowsPowerShell", "v1.0", "powershell.exe")))
      directory = Path.GetDirectoryName(directory);
    return stub;
  }

  // CoverRenderer starts @"WindowsPowerShell\v1.0\powershell.exe" (Environment.SystemDirectory is
  // empty under Mono): Mono checks that a file of that literal name in the current directory is
  // executable, then runs WindowsPowerShell/v1.0/powershell.exe.
  static void Install(string worker) {
    Directory.CreateDirectory(Path.Combine("WindowsPowerShell", "v1.0"));
    File.Copy(worker, Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe"));
    File.Copy(worker, @"WindowsPowerShell\v1.0\powershell.exe");
  }

  static string Encode(string value) {
    return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
  }

  [Fact]
  public void CachePathFollowsSizeAndTime() {
    var covers = new CoverRenderer(Path.Combine(folder, "covers"));
    string book = Path.Combine(folder, "Книга.pdf");
    Assert.Null(covers.CachePath(book));
    File.WriteAllText(book, "one");
    string first = covers.CachePath(book);
    Assert.Equal(first, covers.CachePath(book));
    File.WriteAllText(book, "three");
    string resized = covers.CachePath(book);
    File.SetLastWriteTimeUtc(book, File.GetLastWriteTimeUtc(book).AddMinutes(1));
    Assert.Equal(3, new HashSet<string> { first, resized, covers.CachePath(book) }.Count);
    Assert.Equal(Path.Combine(folder, "covers"), Path.GetDirectoryName(first));
  }

  [Fact]
  public void RendersFirstPagesAndReportsOnlyTheRenderedOnes() {
    Install(Stub());
    var covers = new CoverRenderer(Path.Combine(folder, "covers"));
    string broken = Path.Combine(folder, "Сломанная.pdf"), book = Path.Combine(folder, "Книга.pdf");
    File.WriteAllText(broken, "not a pdf");
    File.WriteAllText(book, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n" +
      "2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
      "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 300]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
    var entries = new Dictionary<string, string> {
      { broken, covers.CachePath(broken) }, { book, covers.CachePath(book) } };
    var ready = new List<string>();
    covers.Render(entries, () => false, ready.Add);
    Assert.Equal(new[] { book }, ready);
    Assert.False(File.Exists(entries[broken]));
    using (var cover = new Bitmap(entries[book])) Assert.Equal(new Size(320, 480), cover.Size);
  }

  [Fact]
  public void GivesUpOnASilentWorker() {
    File.WriteAllText("silent", "#!/bin/sh\ncat > requests\n");
    Process.Start(new ProcessStartInfo("chmod", "+x silent") { UseShellExecute = false }).WaitForExit();
    Install("silent");
    var covers = new CoverRenderer(Path.Combine(folder, "covers"));
    var entries = new Dictionary<string, string>();
    foreach (string name in new[] { "Первая.pdf", "Вторая.pdf" }) {
      string book = Path.Combine(folder, name);
      File.WriteAllText(book, "%PDF-1.4");
      entries[book] = covers.CachePath(book);
    }
    var ready = new List<string>();
    Assert.True(Task.Run(() => covers.Render(entries, () => false, ready.Add)).Wait(30000));
    Assert.Empty(ready);
    string first = Path.Combine(folder, "Первая.pdf");
    Assert.Equal(new[] { Encode(first) + " " + Encode(entries[first]) },
      File.ReadAllLines(Path.Combine(folder, "requests")));
  }
}
