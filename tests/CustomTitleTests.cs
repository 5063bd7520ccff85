/*
 * Checks the custom title plugin, which turns a window into a document through tab-separated
 * rules. Each rule is a process name followed by title patterns and templates, read from Local.txt
 * in the data folder and from Common.txt beside the plugin's assembly. Rules are edited while the
 * host runs, and the tests poll until the edits apply. Further tests cover moving an old local
 * rules file, falling back to the rules when the jump list finds no path, the per-window cache
 * with its retry count, and parsing DestList jump list data by version.
 */
using System.Buffers.Binary;
using System.Text;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    private static string LocalRulesFile => Path.Combine(TestHost.Host.DataDir, "Plugins", "Plugins.CustomTitle", "Local.txt");

    /// <summary>
    /// Counts up from 100 with Interlocked, so each lookup gets a handle no earlier call used, even
    /// when tests run at the same time.
    /// </summary>
    private static int _handle = 100;

    /// <summary>Asks as a new window, so that the document cached for the last window doesn't answer.</summary>
    private static DocumentInfo? Document(string process, string title) =>
        TestHost.Document(process, title, handle: Interlocked.Increment(ref _handle));

    /// <summary>
    /// Polls up to 50 times, 100 ms apart (about five seconds), until done accepts the result, then
    /// asks once more and returns whatever that gives. A rule change that never applies therefore
    /// shows up as a failed assertion rather than a hang.
    /// </summary>
    private static DocumentInfo? WaitForDocument(string process, string title, Func<DocumentInfo?, bool> done)
    {
        for (var i = 0; i < 50; i++)
        {
            var document = Document(process, title);
            if (done(document))
                return document;
            Thread.Sleep(100);
        }
        return Document(process, title);
    }

    [Fact]
    public void RulesTurnTitlesIntoDocumentsAndEditsTakeEffect()
    {
        // The data folder's Local.txt must already exist and start with this header.
        Assert.StartsWith("# Local custom title rules", File.ReadAllText(LocalRulesFile));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(CustomTitleRetreiver).Assembly.Location)!, "Common.txt"),
            "calc\t^(.*) - Calculator$\n");
        // As the results below show, field 1 must match and its first group gives the document
        // group, and field 4, when set, gives the name. Fields 5 and 6 are templates for group and
        // name, using $1 from those two patterns. Blank or space-only fields count as unset, and a
        // line starting with # is ignored.
        File.AppendAllText(LocalRulesFile, string.Join("\n",
            "# notepad\t^(.*)$",
            "notepad\t^(.*) - Notepad$",
            "winword\t^(.*)\\.docx - Word$\t\t\t^(.*) - Word$\tWord: $1\tC:\\Docs\\$1",
            "mspaint\t^(.*) - Paint$\t\t\t   \t\t\t",
            "acrord32\t^(.*) - (.*) - Reader$\t\t\t^.* - (.*) - Reader$",
            ""));

        // Process names match without regard to case, and the first lookup may come before the
        // appended rules are loaded, hence the wait.
        var notepad = WaitForDocument("NOTEPAD", "notes.txt - Notepad", d => d != null);
        Assert.Equal("notes.txt", notepad?.DocumentGroupName);
        Assert.Equal("notes.txt", notepad?.DocumentName);
        Assert.Equal("Normal", notepad?.DocumentType);

        var word = Document("WINWORD", "Budget.docx - Word");
        Assert.Equal("Word: Budget", word?.DocumentGroupName);
        Assert.Equal(@"C:\Docs\Budget.docx", word?.DocumentName);
        // The .xlsx title fails field 1 even though field 4 would match it, so there is no
        // document.
        Assert.Null(Document("WINWORD", "Budget.xlsx - Word"));

        Assert.Equal("cat.png", Document("mspaint", "cat.png - Paint")?.DocumentName);
        var reader = Document("AcroRd32", "Contract - Legal - Reader");
        Assert.Equal(("Contract", "Legal"), (reader?.DocumentGroupName, reader?.DocumentName));
        // The calc rule comes only from Common.txt, so shared rules apply alongside local ones.
        Assert.Equal("1+1", Document("calc", "1+1 - Calculator")?.DocumentGroupName);
        // Untitled would match only the commented-out rule, and vim has no rule at all.
        Assert.Null(Document("notepad", "Untitled"));
        Assert.Null(Document("vim", "notes.txt - Notepad"));

        // A rule appended later is picked up without a restart.
        File.AppendAllText(LocalRulesFile, "notepad\t^(Untitled)$\n");
        Assert.Equal("Untitled", WaitForDocument("notepad", "Untitled", d => d != null)?.DocumentGroupName);
    }

    [Fact]
    public void OldLocalRulesFileIsMovedOrDeleted()
    {
        string defaultRules = File.ReadAllText(LocalRulesFile);

        (bool oldExists, string? newRules) Start(string? oldRules, string? newRules)
        {
            var dataDir = Directory.CreateTempSubdirectory("custom-title").FullName;
            var oldFile = Path.Combine(dataDir, "Titelfilalyzer\\localRules.yml");
            var localDir = Path.Combine(dataDir, "content");
            var newFile = Path.Combine(localDir, "Local.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(oldFile)!);
            if (oldRules != null)
                File.WriteAllText(oldFile, oldRules);
            if (newRules != null)
            {
                Directory.CreateDirectory(localDir);
                File.WriteAllText(newFile, newRules);
            }

            var jumpList = new JumpListRecentFileRetriever();
            using var retriever = new CustomTitleRetreiver(dataDir, localDir, jumpList);
            // Constructing the plugin is what handles the old file; the plugin is disposed at
            // once.
            new CustomTitlePlugin(new GlobalAppSettings(dataDir), jumpList, retriever).Dispose();
            return (File.Exists(oldFile), File.Exists(newFile) ? File.ReadAllText(newFile) : null);
        }

        // An old file alone is moved, and old rules replace untouched defaults. An old file next
        // to an edited Local.txt leaves both in place. An old file equal to the defaults is
        // deleted. With neither file, Local.txt gets the defaults.
        Assert.Equal((false, "mine\tx"), Start("mine\tx", null));
        Assert.Equal((false, "mine\tx"), Start("mine\tx", defaultRules));
        Assert.Equal((true, "edited\ty"), Start("mine\tx", "edited\ty"));
        Assert.Equal((false, "edited\ty"), Start(defaultRules, "edited\ty"));
        Assert.Equal((false, defaultRules), Start(null, null));
    }

    [Fact]
    public void JumpListLookupFallsBackToTheRulesDocument()
    {
        var dataDir = Directory.CreateTempSubdirectory("custom-title").FullName;
        // This settings.json is expected to switch the jump list index on, which IsEnabled then
        // confirms.
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), """{"Interop_JumpListIndexEnabled": true}""");
        File.WriteAllText(Path.Combine(dataDir, "Local.txt"), "notepad\t^(.*) - Notepad$\n");
        var jumpList = new JumpListRecentFileRetriever();
        using var retriever = new CustomTitleRetreiver(dataDir, dataDir, jumpList);
        using var plugin = new CustomTitlePlugin(new GlobalAppSettings(dataDir), jumpList, retriever);

        Assert.True(jumpList.IsEnabled);
        // The jump list has no path for notes.txt, so the first item is null and the retriever
        // falls back to the rule's document.
        Assert.Equal((null, true), jumpList.GetRecentFilePathDocument("notes.txt", 1));
        var document = retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 1, WindowTitle = "notes.txt - Notepad" });
        Assert.Equal(("notes.txt", "notes.txt"), (document?.DocumentGroupName, document?.DocumentName));
    }

    [Fact]
    public void CacheAnswersForTheSameWindowAndCountsFailedLookups()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessId = 1, WindowHandle = 1, WindowTitle = "a" };
        var document = new DocumentInfo { DocumentName = "a" };

        // An empty cache gives null; after caching, a different ApplicationInfo with the same
        // process, handle and title gets the same instance back.
        Assert.Null(cache.GetOrClearFromCache(window));
        cache.Cache(window, document);
        Assert.Same(document, cache.GetOrClearFromCache(new ApplicationInfo { ProcessId = 1, WindowHandle = 1, WindowTitle = "a" }));

        // The first three checks report nothing exceeded, and the fourth reports the retries
        // exceeded.
        Assert.False(cache.CheckJumpListFileRetryExceeded(includePing: true));
        Assert.False(cache.CheckJumpListFileRetryExceeded(includePing: true));
        Assert.False(cache.CheckJumpListFileRetryExceeded(includePing: false));
        Assert.True(cache.CheckJumpListFileRetryExceeded(includePing: true));

        // A new title for the same window clears the entry, so even the original window then
        // misses, and the retry check reports false again.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessId = 1, WindowHandle = 1, WindowTitle = "b" }));
        Assert.Null(cache.GetOrClearFromCache(window));
        Assert.False(cache.CheckJumpListFileRetryExceeded(includePing: false));
    }

    /// <summary>
    /// Builds DestList bytes: a 32-byte header with the version as a little-endian int at offset 0,
    /// then for each entry a block of pathOffset + 2 bytes. That block holds the FILETIME at 100
    /// and the path length in chars at pathOffset (112 for version 1, 128 otherwise), followed by
    /// the UTF-16 path and, for versions other than 1, 4 more bytes.
    /// </summary>
    private static byte[] DestList(int version, params (string Path, long FileTime)[] entries)
    {
        var pathOffset = version == 1 ? 112 : 128;
        var bytes = new List<byte>(new byte[32]);
        BinaryPrimitives.WriteInt32LittleEndian(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(bytes), version);
        foreach (var (path, fileTime) in entries)
        {
            // For version 4 and C:\a.txt (8 chars), an entry takes 130 + 16 + 4 = 150 bytes.
            var entry = new byte[pathOffset + 2];
            BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(100), fileTime);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(pathOffset), (ushort)path.Length);
            bytes.AddRange(entry);
            bytes.AddRange(Encoding.Unicode.GetBytes(path));
            if (version != 1)
                bytes.AddRange(new byte[4]);
        }
        return bytes.ToArray();
    }

    [Fact]
    public void DestListEntriesAreParsedByVersion()
    {
        var used = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);

        foreach (var version in new[] { 1, 4 })
        {
            // A FILETIME of -1 is expected to come out as DateTime.MinValue, and a real one as the
            // same UTC time.
            var entries = JumpListReader.ParseDestList(DestList(version, (@"C:\a\notes.txt", used.ToFileTimeUtc()), (@"D:\b.docx", -1)));
            Assert.Equal([new JumpListEntry(@"C:\a\notes.txt", used), new JumpListEntry(@"D:\b.docx", DateTime.MinValue)], entries);
        }

        var truncated = DestList(4, (@"C:\a.txt", 0), (@"C:\long\path.txt", 0));
        // Dropping 6 bytes removes the second entry's 4 trailing bytes and its last char, so only
        // the first entry is parsed; a buffer shorter than the 32-byte header gives none.
        Assert.Single(JumpListReader.ParseDestList(truncated[..^6]));
        Assert.Empty(JumpListReader.ParseDestList(new byte[31]));
    }
}
