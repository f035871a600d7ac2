/*
 * Persists print settings as XML and checks, fetches and verifies signed application updates.
 * LibraryPrintSettings round-trips through XmlSerializer: Save swaps the file in one step, and
 * FindRanges looks up saved page choices for each document. For updates, ReadConfiguration builds
 * a feed from an HTTPS address and an RSA public key. Check downloads the signed document,
 * verifies it in ParseRelease and returns a newer LibraryRelease or null. Download then fetches
 * the installer into a private folder and checks its size, header, SHA-256 hash and product
 * version before returning its path.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

public sealed class SavedPdfRanges
{
    public string Path;
    public int PageCount;
    public string Pages;
    public bool UsePageRange;
    public string Sheets;
}

public sealed class LibraryPrintSettings
{
    private static readonly XmlSerializer Format = new XmlSerializer(typeof(LibraryPrintSettings));
    public string Printer;
    public string Paper;
    public int PaperWidth;
    public int PaperHeight;
    public bool Landscape;
    public int Copies = 1;
    public bool Collate;
    public bool CurrentPage;
    public bool Reverse;
    public int Subset;
    public bool Rotate;
    public bool Center;
    public bool Gray;
    public int Scale;
    public int Percent = 100;
    public int Columns = 2;
    public int Rows = 1;
    public int Grid;
    public int Quality = 1;
    public int Order;
    public bool ReverseSheets;
    public List<SavedPdfRanges> Documents = new List<SavedPdfRanges>();

    /// <summary>
    /// Returns null when no file exists yet; malformed XML makes Deserialize throw rather than
    /// yield defaults.
    /// </summary>
    internal static LibraryPrintSettings Load(string path)
    {
        if (!File.Exists(path))
            return null;
        using (var reader = XmlReader.Create(path))
            return (LibraryPrintSettings)Format.Deserialize(reader);
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then swaps it in with Replace
    /// or Move, so the settings file never holds a partial write. The finally block deletes the
    /// temporary file only when the swap did not consume it.
    /// </summary>
    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = File.Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                Format.Serialize(file, this);
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// An entry matches only when both the page count and the path agree, so a document whose page
    /// count changed gets no stale ranges; null means no match.
    /// </summary>
    internal SavedPdfRanges FindRanges(string documentPath, int pageCount)
    {
        return Documents.Find(item => item.PageCount == pageCount && Catalog.SamePath(item.Path, documentPath));
    }
}

internal sealed class LibraryRelease
{
    internal Version Version;
    internal Uri Installer;
    internal long Length;
    internal string Hash;
    internal string Notes;
}

internal sealed class LibraryUpdateFeed
{
    private const int MaxDocument = 64 * 1024;
    private const long MaxInstaller = 512L * 1024 * 1024;
    private readonly Uri address;
    private readonly string publicKey;

    private LibraryUpdateFeed(Uri address, string publicKey)
    {
        this.address = address;
        this.publicKey = publicKey;
    }

    /// <summary>
    /// The channel is accepted only if its key loads as a public-only RSA key of at least 2048 bits
    /// and its url passes Https. The key string is kept and reloaded for each verification.
    /// </summary>
    internal static LibraryUpdateFeed ReadConfiguration(Stream input)
    {
        var root = ReadXml(input, "update-channel");
        var key = Required(root, "public-key");
        using (var rsa = NewRsa(key))
            if (!rsa.PublicOnly || rsa.KeySize < 2048)
                throw new InvalidDataException("Invalid update public key.");
        return new LibraryUpdateFeed(Https(Required(root, "url")), key);
    }

    private static System.Security.Cryptography.RSACryptoServiceProvider NewRsa(string key)
    {
        // PersistKeyInCsp is off, so importing a key stores nothing in a key container; the
        // provider is disposed if FromXmlString throws.
        var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(
            new System.Security.Cryptography.CspParameters(24)) { PersistKeyInCsp = false };
        try
        {
            rsa.FromXmlString(key);
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
        return rsa;
    }

    private static Uri Https(string value)
    {
        Uri result;
        // Requires an absolute https address with no user info and no fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out result) || result.Scheme != Uri.UriSchemeHttps ||
            result.UserInfo.Length != 0 || result.Fragment.Length != 0)
            throw new InvalidDataException("Update address must use HTTPS.");
        return result;
    }

    private static XmlElement ReadXml(Stream input, string name)
    {
        // With DTDs and resolvers disabled, the parser fetches nothing external and reads at most
        // MaxDocument characters; the root element name must also match.
        var document = new XmlDocument { XmlResolver = null };
        using (var reader = XmlReader.Create(input, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersInDocument = MaxDocument,
            XmlResolver = null
        }))
            document.Load(reader);
        if (document.DocumentElement == null || document.DocumentElement.Name != name)
            throw new InvalidDataException("Invalid update document.");
        return document.DocumentElement;
    }

    private static string Required(XmlElement root, string name)
    {
        // The indexer returns the first child element with that name. Missing or whitespace-only
        // text is rejected, and the value is returned trimmed.
        var element = root[name];
        if (element == null || String.IsNullOrWhiteSpace(element.InnerText))
            throw new InvalidDataException("Missing update metadata: " + name);
        return element.InnerText.Trim();
    }

    internal LibraryRelease ParseRelease(Stream input)
    {
        var signed = ReadXml(input, "signed-update");
        var payload = Convert.FromBase64String(Required(signed, "payload"));
        var signature = Convert.FromBase64String(Required(signed, "signature"));
        // The RSA SHA-256 signature is checked over the raw decoded payload bytes before any of it
        // is parsed, so every release field comes from signed content.
        using (var verifier = NewRsa(publicKey))
            if (!verifier.VerifyData(payload, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),
                signature))
                throw new InvalidDataException("Invalid update signature.");
        XmlElement release;
        using (var payloadStream = new MemoryStream(payload, false))
            release = ReadXml(payloadStream, "release");
        long length;
        var hash = Required(release, "sha256");
        // Length must be between 1 byte and 512 MiB, and the checksum must be exactly 64 hex
        // digits, the length of a SHA-256 digest.
        if (!long.TryParse(Required(release, "length"), out length) || length <= 0 || length > MaxInstaller ||
            !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"))
            throw new InvalidDataException("Invalid installer size or checksum.");
        var installer = Https(Required(release, "installer"));
        if (!installer.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid installer address.");
        // Version.Parse throws on a malformed version; notes are optional and default to an empty
        // string.
        return new LibraryRelease
        {
            Version = Version.Parse(Required(release, "version")),
            Installer = installer,
            Length = length,
            Hash = hash,
            Notes = release["notes"] == null ? "" : release["notes"].InnerText.Trim()
        };
    }

    internal LibraryRelease Check(Version current)
    {
        using (var response = Request(address))
        using (var input = response.GetResponseStream())
        using (var memory = new MemoryStream())
        {
            // Copying fails once the response passes MaxDocument bytes, so an oversized feed is
            // never buffered whole.
            Copy(input, memory, MaxDocument);
            memory.Position = 0;
            var release = ParseRelease(memory);
            // Only a strictly newer version is returned; an equal or older one yields null.
            return release.Version > current ? release : null;
        }
    }

    private static System.Net.HttpWebResponse Request(Uri uri)
    {
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
        request.Timeout = 12000;
        request.ReadWriteTimeout = 15000;
        // With redirects and caching off, only a direct, fresh answer is used, and any status
        // other than 200 is closed and reported as IOException.
        request.AllowAutoRedirect = false;
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
            System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        var response = (System.Net.HttpWebResponse)request.GetResponse();
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
            return response;
        response.Dispose();
        throw new IOException("Update server returned an unexpected response.");
    }

    private static void Copy(Stream input, Stream output, long limit)
    {
        var buffer = new byte[64 * 1024];
        long copied = 0;
        int read;
        // The running total is tested before each write, so the output never receives more than
        // limit bytes. A shorter stream passes here and is caught by the exact length check in
        // VerifyInstaller.
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            copied += read;
            if (copied > limit)
                throw new InvalidDataException("Update exceeds its declared size.");
            output.Write(buffer, 0, read);
        }
    }

    internal static void VerifyInstaller(Stream file, LibraryRelease release)
    {
        // Expects the stream at position 0. The first two bytes must be MZ; the stream is then
        // rewound and hashed whole, and the hex digest is compared ignoring case.
        if (file.Length != release.Length || file.ReadByte() != 'M' || file.ReadByte() != 'Z')
            throw new InvalidDataException("Invalid installer file.");
        file.Position = 0;
        using (var hasher = System.Security.Cryptography.SHA256.Create())
        {
            var hash = BitConverter.ToString(hasher.ComputeHash(file)).Replace("-", "");
            if (!String.Equals(hash, release.Hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid installer checksum.");
        }
    }

    internal string Download(LibraryRelease release)
    {
        // Each download gets its own fresh directory, so CreateNew cannot collide with an earlier
        // file and RemoveDownload can delete the whole folder.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TordanexLibrary", "Updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "LibrarySetup.exe");
        try
        {
            using (var response = Request(release.Installer))
            using (var input = response.GetResponseStream())
            using (var file = File.Open(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                Copy(input, file, release.Length);
                file.Position = 0;
                VerifyInstaller(file, release);
            }
            Version version;
            if (!Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion, out version) ||
                version != release.Version)
                throw new InvalidDataException("The installer version does not match the signed release.");
            return path;
        }
        catch
        {
            // Any failure, including a bad checksum or version, deletes the download folder before
            // the exception is rethrown.
            RemoveDownload(path);
            throw;
        }
    }

    internal static void RemoveDownload(string file)
    {
        // Deletes the file's whole parent directory, so it expects a path returned by Download; IO
        // and permission errors are ignored.
        try { Directory.Delete(Path.GetDirectoryName(file), true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
