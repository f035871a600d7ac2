/*
 * Keeps a catalog of PDF books and draws the drag image used when cards are moved. BookCatalog
 * holds the library list, the shelves and side tables keyed by file path, such as titles, authors,
 * covers, details and stored copies. Catalog reads and writes it as XML and compares paths
 * ignoring case; UpdatePath and RemoveBooks touch every one of those lists so they stay in step.
 * PdfAuthor pulls an author from a PDF's raw bytes, and Catalog.ApplyFilenameAuthorHint falls back
 * to an "Author - Title" file name. CoverRenderer names cached cover PNGs and feeds missing ones
 * to a PowerShell worker one line at a time, while BookDragPreview is a click-through window that
 * follows the cursor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

internal static class PdfAuthor {
    /// <summary>
    /// Code page 28591 (Latin-1) maps each byte to the char with the same code and back, so regexes
    /// can scan raw PDF bytes and GetBytes later restores them exactly.
    /// </summary>
    private static readonly Encoding Bytes = Encoding.GetEncoding(28591);
    /// <summary>
    /// Matches an indirect reference such as "/Info 12 0 R", capturing the object number and the
    /// generation.
    /// </summary>
    private static readonly Regex Info = new Regex(@"/Info\s+(\d+)\s+(\d+)\s+R\b");
    /// <summary>
    /// The lookahead needs whitespace, "(" or "&lt;" after the key, so longer keys beginning with
    /// "/Author" are not matched; trailing whitespace is consumed so the match ends where the value
    /// starts.
    /// </summary>
    private static readonly Regex Author = new Regex(@"/Author(?=[\s(<])\s*");
    private static readonly Regex Creator = new Regex(
        @"<dc:creator\b[^>]*>([\s\S]*?)</dc:creator\s*>", RegexOptions.IgnoreCase);
    private static readonly Regex CreatorItem = new Regex(
        @"<rdf:li\b[^>]*>([^<]*)</rdf:li\s*>", RegexOptions.IgnoreCase);
    /// <summary>
    /// A PDF's header is at the start and its trailer, which names the Info object, is at the end,
    /// so only the first and last 512 KiB are read however large the file is.
    /// </summary>
    private const int Window = 512 * 1024;
    /// <summary>
    /// Returns the author, or "" when the file is not a PDF, is encrypted, has no usable name, or
    /// cannot be opened or read.
    /// </summary>
    public static string Read(string file) {
        try {
            // Sharing ReadWrite and Delete lets this open a file that another program holds open
            // for writing or deleting.
            using (FileStream input = File.Open(
                file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (BinaryReader reader = new BinaryReader(input)) {
                string start = Bytes.GetString(reader.ReadBytes(Window));
                // The "%PDF-" header must appear within the first 1024 chars; otherwise the file
                // is not treated as a PDF.
                if (start.IndexOf("%PDF-", 0, Math.Min(1024, start.Length),
                        StringComparison.Ordinal) < 0) return "";
                string text = start;
                // For a 600 KiB file the tail read starts at Max(512 KiB, 88 KiB) = 512 KiB, so
                // the two windows never overlap. A file that fits in one window leaves text and
                // start as the same object, which the later ReferenceEquals checks use to avoid
                // scanning it twice.
                if (input.Length > Window) {
                    input.Position = Math.Max(Window, input.Length - Window);
                    text = Bytes.GetString(reader.ReadBytes(Window));
                }
                // Strings in an encrypted document are ciphertext, so no author is read from them.
                if (Regex.IsMatch(text, @"/Encrypt\s+\d+\s+\d+\s+R\b")) return "";
                var matches = Info.Matches(text);
                if (matches.Count > 0) {
                    // Incremental updates append newer trailers, so the last /Info reference is
                    // taken as the current one.
                    Match reference = matches[matches.Count - 1];
                    // Builds a pattern for that object at a line start. For "/Info 12 0 R" it
                    // looks for "12 0 obj ... endobj" and captures at most 16384 chars of body.
                    string pattern = @"(?:^|[\r\n])\s*" + reference.Groups[1].Value +
                        @"\s+" + reference.Groups[2].Value + @"\s+obj\b([\s\S]{0,16384}?)\bendobj\b";
                    Match obj = Regex.Match(text, pattern);
                    // When the trailer is in the tail window, the object itself may lie in the
                    // first window.
                    if (!obj.Success && !ReferenceEquals(start, text))
                        obj = Regex.Match(start, pattern);
                    if (obj.Success) {
                        string body = obj.Groups[1].Value;
                        Match name = Author.Match(body);
                        if (name.Success) {
                            // Decoding starts right after the key and its whitespace. An empty
                            // result falls through to the XMP lookup.
                            string decoded = DecodeValue(body, name.Index + name.Length);
                            if (decoded.Length > 0) return decoded;
                        }
                    }
                }
                // The XMP creator list is tried in the tail window first, then in the start window
                // unless both are the same string.
                string creator = ReadCreator(text);
                return creator.Length > 0 || ReferenceEquals(start, text) ?
                    creator : ReadCreator(start);
            }
        } catch (IOException) {
            return "";
        } catch (UnauthorizedAccessException) {
            return "";
        } catch (ArgumentException) {
            return "";
        }
    }
    /// <summary>
    /// Reads only the first dc:creator element. Each rdf:li text is turned back into bytes, decoded
    /// as UTF-8, stripped of HTML entities and cleaned; empty names and exact duplicates are
    /// dropped. For items "Ann" and "Bob" the result is "Ann, Bob", and no usable item gives "".
    /// </summary>
    private static string ReadCreator(string text) {
        Match creators = Creator.Match(text);
        if (!creators.Success) return "";
        string[] authors = CreatorItem.Matches(creators.Groups[1].Value).Cast<Match>()
            .Select(item => Clean(WebUtility.HtmlDecode(
                Encoding.UTF8.GetString(Bytes.GetBytes(item.Groups[1].Value)))))
            .Where(name => name.Length > 0).Distinct().ToArray();
        return Clean(string.Join(", ", authors));
    }
    /// <summary>
    /// Decodes the PDF string starting at index: a hex string &lt;...&gt; or a literal string
    /// (...). Any other value, such as an indirect reference, gives "".
    /// </summary>
    static string DecodeValue(string value, int index) {
        if (index >= value.Length) return "";
        List<byte> bytes = new List<byte>();
        if (value[index] == '<') {
            int end = value.IndexOf('>', index + 1);
            if (end < 0) return "";
            // Whitespace is allowed inside hex strings. An odd digit count gets a trailing 0, so
            // "<4A6>" yields bytes 4A 60.
            string hex = Regex.Replace(value.Substring(index + 1, end - index - 1), @"\s+", "");
            if (!Regex.IsMatch(hex, @"\A[0-9a-fA-F]+\z")) return "";
            if (hex.Length % 2 != 0) hex += "0";
            for (int i = 0; i < hex.Length; i += 2)
                bytes.Add(Convert.ToByte(hex.Substring(i, 2), 16));
        } else if (value[index] == '(') {
            // depth counts unescaped parentheses, so balanced inner pairs stay part of the string.
            // The loop ends at the matching ")" or at the end of the body.
            int depth = 1;
            for (int i = index + 1; i < value.Length; i++) {
                char item = value[i];
                if (item == ')' && --depth == 0) break;
                if (item == '(') ++depth;
                // An escaped char is read after the depth checks, so "\(" and "\)" are added as
                // plain bytes and never change depth.
                if (item == '\\' && i + 1 < value.Length) {
                    item = value[++i];
                    // A backslash before a line break continues the line and adds nothing; "\r\n"
                    // is consumed as one break.
                    if (item == '\r' || item == '\n') {
                        if (item == '\r' && i + 1 < value.Length && value[i + 1] == '\n') ++i;
                        continue;
                    }
                    // Octal escapes take up to three digits, so "\101" becomes byte 65.
                    if (item >= '0' && item <= '7') {
                        int code = item - '0';
                        for (int digit = 1; digit < 3 && i + 1 < value.Length &&
                                value[i + 1] >= '0' && value[i + 1] <= '7'; ++digit)
                            code = code * 8 + (value[++i] - '0');
                        bytes.Add((byte)code);
                        continue;
                    }
                    // \n, \r, \t, \b and \f become a space. Clean would otherwise reject a control
                    // char or collapse the whitespace anyway. Other escaped chars, such as "\\",
                    // are kept as themselves.
                    if ("nrtbf".IndexOf(item) >= 0) item = ' ';
                }
                bytes.Add((byte)item);
            }
        } else return "";
        // Byte-order marks choose UTF-16 big-endian, UTF-16 little-endian or UTF-8. Without one,
        // each byte becomes the char with the same code.
        byte[] raw = bytes.ToArray();
        if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
            return Clean(Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2));
        if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
            return Clean(Encoding.Unicode.GetString(raw, 2, raw.Length - 2));
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            return Clean(Encoding.UTF8.GetString(raw, 3, raw.Length - 3));
        return Clean(Bytes.GetString(raw));
    }
    /// <summary>
    /// Trims the name and collapses runs of whitespace to one space. It returns "" when the name is
    /// empty, longer than 180 chars, has no letter, or contains a control char, U+FFFD, U+FFFE or
    /// U+FFFF. For example "  ©2001 " has no letter and gives "".
    /// </summary>
    private static string Clean(string name) {
        name = Regex.Replace(name.Trim(), @"\s+", " ");
        if (name.Length == 0 || name.Length > 180 || !name.Any(char.IsLetter) ||
                name.Any(ch => char.IsControl(ch) || ch == '\uFFFD' || ch == '\uFFFE' ||
                    ch == '\uFFFF')) return "";
        return name;
    }
}
/// <summary>
/// Serialized through its public fields. Books holds file paths, and Catalog.Add inserts new ones
/// at the front.
/// </summary>
public class Shelf {
    public string Name;
    public List<string> Books = new List<string>();
    public int ColorIndex;
    public string Description = "";
    public int MarkerIndex;
    public string CustomTag = "";
    public int TagIndex;
    public int HomeSlot = -1;
    public int ShelvesSlot = -1;
    public bool ShowOnHome;
    public bool CompactOnHome;
    public bool CompactInShelves;
}
/// <summary>
/// These records are keyed by FilePath and matched with Catalog.SamePath. SetAuthor and SetTitle
/// remove any entry for a path before adding one.
/// </summary>
public class BookAuthor { public string FilePath; public string Name; }
public class CustomCover { public string FilePath; public Guid Id; }
public class BookTitle { public string FilePath; public string Name; }
/// <summary>
/// Source is the path a book was imported from and Copy is the path the catalog lists. The empty
/// constructor serves XmlSerializer.
/// </summary>
public class StoredPdf {
    public string Source; public string Copy;
    public StoredPdf() { }
    public StoredPdf(string source, string copy) { Source = source; Copy = copy; }
}
public class BookDetails {
    public string Path;
    public string Genre = "";
    public bool Favorite;
    public DateTime Added;
}
public class HomeBook { public string FilePath; public int Slot = -1; }
/// <summary>
/// Root object of the saved XML. Every path lookup goes through Catalog.SamePath, so paths that
/// differ only in case count as the same book.
/// </summary>
public class BookCatalog {
    public List<string> LibraryBooks = new List<string>();
    public List<string> ManualBookOrder = new List<string>();
    public List<HomeBook> HomeBooks = new List<HomeBook>();
    public List<BookDetails> BookInformation = new List<BookDetails>();
    /// <summary>
    /// A missing entry yields a new object that is not in BookInformation, so changes persist only
    /// once passed to SaveDetails.
    /// </summary>
    public BookDetails Details(string file) {
        BookDetails item = BookInformation.Find(value => Catalog.SamePath(value.Path, file));
        return item ?? new BookDetails { Path = file };
    }
    /// <summary>
    /// Removes every entry for the same path, then appends, so an updated entry moves to the end of
    /// the list.
    /// </summary>
    public void SaveDetails(BookDetails details) {
        BookInformation.RemoveAll(item => Catalog.SamePath(item.Path, details.Path));
        BookInformation.Add(details);
    }
    public int ThemeIndex = -1;
    public bool English;
    public bool Dark;
    public int CardScale = 100;
    public bool BooksViewAsList = true;
    public bool ShelvesViewAsList;
    public bool FavoritesViewAsList;
    public List<Shelf> Shelves = new List<Shelf>();
    public List<BookAuthor> Authors = new List<BookAuthor>();
    public List<BookTitle> Titles = new List<BookTitle>();
    public List<CustomCover> CustomCovers = new List<CustomCover>();
    public List<StoredPdf> StoredBooks = new List<StoredPdf>();
    /// <summary>
    /// resolved maps each requested source to its catalog copy, which may be the same path.
    /// Unresolved files are skipped, and so is an unlisted source already recorded in StoredBooks.
    /// A listed file is renamed to its copy and not counted. Otherwise the copy is added to the
    /// library, or to the front of target, and gets details dated today. Example: one unresolved,
    /// one listed and one new file returns 1.
    /// </summary>
    public int Import(Shelf target, IEnumerable<string> requested, Dictionary<string, string> resolved) {
        int added = 0;
        foreach (string file in requested) {
            string copy;
            if (!resolved.TryGetValue(file, out copy)) continue;
            // Checks the source path, not the copy, against the library and every shelf.
            bool listed = LibraryBooks.Concat(Shelves.SelectMany(shelf => shelf.Books)).Any(book => Catalog.SamePath(book, file));
            if (!listed && StoredBooks.Any(book => Catalog.SamePath(book.Source, file))) continue;
            if (!Catalog.SamePath(file, copy)) StoredBooks.Add(new StoredPdf(file, copy));
            if (listed) { UpdatePath(file, copy); continue; }
            if (target == null) LibraryBooks.Add(copy);
            else if (Catalog.Add(target, new[] { copy }) == 0) continue;
            SaveDetails(new BookDetails { Path = copy, Added = DateTime.Today });
            added++;
        }
        return added;
    }
    /// <summary>
    /// The set ignores case like SamePath. StoredBooks entries are matched by Copy, so callers pass
    /// the listed paths, not the import sources.
    /// </summary>
    public void RemoveBooks(IEnumerable<string> files) {
        HashSet<string> removed = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        LibraryBooks.RemoveAll(removed.Contains);
        ManualBookOrder.RemoveAll(removed.Contains);
        HomeBooks.RemoveAll(book => removed.Contains(book.FilePath));
        foreach (Shelf shelf in Shelves) shelf.Books.RemoveAll(removed.Contains);
        BookInformation.RemoveAll(item => removed.Contains(item.Path));
        Authors.RemoveAll(item => removed.Contains(item.FilePath));
        Titles.RemoveAll(item => removed.Contains(item.FilePath));
        CustomCovers.RemoveAll(item => removed.Contains(item.FilePath));
        StoredBooks.RemoveAll(item => removed.Contains(item.Copy));
    }
    /// <summary>
    /// Searches the library first and then the shelves in order. It returns the first file whose
    /// display title equals title ignoring case, or null.
    /// </summary>
    public string FindByTitle(string title) {
        return LibraryBooks.Concat(Shelves.SelectMany(shelf => shelf.Books))
            .FirstOrDefault(file => string.Equals(TitleOf(file), title, StringComparison.OrdinalIgnoreCase));
    }
    public string TitleOf(string file) {
        BookTitle stored = Titles.Find(title => Catalog.SamePath(title.FilePath, file));
        return stored != null ? stored.Name : Path.GetFileNameWithoutExtension(file);
    }
    /// <summary>
    /// A name equal to the file name, compared case-sensitively, is not stored, so TitleOf falls
    /// back to it. Setting "Dune" for "Dune.pdf" just removes any override.
    /// </summary>
    public void SetTitle(string file, string name) {
        Titles.RemoveAll(title => Catalog.SamePath(title.FilePath, file));
        if (name != Path.GetFileNameWithoutExtension(file))
            Titles.Add(new BookTitle { FilePath = file, Name = name });
    }
    public string AuthorOf(string file) {
        BookAuthor stored = Authors.Find(author => Catalog.SamePath(author.FilePath, file));
        return stored != null ? stored.Name : "";
    }
    /// <summary>
    /// An empty name only clears the author.
    /// </summary>
    public void SetAuthor(string file, string name) {
        Authors.RemoveAll(author => Catalog.SamePath(author.FilePath, file));
        if (name.Length > 0) Authors.Add(new BookAuthor { FilePath = file, Name = name });
    }
    /// <summary>
    /// Renames oldPath to newPath in every list. Where a list already holds newPath under another
    /// entry, the old entry is dropped instead, so no duplicate appears. A case-only rename counts
    /// as no conflict and rewrites the entry in place.
    /// </summary>
    public void UpdatePath(string oldPath, string newPath) {
        int library = LibraryBooks.FindIndex(file => Catalog.SamePath(file, oldPath));
        if (library >= 0) {
            if (!Catalog.SamePath(oldPath, newPath) &&
                    LibraryBooks.Any(file => Catalog.SamePath(file, newPath)))
                LibraryBooks.RemoveAt(library);
            else LibraryBooks[library] = newPath;
        }
        // With a conflict, every old entry is removed; otherwise only the first occurrence is
        // rewritten.
        if (!Catalog.SamePath(oldPath, newPath) &&
                ManualBookOrder.Any(file => Catalog.SamePath(file, newPath)))
            ManualBookOrder.RemoveAll(file => Catalog.SamePath(file, oldPath));
        else {
            int manual = ManualBookOrder.FindIndex(file => Catalog.SamePath(file, oldPath));
            if (manual >= 0) ManualBookOrder[manual] = newPath;
        }
        // Only the first pin of oldPath is handled. occupant excludes it, so a case-only rename is
        // not taken as a clash with itself.
        HomeBook pinned = HomeBooks.FirstOrDefault(item => Catalog.SamePath(item.FilePath, oldPath));
        HomeBook occupant = HomeBooks.FirstOrDefault(item =>
            !ReferenceEquals(item, pinned) && Catalog.SamePath(item.FilePath, newPath));
        if (pinned != null) {
            if (occupant != null) HomeBooks.Remove(pinned);
            else pinned.FilePath = newPath;
        }
        // The details are saved under newPath. SaveDetails drops any entry already there, so
        // oldPath's details win.
        BookDetails info = BookInformation.Find(item => Catalog.SamePath(item.Path, oldPath));
        if (info != null) {
            BookInformation.Remove(info);
            SaveDetails(new BookDetails { Path = newPath, Genre = info.Genre,
                Favorite = info.Favorite, Added = info.Added });
        }
        // Stored copies that pointed at oldPath now point at newPath and keep their Source.
        for (int i = 0; i < StoredBooks.Count; i++) if (Catalog.SamePath(StoredBooks[i].Copy, oldPath))
            StoredBooks[i] = new StoredPdf { Source = StoredBooks[i].Source, Copy = newPath };
        foreach (Shelf shelf in Shelves) {
            // replacing means the shelf already holds newPath apart from oldPath. Then each
            // oldPath entry is removed; otherwise each is renamed in place and keeps its position.
            // The loop runs backwards so RemoveAt skips nothing.
            bool replacing = shelf.Books.Any(file => !Catalog.SamePath(file, oldPath) &&
                Catalog.SamePath(file, newPath));
            for (int i = shelf.Books.Count - 1; i >= 0; --i) {
                if (!Catalog.SamePath(shelf.Books[i], oldPath)) continue;
                if (replacing) shelf.Books.RemoveAt(i);
                else shelf.Books[i] = newPath;
            }
        }
        // oldPath's author is preferred, with newPath's as fallback. Clearing oldPath before
        // setting newPath matters for a case-only rename: the reverse order would delete the new
        // entry.
        string author = AuthorOf(oldPath);
        if (author.Length == 0) author = AuthorOf(newPath);
        SetAuthor(oldPath, "");
        SetAuthor(newPath, author);
        // Only the first title entry moves. When oldPath has none, any title for newPath is left
        // as it is.
        BookTitle name = Titles.Find(entry => Catalog.SamePath(entry.FilePath, oldPath));
        if (name != null) { Titles.Remove(name); SetTitle(newPath, name.Name); }
        // oldPath's cover id replaces any cover already recorded for newPath.
        CustomCover cover = CustomCovers.Find(item => Catalog.SamePath(item.FilePath, oldPath));
        if (cover != null) {
            CustomCovers.RemoveAll(item => Catalog.SamePath(item.FilePath, oldPath) ||
                Catalog.SamePath(item.FilePath, newPath));
            CustomCovers.Add(new CustomCover { FilePath = newPath, Id = cover.Id });
        }
    }
}
internal sealed class CoverRenderer {
    private readonly string directory;
    /// <summary>
    /// Render holds this lock for a whole batch, so one instance runs at most one worker at a time.
    /// </summary>
    private readonly object workerLock = new object();

    public CoverRenderer(string directory) { this.directory = directory; }

    /// <summary>
    /// The name is the SHA-256 hex of a key built from the upper-cased path, the file size and the
    /// last write time. Editing the file therefore gives a new name. Returns null when the file is
    /// missing or cannot be read.
    /// </summary>
    public string CachePath(string source) {
        try {
            FileInfo info = new FileInfo(source);
            if (!info.Exists) return null;
            string key = "cover-v2|" + source.ToUpperInvariant() + "|" +
                info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            using (SHA256 hash = SHA256.Create()) {
                string name = BitConverter.ToString(
                    hash.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "");
                return Path.Combine(directory, name + ".png");
            }
        } catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Each entry pairs a source file (Key) with its target PNG (Value). The worker starts only
    /// when a PNG is missing, and at most once per call. ready gets the source of each entry whose
    /// PNG exists, unless cancelled. A 20 s timeout, end of worker output or any caught exception
    /// ends the batch quietly.
    /// </summary>
    public void Render(IEnumerable<KeyValuePair<string, string>> entries,
            Func<bool> cancelled, Action<string> ready) {
        lock (workerLock) {
            if (cancelled()) return;
            Process worker = null;
            try {
                foreach (KeyValuePair<string, string> entry in entries) {
                    if (cancelled()) break;
                    if (!File.Exists(entry.Value)) {
                        if (worker == null) {
                            Directory.CreateDirectory(directory);
                            worker = StartWorker();
                        }
                        // Base64 keeps each path as one token without spaces or line breaks,
                        // whatever chars it holds.
                        worker.StandardInput.WriteLine(Encode(entry.Key) + " " + Encode(entry.Value));
                        worker.StandardInput.Flush();
                        var answer = worker.StandardOutput.ReadLineAsync();
                        // The reply text is ignored; success is judged by whether the PNG now
                        // exists.
                        if (!answer.Wait(20000) || answer.Result == null) break;
                    }
                    if (File.Exists(entry.Value) && !cancelled()) ready(entry.Key);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (System.ComponentModel.Win32Exception) {
            } catch (InvalidOperationException) {
            } catch (AggregateException) {
            } finally {
                // Closing standard input ends the worker's input. It gets 1.5 s to exit before it
                // is killed, and it is disposed either way.
                if (worker != null) using (worker) {
                    try {
                        worker.StandardInput.Close();
                        if (!worker.WaitForExit(1500)) worker.Kill();
                    } catch (InvalidOperationException) { }
                    catch (IOException) { }
                }
            }
        }
    }
    private static string Encode(string value) {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }
    /// <summary>
    /// Loads the embedded "Cover.ps1" script and runs it with Windows PowerShell from the system
    /// directory. -EncodedCommand takes base64 of UTF-16LE text, hence Encoding.Unicode. Standard
    /// error is read asynchronously so a full error pipe cannot stall the worker.
    /// </summary>
    private static Process StartWorker() {
        string script;
        using (StreamReader reader = new StreamReader(
                typeof(CoverRenderer).Assembly.GetManifestResourceStream("Cover.ps1")))
            script = reader.ReadToEnd();
        string start = Path.Combine(Environment.SystemDirectory,
            @"WindowsPowerShell\v1.0\powershell.exe");
        Process process = Process.Start(new ProcessStartInfo(start,
            "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(
                Encoding.Unicode.GetBytes(script))) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true });
        process.BeginErrorReadLine();
        return process;
    }
}
static class Catalog {
    /// <summary>
    /// XmlSerializer construction is costly, so both serializers are built once.
    /// </summary>
    static readonly XmlSerializer Format = new XmlSerializer(typeof(BookCatalog));
    static readonly XmlSerializer LegacyFormat = new XmlSerializer(typeof(List<Shelf>));
    public static bool SamePath(string first, string second) {
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A missing file gives an empty catalog. MoveToContent moves to the root element so
    /// CanDeserialize can check it. A root written from a bare List&lt;Shelf&gt; is wrapped in a
    /// new catalog with default settings.
    /// </summary>
    public static BookCatalog Read(string path) {
        if (!File.Exists(path)) return new BookCatalog();
        using (XmlReader reader = XmlReader.Create(path)) {
            reader.MoveToContent();
            return LegacyFormat.CanDeserialize(reader) ?
                new BookCatalog { Shelves = (List<Shelf>)LegacyFormat.Deserialize(reader) } :
                (BookCatalog)Format.Deserialize(reader); }
    }
    /// <summary>
    /// The catalog is written to a ".tmp" file first and then swapped in, so a failure while
    /// serializing leaves the existing file untouched.
    /// </summary>
    public static void Save(string path, BookCatalog catalog) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + ".tmp";
        using (FileStream stream = File.Create(temporary))
            Format.Serialize(stream, catalog);
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
    /// <summary>
    /// Acts only when the book has no author yet, and tries PDF metadata first. Failing that, the
    /// file name is split at the first " - ", so "Author - Title.pdf" gives "Author"; an empty part
    /// after the dash gives nothing. Returns true only when an author was set.
    /// </summary>
    public static bool ApplyFilenameAuthorHint(BookCatalog catalog, string file) {
        if (catalog.AuthorOf(file).Length > 0) return false;
        string author = PdfAuthor.Read(file);
        string[] parts = Path.GetFileNameWithoutExtension(file).Split(new[] { " - " }, 2, StringSplitOptions.None);
        if (author.Length == 0 && parts.Length == 2 && parts[1].Trim().Length > 0) author = parts[0].Trim();
        if (author.Length == 0) return false;
        catalog.SetAuthor(file, author);
        return true;
    }
    public static int Add(Shelf shelf, IEnumerable<string> paths) {
        return AddBooks(shelf.Books, paths);
    }
    /// <summary>
    /// Keeps only ".pdf" paths, ignoring case, that are neither in books nor earlier in paths. They
    /// go to the front in input order. Example: books [a.pdf] with paths [b.pdf, A.PDF, c.txt,
    /// b.pdf] inserts b.pdf and returns 1.
    /// </summary>
    internal static int AddBooks(List<string> books, IEnumerable<string> paths) {
        HashSet<string> existing = new HashSet<string>(books, StringComparer.OrdinalIgnoreCase);
        List<string> insert = new List<string>();
        foreach (string file in paths)
            if (string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase) &&
                    existing.Add(file)) insert.Add(file);
        books.InsertRange(0, insert);
        return insert.Count;
    }
}
internal sealed class BookDragPreview : Form {
    /// <summary>
    /// Extended window styles: mouse-transparent, tool window, layered (which Opacity needs) and
    /// no-activate. Together with the hit-test reply below, they let clicks and drops pass to the
    /// window underneath.
    /// </summary>
    private const int Transparent = 0x20;
    private const int ToolWindow = 0x80;
    private const int Layered = 0x080000;
    private const int NoActivate = 0x08000000;
    private const int HitTest = 0x84;
    private const int HitTransparent = -1;
    private readonly Bitmap snapshot;
    private readonly Point grabOffset;
    private readonly int bookCount;
    private readonly List<Bitmap> stack = new List<Bitmap>();
    private readonly Stopwatch stacking = new Stopwatch();
    /// <summary>
    /// The window gets no mouse input, so a 15 ms timer polls the cursor position instead.
    /// </summary>
    private readonly Timer tracking = new Timer { Interval = 15 };

    public BookDragPreview(Control card, Point grabOffset, int bookCount = 1,
            IEnumerable<Panel> otherCards = null) {
        // Clamping keeps the cursor over the 108x147 card image even when the card was grabbed
        // near its far edge.
        this.grabOffset = new Point(Math.Min(grabOffset.X, 75),
            Math.Min(grabOffset.Y, 120));
        this.bookCount = bookCount;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Opacity = .84;
        DoubleBuffered = true;
        snapshot = DrawCard(card);
        ClientSize = snapshot.Size;
        if (otherCards != null) foreach (Panel other in otherCards.Take(3))
            stack.Add(DrawCard(other));
        // The shape starts at full spread, 1, which is the value StackSpread gives when a drag
        // begins.
        if (stack.Count > 0) {
            BackColor = BookCardPanel.PlaqueColor;
            ClientSize = new Size(snapshot.Width + 33 + 4 * stack.Count,
                snapshot.Height + 22 + 3 * stack.Count);
            UpdateStackShape(1);
        }
        // During the first 250 ms the stack is reshaped and repainted while the spread falls to 0
        // at 200 ms. After that only the position is updated.
        tracking.Tick += delegate {
            Follow(Cursor.Position);
            if (stack.Count > 0 && stacking.ElapsedMilliseconds < 250) {
                UpdateStackShape(StackSpread());
                Invalidate();
            }
        };
    }

    /// <summary>
    /// Draws a 108x147 card. The cover is scaled to fit 92x112 keeping its aspect ratio and centred
    /// at y = 7; a 600x900 cover becomes 74x112 at x = 17. The title goes in the band below, and
    /// the caller owns the bitmap.
    /// </summary>
    private static Bitmap DrawCard(Control card) {
        Bitmap image = new Bitmap(108, 147);
        using (Graphics graphics = Graphics.FromImage(image)) {
            graphics.Clear(BookCardPanel.PlaqueColor);
            BookCardPanel book = card as BookCardPanel;
            if (book != null && book.Cover != null) {
                Image cover = book.Cover;
                double scale = Math.Min(92.0 / cover.Width, 112.0 / cover.Height);
                int width = Math.Max(1, (int)(cover.Width * scale));
                int height = Math.Max(1, (int)(cover.Height * scale));
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(cover,
                    (108 - width) / 2, 7, width, height);
            }
            if (book != null)
                BookCardPanel.DrawLine(graphics, book.BookTitle, book.Font,
                    new Rectangle(6, 119, 96, 23), Color.White, false);
        }
        return image;
    }

    /// <summary>
    /// Answering the hit test as transparent sends mouse input to whatever window lies beneath.
    /// </summary>
    protected override void WndProc(ref Message message) {
        if (message.Msg == HitTest) {
            message.Result = new IntPtr(HitTransparent);
            return;
        }
        base.WndProc(ref message);
    }
    /// <summary>
    /// Showing does not take focus from the owner, so the drag keeps running there.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams {
        get {
            CreateParams parameters = base.CreateParams;
            parameters.ExStyle |= Transparent | ToolWindow | Layered | NoActivate;
            return parameters;
        }
    }
    /// <summary>
    /// The window is moved before it is shown so it never appears at a stale spot. The stopwatch
    /// restarts so the stack animation begins on show.
    /// </summary>
    public void ShowAt(Form owner, Point cursor) {
        Follow(cursor);
        stacking.Restart();
        Show(owner);
        tracking.Start();
    }
    internal void Follow(Point cursor) {
        Point desired = new Point(cursor.X - grabOffset.X, cursor.Y - grabOffset.Y);
        if (Location != desired) Location = desired;
    }
    /// <summary>
    /// Eases from 1 at 0 ms to 0 at 200 ms; at 100 ms the fraction is 0.5 and the spread 0.25.
    /// </summary>
    private double StackSpread() {
        double fraction = 1 - Math.Min(1, stacking.Elapsed.TotalMilliseconds / 200.0);
        return fraction * fraction;
    }
    /// <summary>
    /// At rest each card sits (7, 5) further out than the one before it, and spread adds extra
    /// distance. Index 0 lies at (40, 27) with spread 1 and at (7, 5) with spread 0.
    /// </summary>
    private Point StackOffset(int index, double spread) {
        return new Point(
            7 * (index + 1) + (int)(spread * (33 - 3 * index)),
            5 * (index + 1) + (int)(spread * (22 - 2 * index)));
    }
    /// <summary>
    /// The window region is the union of the front card and every stacked card, so the rest of the
    /// form stays hidden. The old region is disposed only after the new one is assigned.
    /// </summary>
    private void UpdateStackShape(double spread) {
        Region shape = new Region(new Rectangle(Point.Empty, snapshot.Size));
        for (int index = 0; index < stack.Count; ++index)
            shape.Union(new Rectangle(StackOffset(index, spread), snapshot.Size));
        Region previous = Region;
        Region = shape;
        if (previous != null) previous.Dispose();
    }
    /// <summary>
    /// Stacked cards are drawn from the back forward, and the front snapshot last so it stays on
    /// top. A count badge is drawn at its top right when more than one book is dragged.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        using (Pen border = new Pen(Color.FromArgb(80, 64, 55), 2)) {
            double spread = StackSpread();
            for (int index = stack.Count - 1; index >= 0; --index) {
                Point offset = StackOffset(index, spread);
                e.Graphics.DrawImageUnscaled(stack[index], offset);
                e.Graphics.DrawRectangle(border, offset.X + 1, offset.Y + 1,
                    snapshot.Width - 2, snapshot.Height - 2);
            }
            e.Graphics.DrawImageUnscaled(snapshot, Point.Empty);
            e.Graphics.DrawRectangle(border, 1, 1, snapshot.Width - 2, snapshot.Height - 2);
        }
        if (bookCount > 1) {
            var badge = new Rectangle(snapshot.Width - 48, 10, 38, 29);
            using (var fill = new SolidBrush(Color.FromArgb(80, 64, 55)))
                e.Graphics.FillEllipse(fill, badge);
            TextRenderer.DrawText(e.Graphics, bookCount.ToString(), Font, badge,
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
    /// <summary>
    /// Releases the timer and every bitmap this form created.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            tracking.Dispose();
            snapshot.Dispose();
            foreach (Bitmap preview in stack) preview.Dispose();
        }
        base.Dispose(disposing);
    }
}
