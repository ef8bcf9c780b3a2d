/*
 * Finds the full path of a recently used file by its name, using the Windows jump list files that
 * record recent items per application. Parsed jump lists are held in a dictionary and reparsed
 * only when the file on disk is newer. An LRU cache remembers which list last answered for each
 * process, so the next lookup for that process searches that list first and scans all lists only
 * on a miss. Lookups run under one lock, and enabling the retriever registers the code-page
 * encoding provider.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;

#nullable enable

namespace Plugins.CustomTitle;

public class JumpListRecentFileRetriever
{
    /// <summary>
    /// Age window. Destination files written on or before today's midnight minus seven days are
    /// skipped during a full scan, and loaded lists stamped before that cutoff are dropped.
    /// </summary>
    private readonly TimeSpan _maxAge;
    private readonly TimeSpan _refreshInterval;
    /// <summary>
    /// File names, without extension, of destination files that a full scan never loads.
    /// </summary>
    private readonly string[] _excludedAppIds;
    /// <summary>
    /// Parsed jump lists, each paired with the write time of the file it came from, keyed by
    /// destination file name without extension.
    /// </summary>
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _destinations;
    /// <summary>
    /// Maps a process id to a destination file name and is filled after each successful lookup.
    /// </summary>
    private readonly LruCache<int, string> _processDestinationCache;
    /// <summary>
    /// Guards the dictionary, the process cache and the provider flag across concurrent callers.
    /// </summary>
    private readonly object _lock;
    private bool _providerRegistered;
    private bool _isEnabled;

    public bool IsEnabled
    {
        get => _isEnabled;
        private set => _isEnabled = value;
    }

    public JumpListRecentFileRetriever()
    {
        _maxAge = TimeSpan.FromDays(7.0);
        _refreshInterval = TimeSpan.FromHours(7.0);
        _excludedAppIds = new[]
        {
            ApplicationUnderManicTime.Unknown.Value,
            Constants.Outlook
        };
        _destinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();
        _processDestinationCache = new LruCache<int, string>(
            20,
            TimeSpan.FromHours(1.0),
            null,
            keyComparingFunc: null,
            null,
            retrieveLocked: false);
        _lock = new object();
    }

    /// <summary>
    /// Enabling registers the code-page encoding provider at most once, while disabling only clears
    /// the flag and leaves the provider registered.
    /// </summary>
    public void SetIsEnabled(bool enabled)
    {
        IsEnabled = enabled;
        if (!enabled)
            return;
        this.EnsureEncodingProvider();
    }

    /// <summary>
    /// Looks up the full path of a recent file whose name is fileName, trying first the destination
    /// last found for the process. canCache is false only when the jump lists could not be read.
    /// </summary>
    public (string? path, bool canCache) GetRecentFilePathDocument(string fileName, int processId)
    {
        lock (_lock)
        {
            try
            {
                // A cached destination is searched alone first, and a miss there falls back to a
                // full scan.
                var cachedDestination = this.GetCachedDestination(processId);
                var recentFile = cachedDestination != null
                    ? this.FindRecentFile(cachedDestination, fileName)
                    : this.FindRecentFile(fileName);
                // A miss is still reported as cacheable because the lists were read without error.
                if (recentFile.IsNull())
                    return (null, true);
                // The AppId is the destination's file name.
                _processDestinationCache.Add(processId, recentFile.AppId!);
                return (recentFile.OriginalPath, true);
            }
            catch (Exception ex)
            {
                // Any failure while reading or parsing the lists is logged and returns no path
                // with canCache false.
                ApplicationLog.WriteError(ex);
                return (null, false);
            }
        }
    }

    private (string? AppId, string? OriginalPath, DateTimeOffset? LastModified) FindRecentFile(
        string fileName)
    {
        // Full refresh: reparses every recent, non-excluded destination file that changed, then
        // searches every loaded list.
        this.RefreshDestinations(null);
        return this.FindInDestinations(fileName, _destinations.Values.ToArray());
    }

    private (string? AppId, string? OriginalPath, DateTimeOffset? LastModified) FindRecentFile(
        AutomaticDestinationWithTimestamp value,
        string fileName)
    {
        // Checks only this list's source file, with no age or exclusion filter, then searches that
        // list alone. No match there triggers the full scan.
        this.RefreshDestinations(value);
        var recentFile = this.FindInDestinations(fileName, value);
        return !recentFile.IsNull() ? recentFile : this.FindRecentFile(fileName);
    }

    /// <summary>
    /// Maps a process id to a destination file name, then to its parsed list; either lookup
    /// missing yields null.
    /// </summary>
    private AutomaticDestinationWithTimestamp? GetCachedDestination(int processId)
    {
        var destinationFileName = _processDestinationCache.GetValueOrDefault(processId);
        if (destinationFileName == null)
            return null;
        return _destinations.GetValueOrDefault(destinationFileName);
    }

    private (string? AppId, string? OriginalPath, DateTimeOffset? LastModified) FindInDestinations(
        string fileName,
        params AutomaticDestinationWithTimestamp[] destinations)
    {
        // Flattens every entry of every list into pairs of entry and AppId. Only entries whose
        // path contains fileName anywhere, ignoring case, are kept. This loose filter is narrowed
        // further down.
        var source = destinations
            .SelectMany(automaticDestination =>
                automaticDestination.AutomaticDestination.DestListEntries.Select(dle =>
                    new Pair<JumpList.Automatic.AutoDestList, string>(dle,
                        automaticDestination.AutomaticDestination.AppId.AppId)))
            .Where(ge => ge.First.Path.Contains(fileName, StringComparison.OrdinalIgnoreCase))
            .Select(item =>
            {
                try
                {
                    // The Quad holds the full path, bare file name, last-modified time and AppId.
                    // An entry whose path Path.GetFileName rejects becomes null and is dropped.
                    return new Quad<string, string, DateTimeOffset, string>(
                        item.First.Path,
                        Path.GetFileName(item.First.Path),
                        item.First.LastModified,
                        item.Second);
                }
                catch (Exception)
                {
                    return null;
                }
            })
            .Where(item => item != null);
        // Newest first, so the most recently modified entry wins when several match. Example:
        // C:\a\report.docx and D:\b\report.docx both match report.docx, and the one with the later
        // LastModified is returned.
        var jumpListEntry = source
            .OrderByDescending(je => je!.Third)
            .ToArray()
            .FirstOrDefault(je => IsDirectPathMatch(je!.Second, fileName));
        // When nothing matches, all three parts are null.
        return (jumpListEntry?.Fourth, jumpListEntry?.First, jumpListEntry?.Third);
    }

    private void RefreshDestinations(AutomaticDestinationWithTimestamp? newerValue = null)
    {
        // With a known list, only its source file is checked; otherwise the whole
        // AutomaticDestinations folder is listed.
        var recentDestinations = this.GetRecentDestinationFiles(newerValue != null ? newerValue.AutomaticDestination.SourceFile : null);
        foreach (var rd in recentDestinations)
        {
            var loadedDestination = _destinations.GetValueOrDefault(rd.FileName);
            // Skips reparsing when the loaded copy is at least as new as the file on disk.
            if (loadedDestination != null && rd.LastWriteTime <= loadedDestination.Timestamp)
                continue;
            var automaticDestination = JumpList.JumpList.LoadAutoJumplist(rd.FullPath);
            _destinations[rd.FileName] = new AutomaticDestinationWithTimestamp(automaticDestination, rd.LastWriteTime);
        }

        // Expiry runs over all loaded lists on every refresh, including the single-file path. It
        // collects the AppIds of lists stamped before the cutoff and removes those keys.
        var valuesToRemove = _destinations.Values
            .Where(IsExpired)
            .Select(ad => ad.AutomaticDestination.AppId.AppId)
            .ToArray();
        foreach (var key in valuesToRemove)
        {
            _destinations.Remove(key);
        }
    }

    private FileEntry[] GetRecentDestinationFiles(string? newFile)
    {
        if (newFile != null)
        {
            var fileInfo = new FileInfo(newFile);
            var recentDestination =
                FileEntry.Create(newFile, fileInfo.LastWriteTime);
            // The single file is returned without the age or exclusion check.
            return new FileEntry[1] { recentDestination };
        }

        // Lists every *.automaticDestinations-ms file under the user's
        // Recent\AutomaticDestinations folder.
        FileInfo[] files =
            new DirectoryInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Recent),
                        "AutomaticDestinations"))
                .GetFiles("*.automaticDestinations-ms");
        return files
            .Select(fileInfo => FileEntry.Create(fileInfo.FullName, fileInfo.LastWriteTime))
            .Where(IsRecentAndIncluded)
            .ToArray();
    }

    private void EnsureEncodingProvider()
    {
        lock (_lock)
        {
            if (_providerRegistered)
                return;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _providerRegistered = true;
        }
    }

    /// <summary>
    /// Accepts a name equal to searchText, ignoring case, or searchText followed by a suffix that
    /// starts with ~ and holds at most one dot. Examples with searchText report.docx: report.docx
    /// and REPORT.DOCX~1.tmp match, while report.docx.bak and report.docx~a.b.c do not.
    /// </summary>
    internal static bool IsDirectPathMatch(string? name, string searchText)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        if (!name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
            return false;
        string suffix = name.Substring(searchText.Length);
        if (suffix.StartsWith("~") && suffix.LastIndexOf('.') == suffix.IndexOf('.'))
            return true;
        return suffix == string.Empty;
    }

    private bool IsExpired(AutomaticDestinationWithTimestamp destination)
    {
        // Example: on the 10th the cutoff is midnight of the 3rd, and a list stamped before it is
        // expired.
        return destination.Timestamp < DateTime.Today.Subtract(_maxAge);
    }

    private bool IsRecentAndIncluded(FileEntry entry)
    {
        if (entry.LastWriteTime > DateTime.Today.Subtract(_maxAge))
            return !_excludedAppIds.Contains(entry.FileName);
        return false;
    }

    /// <summary>
    /// Snapshot of a destination file. Its name without extension serves both as the dictionary key
    /// and as the id checked against the exclusion list.
    /// </summary>
    internal class FileEntry
    {
        private readonly string _fullPath;
        private readonly string _fileName;
        private readonly DateTime _lastWriteTime;

        public string FullPath => _fullPath;

        public string FileName => _fileName;

        public DateTime LastWriteTime => _lastWriteTime;

        public FileEntry(string fullPath, string fileName, DateTime lastWriteTime)
        {
            _fullPath = fullPath;
            _fileName = fileName;
            _lastWriteTime = lastWriteTime;
        }

        public static FileEntry Create(string fullPath, DateTime lastWriteTime)
        {
            string fileName = Path.GetFileNameWithoutExtension(fullPath);
            return new FileEntry(fullPath, fileName, lastWriteTime);
        }
    }
}
