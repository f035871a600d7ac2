/*
 * Tests the update feed: reading a channel configuration that holds an HTTPS address and an RSA
 * public key, parsing a signed release, and checking downloaded installer bytes. The Feed and
 * Signed helpers share one static key, so their outputs match unless a test swaps the signer, an
 * address or the installer bytes. Each rejection test checks the message of the
 * InvalidDataException that is thrown. One end-to-end test also runs a local Python stub server
 * and downloads a compiled installer from it.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class UpdateFeedTests
{
    /// <summary>
    /// Generated once per test run; Feed embeds its public half and Signed signs with it, so the
    /// two agree by default.
    /// </summary>
    private static readonly RSA Key = new RSACryptoServiceProvider(2048);
    /// <summary>
    /// Starts with 'M','Z'. The tamper theory changes the last byte, which keeps this header but
    /// breaks the checksum, or swaps the first two bytes, which breaks the header.
    /// </summary>
    private static readonly byte[] Installer = { (byte)'M', (byte)'Z', 1, 2, 3 };

    private static Stream Text(string text) { return new MemoryStream(Encoding.UTF8.GetBytes(text)); }

    private static LibraryUpdateFeed Feed(string url = "https://updates.example/update.xml")
    {
        // Only the public part is exported, and it is escaped because its XML is nested inside
        // another element's text.
        return LibraryUpdateFeed.ReadConfiguration(Text("<update-channel><url>" + url + "</url><public-key>" +
            System.Security.SecurityElement.Escape(Key.ToXmlString(false)) + "</public-key></update-channel>"));
    }

    private static Stream Signed(RSA signer, string installer = "https://updates.example/LibrarySetup.exe")
    {
        string hash;
        using (var sha = SHA256.Create())
            hash = BitConverter.ToString(sha.ComputeHash(Installer)).Replace("-", "");
        var payload = Encoding.UTF8.GetBytes("<release><version>2.1.35</version><installer>" + installer +
            "</installer><length>" + Installer.Length + "</length><sha256>" + hash +
            "</sha256><notes>Faster search</notes></release>");
        // The signature covers the exact payload bytes, which travel base64-encoded so the
        // verifier sees them unchanged.
        var signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Text("<signed-update><payload>" + Convert.ToBase64String(payload) + "</payload><signature>" +
            Convert.ToBase64String(signature) + "</signature></signed-update>");
    }

    [Fact]
    public async Task NewerReleaseIsFoundAndItsInstallerDownloadedAndVerified()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var installer = Path.Combine(folder, "LibrarySetup.exe");
        // Builds a real executable stamped with version 2.1.35; an empty Errors collection means
        // compilation succeeded.
        using (var compiler = new Microsoft.CSharp.CSharpCodeProvider())
            Assert.Empty(compiler.CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = installer, GenerateExecutable = true },
                "[assembly: System.Reflection.AssemblyInformationalVersion(\"2.1.35\")] class Setup { static void Main() { } }").Errors);
        var stub = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test output folder until the stub server script is found.
        while (!File.Exists(Path.Combine(stub, "stubs", "update-server", "server.py")))
            stub = Path.GetDirectoryName(stub);
        stub = Path.Combine(stub, "stubs", "update-server");
        var start = new ProcessStartInfo("python3", "server.py \"" + installer + "\" --version 2.1.35 --notes \"Faster search\"")
            { WorkingDirectory = stub, UseShellExecute = false, RedirectStandardOutput = true };
        using (var server = Process.Start(start))
            try
            {
                // The server's first output line means it is ready; Assert.Same fails if the
                // 60-second delay wins, and NotNull fails if output closes with no line.
                var serving = server.StandardOutput.ReadLineAsync();
                Assert.Same(serving, await Task.WhenAny(serving, Task.Delay(60000)));
                Assert.NotNull(await serving);
                LibraryUpdateFeed feed;
                // Uses the channel configuration embedded in the Bookshelf assembly rather than
                // the Feed helper's.
                using (var channel = typeof(Bookshelf).Assembly.GetManifestResourceStream("update-channel.xml"))
                    feed = LibraryUpdateFeed.ReadConfiguration(channel);
                var release = feed.Check(Version.Parse(LibraryVersion.Number));
                // The null-conditional makes a missing release fail as an inequality instead of a
                // NullReferenceException.
                Assert.Equal(new Version(2, 1, 35), release?.Version);
                Assert.Equal("Faster search", release.Notes);
                var downloaded = feed.Download(release);
                Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(downloaded));
                LibraryUpdateFeed.RemoveDownload(downloaded);
            }
            finally
            {
                // Runs even when an assertion fails, so the server process and temporary folder
                // are not left behind.
                server.Kill();
                Directory.Delete(folder, true);
            }
    }

    [Fact]
    public void ReleaseSignedWithAnotherKeyIsRejected()
    {
        // A freshly generated key signs the release, so verification against Key fails.
        using (var other = new RSACryptoServiceProvider(2048))
            Assert.Equal("Invalid update signature.",
                Assert.Throws<InvalidDataException>(() => Feed().ParseRelease(Signed(other))).Message);
    }

    [Fact]
    public void AddressesWithoutHttpsAreRejected()
    {
        // Both the channel address and the installer address inside a signed release must use
        // https.
        Assert.Throws<InvalidDataException>(() => Feed("http://updates.example/update.xml"));
        Assert.Throws<InvalidDataException>(() => Feed().ParseRelease(Signed(Key, "http://updates.example/LibrarySetup.exe")));
    }

    [Theory]
    [InlineData(new byte[] { (byte)'M', (byte)'Z', 1, 2, 4 }, "Invalid installer checksum.")]
    [InlineData(new byte[] { (byte)'Z', (byte)'M', 1, 2, 3 }, "Invalid installer file.")]
    public void TamperedInstallerIsRejected(byte[] file, string error)
    {
        // The release is validly signed, so only the installer stream decides the outcome.
        var release = Feed().ParseRelease(Signed(Key));
        Assert.Equal(error, Assert.Throws<InvalidDataException>(
            () => LibraryUpdateFeed.VerifyInstaller(new MemoryStream(file), release)).Message);
    }
}
