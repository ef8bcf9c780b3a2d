/*
 * The tests run the Revu, Affinity, custom title and jump-list document code in two ways: through
 * Example.Program.Run with command-line arguments, reading the exit code and the text written to
 * two StringWriters, and by calling the retrievers and caches directly. Each test gets a fresh
 * temporary folder and points the current directory and XDG_CONFIG_HOME at it, and Dispose puts
 * both back, clears UIA_DESKTOP and deletes the folder. WriteRevuCache and WriteJumpList lay down
 * the binary files that the readers parse. These tests change process-wide state (current
 * directory, environment variables, Console.Error), so they rely on xUnit not running tests of one
 * class in parallel.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.BluebeamRevu;
using Plugins.CustomTitle;
using Xunit;

/// <summary>
/// The document retrievers of the Revu, custom title and Affinity plug-ins. Each test works in its
/// own folder, which is the working folder (where Recent\AutomaticDestinations resolves here) and
/// the application-data folder.
/// </summary>
public class DocumentTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own unique folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Field initialisers run before the constructor body, so this holds the directory as it was
    /// before the constructor changes it.
    /// </summary>
    private readonly string _workingDir = Environment.CurrentDirectory;

    public DocumentTests()
    {
        Environment.CurrentDirectory = _dir;
        // On Unix, .NET takes SpecialFolder.ApplicationData from XDG_CONFIG_HOME, so this makes
        // the application-data folder the test folder there.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
    }

    public void Dispose()
    {
        // The working folder is restored before the delete, so the folder being deleted is no
        // longer the current directory.
        Environment.CurrentDirectory = _workingDir;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // The UI Automation stub throws when UIA_DESKTOP is unset, so clearing it keeps a later
        // test from reading this test's deleted desktop file.
        Environment.SetEnvironmentVariable("UIA_DESKTOP", null);
        Directory.Delete(_dir, true);
    }

    private static (int Code, string Output, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // Program.Run writes to the given writers rather than the console, and its return value is
        // the exit code.
        int code = Example.Program.Run(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>Writes BluebeamRevu.cutl for a major version in the layout DocumentReader reads.</summary>
    private void WriteRevuCache(int major, params (string Directory, string FileName, long Ticks)[] records)
    {
        // There is one folder per major version, so major 21 gives "Bluebeam Software\Revu\21"
        // below the test folder.
        string folder = Path.Combine(_dir, $@"Bluebeam Software\Revu\{major}");
        Directory.CreateDirectory(folder);
        // BinaryWriter.Write(string) puts each string's UTF-8 byte length before it as a 7-bit
        // encoded integer.
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, "BluebeamRevu.cutl")), Encoding.UTF8);
        writer.Write(0u);
        writer.Write(0L);
        writer.Write((uint)records.Length);
        foreach (var record in records)
        {
            writer.Write(0L);
            writer.Write(false);
            writer.Write(record.Directory);
            writer.Write(record.FileName);
            // The tests treat this value as a record's recency: among records with the same name,
            // the larger one is expected to win.
            writer.Write(record.Ticks);
            writer.Write(1);
            writer.Write("title");
            writer.Write("author");
        }
    }

    /// <summary>Writes a jump list whose DestList stream holds the paths, each newer than the one before.</summary>
    private static void WriteJumpList(string appId, params string[] paths)
    {
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        // The JumpList stub reads the first value, takes the second as the entry count and skips
        // the 24 bytes of the other six, so the header is 32 bytes.
        foreach (int value in new[] { 4, paths.Length, 0, 0, paths.Length, 0, 1, 0 })
            writer.Write(value);
        for (int i = 0; i < paths.Length; i++)
        {
            // These are 100 zero bytes (8 + 64 + 16 + 12), exactly what the stub skips before each
            // entry's timestamp.
            writer.Write(new byte[8 + 4 * 16 + 16 + 4 + 4 + 4]);
            // The timestamps count up to the present: with two paths, entry 0 gets now minus 2
            // minutes and entry 1 gets now minus 1 minute.
            writer.Write(DateTime.Now.AddMinutes(i - paths.Length).ToFileTime());
            writer.Write(new byte[4 + 4 + 4 + 8]);
            // This is a count of UTF-16 characters, not bytes: the stub reads twice this many
            // bytes.
            writer.Write((ushort)paths[i].Length);
            writer.Write(Encoding.Unicode.GetBytes(paths[i]));
            // This is the trailing 4 bytes that the stub skips after each path.
            writer.Write(0);
        }
        // The path is relative, so the file lands in the test folder, which is the current
        // directory.
        Directory.CreateDirectory("AutomaticDestinations");
        using var root = RootStorage.Create(Path.Combine("AutomaticDestinations", appId + ".automaticDestinations-ms"));
        using var stream = root.CreateStream("DestList");
        stream.Write(destList.ToArray());
    }

    [Fact]
    public void RevuWindowGivesTheNewestRecordForItsTitle()
    {
        // Two records are named Plan.pdf, with values 1 and 2, so /new is expected. Site.pdf has
        // the largest value, 3, but does not match the title.
        WriteRevuCache(21, ("/old", "Plan.pdf", 1), ("/new", "Plan.pdf", 2), ("/other", "Site.pdf", 3));

        var (code, output, _) = Run("document", "--process", "Revu_x64", "--title", "Plan - Revu", "--major", "21");

        Assert.Equal(0, code);
        // Output is split into trimmed, non-empty lines: the file name as group, the directory and
        // name joined with '/' as name, then the type.
        Assert.Equal(["group: Plan.pdf", "name: /new/Plan.pdf", "type: Document"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Theory]
    [InlineData("Plan… - Revu", "/new/Plan.pdf")]
    [InlineData("Floor plan le… - Revu", "/long/Floor plan level 2.pdf")]
    [InlineData("Revu", "/app/Revu.pdf")]
    [InlineData("Plan - Viewer", null)]
    [InlineData("Unknown - Revu", null)]
    [InlineData("Floor plan - Revu", null)]
    public void RevuTakesTheDocumentNameFromTheTitle(string title, string? name)
    {
        // According to these cases, a title ending in an ellipsis matches a name prefix and the
        // newest match wins. For example, "Floor plan le…" matches both Floor plan files, and
        // level 2 (value 3) beats level 1 (value 1). Without an ellipsis, "Floor plan" matches
        // neither file.
        WriteRevuCache(21, ("/new", "Plan.pdf", 2), ("/app", "Revu.pdf", 1), ("/old", "Floor plan level 1.pdf", 1), ("/long", "Floor plan level 2.pdf", 3));

        var document = new BluebeamRevuRetriever().GetDocument(new ApplicationInfo { ProcessName = "Revu", WindowTitle = title, ProductMajorPart = 21 });

        Assert.Equal(name, document?.DocumentName);
    }

    [Fact]
    public void RevuLogsAMissingCacheOnceAndGivesNoDocument()
    {
        var retriever = new BluebeamRevuRetriever();
        // Major version 20 has no cache written, so the file is missing on both calls.
        var application = new ApplicationInfo { ProcessName = "Revu", WindowTitle = "Plan - Revu", ProductMajorPart = 20 };
        var error = new StringWriter();
        var standardError = Console.Error;
        // Console.Error is restored in finally, so a failing assert does not leave later output
        // going to this writer.
        Console.SetError(error);
        try
        {
            Assert.Null(retriever.GetDocument(application));
            Assert.Null(retriever.GetDocument(application));
        }
        finally
        {
            Console.SetError(standardError);
        }

        // Exactly one line carries the message, so the second lookup must not log again.
        Assert.Single(error.ToString().Split('\n'), line => line.Contains("BluebeamRevu.cutl' not found"));
    }

    [Fact]
    public void AffinityWindowGivesTheHelpTextOfItsSelectedTab()
    {
        string desktop = Path.Combine(_dir, "desktop.json");
        // The Tab sits under a Pane, two levels below the window, so the stub's FindAll reaches it
        // only with TreeScope.Descendants. The unselected tab comes first, so taking the first
        // TabItem would give Logo.
        File.WriteAllText(desktop, """
            { "windows": { "77": { "controlType": "Window", "children": [ { "controlType": "Pane", "children": [
              { "controlType": "Tab", "children": [
                { "controlType": "TabItem", "helpText": "/art/Logo.afdesign", "isSelected": false },
                { "controlType": "TabItem", "helpText": "/art/Poster.afdesign", "isSelected": true } ] } ] } ] } } }
            """);
        Environment.SetEnvironmentVariable("UIA_DESKTOP", desktop);
        string[] window = ["document", "--process", "Designer.exe", "--title", "Affinity Designer 2", "--handle", "77", "--product"];

        var (code, output, _) = Run([.. window, "Affinity Designer 2"]);
        // The same window with the product name "Affinity Designer 1" is expected to give no
        // document.
        var (_, otherProduct, _) = Run([.. window, "Affinity Designer 1"]);

        Assert.Equal(0, code);
        Assert.Equal(["group: Poster.afdesign", "name: /art/Poster.afdesign", "type: Design"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        Assert.Equal("no document", otherProduct.Trim());
    }

    [Fact]
    public void CustomTitleIsReportedAsNotStartedAndTheOthersGoOn()
    {
        var (code, output, error) = Run("document", "--process", "notepad", "--title", "Report.txt - Notepad");

        Assert.Equal(0, code);
        // The plug-in that fails to start is reported on the error output, and the run still ends
        // with code 0 and its normal output.
        Assert.Equal("no document", output.Trim());
        Assert.Contains("Plugins.CustomTitle could not start", error);
    }

    [Fact]
    public void JumpListGivesTheFullPathAndSearchesTheDestinationLastFoundForTheProcessFirst()
    {
        WriteJumpList("1b4dd67f29cb1962", "/docs/Report.docx", "/docs/Notes.txt");
        var retriever = new JumpListRecentFileRetriever();

        Assert.Equal(("/docs/Report.docx", true), retriever.GetRecentFilePathDocument("Report.docx", 1));

        // Process 1 reads only its remembered destination; another process reads all and fails.
        File.WriteAllText(Path.Combine("AutomaticDestinations", "5f7b5f1e01b83767.automaticDestinations-ms"), "not a compound file");
        Assert.Equal(("/docs/Report.docx", true), retriever.GetRecentFilePathDocument("Report.docx", 1));
        // The second value is false here, where a file could not be read. In
        // JumpListTakesOnlyADirectMatchOfTheFileName it stays true when the lists were read but
        // held no match.
        Assert.Equal(((string?)null, false), retriever.GetRecentFilePathDocument("Report.docx", 2));
    }

    [Theory]
    [InlineData("Report.docx", true)]
    [InlineData("Report.docx~1.tmp", true)]
    [InlineData("Report.docx~1.tmp.bak", false)]
    [InlineData("Report.docx.bak", false)]
    [InlineData("Old Report.docx", false)]
    public void JumpListTakesOnlyADirectMatchOfTheFileName(string entry, bool found)
    {
        // Only the exact name, or the name followed by "~1.tmp", is expected to match. Any other
        // suffix, or a prefix such as "Old ", is not.
        WriteJumpList("1b4dd67f29cb1962", "/docs/" + entry);

        var result = new JumpListRecentFileRetriever().GetRecentFilePathDocument("Report.docx", 1);

        Assert.Equal((found ? "/docs/" + entry : null, true), result);
    }

    [Fact]
    public void RecentFileCacheStopsRetryingAfterSevenMissesUntilAnotherWindow()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "notepad", WindowTitle = "Report", WindowHandle = 1 };
        // Seven checks pass and the eighth reports the limit exceeded.
        for (int i = 0; i < 7; i++)
            Assert.False(cache.CheckJumpListFileRetryExceeded());
        Assert.True(cache.CheckJumpListFileRetryExceeded());

        cache.Cache(window, new DocumentInfo { DocumentName = "Report" });
        Assert.Equal("Report", cache.GetOrClearFromCache(window)?.DocumentName);
        // The same title under window handle 2 gives no cached document.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "Report", WindowHandle = 2 }));
        // After the lookup for another window, the check is expected to report false again.
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
    }

    [Fact]
    public void WatcherReportsAWriteAndADeleteOfItsFile()
    {
        string file = Path.Combine(_dir, "rules", "rules.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var watcher = new CustomTitleFileWatcher(file);
        // Each WaitOne consumes one Set, so a signal from one step cannot satisfy a later wait.
        using var changed = new AutoResetEvent(false);
        watcher.Changed += (_, _) => changed.Set();
        watcher.Start();
        try
        {
            File.WriteAllText(Path.Combine(_dir, "rules", "other.txt"), "");
            // A write to another file in the watched folder must raise no event within half a
            // second.
            Assert.False(changed.WaitOne(500));
            File.WriteAllText(file, "rules");
            Assert.True(changed.WaitOne(5000));
            // One write can raise several change events, so the test waits for them to settle and
            // then clears the signal before testing the delete.
            Thread.Sleep(500);
            changed.Reset();
            File.Delete(file);
            Assert.True(changed.WaitOne(5000));
        }
        finally
        {
            // The watcher is stopped in finally, so it stops even when an assert fails.
            watcher.Stop();
        }
    }
}
