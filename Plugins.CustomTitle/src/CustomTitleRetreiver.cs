/*
 * Turns a window's process name and title into a document group and a document name, using
 * tab-separated rules read from a local rules file and a common rules file. The rules load lazily
 * on first use. Reading the local path also starts a watcher on that file, and any change clears
 * the loaded rules so the next call re-reads both files. For each request the recent-file cache is
 * checked first, then matching rules are tried in order until one yields a non-empty group name,
 * with an optional jump-list file lookup. One lock guards the rules, the watcher and the cache
 * across lookups, file changes and disposal.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;

namespace Plugins.CustomTitle;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None, CallOrder = 11)]
public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable {

    /// <summary>
    /// Serializes GetDocument, the watcher's rule reset and Dispose, so _rules and _fileWatcher are
    /// never swapped in the middle of a lookup.
    /// </summary>
    private readonly object _lock = new();

    private readonly string _commonRulesDir;

    private readonly string _localRulesDir;

    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;

    private readonly RecentFileCache _recentFileCache;

    private CustomTitleFileWatcher _fileWatcher;

    private string _localRulesFilePath;

    private string _commonRulesFilePath;

    /// <summary>
    /// Null until first loaded, and null again after the local rules file changes; DistinctRules
    /// refills it.
    /// </summary>
    private TitleRule[] _rules;

    /// <summary>
    /// One parsed rules line. Its columns are the process name and the group pattern, then an
    /// optional name pattern, group replacement and name replacement, in that order.
    /// </summary>
    class TitleRule {
        public string ProcessName { get; set; }

        public string GroupPattern { get; set; }

        public string? NamePattern { get; set; }

        public string? GroupReplacement { get; set; }

        public string? NameReplacement { get; set; }
    }

    private string LocalRulesFilePath {
        get {
            // The field is assigned before Init runs because Init reads this property again; the
            // non-null field stops that second read from re-entering Init, so the watcher starts
            // only on first access.
            if (_localRulesFilePath == null) {
                _localRulesFilePath = GetLocalRulesFilePath();
                Init();
            }
            return _localRulesFilePath;
        }
    }

    private string CommonRulesFilePath {
        get {
            return _commonRulesFilePath ??= GetCommonRulesFilePath();
        }
    }

    private TitleRule[] DistinctRules {
        get {
            // Local rules come first, so they are tried before common ones. TitleRule has no
            // equality members, so Union compares by reference and keeps every rule from both
            // files.
            return _rules ??= Extract(LocalRulesFilePath).Union(Extract(CommonRulesFilePath)).ToArray();
        }
    }

    public string GetCommonRulesFilePath() {
        return Path.Combine(_commonRulesDir, StringTable.fv(13487));
    }

    public string GetLocalRulesFilePath() {
        return Path.Combine(_localRulesDir, StringTable.fv(13666));
    }

    public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever) {
        _commonRulesDir = commonRulesDir;
        _localRulesDir = localRulesDir;
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _recentFileCache = new RecentFileCache();
    }

    public DocumentInfo GetDocument(ApplicationInfo application) {

        lock (_lock) {
            if (DistinctRules != null) {
                // A cached result for this application skips rule matching entirely.
                DocumentInfo document = _recentFileCache.GetOrClearFromCache(application);
                if (document != null) {
                    return document;
                }

                // Rules are tried in file order; a rule that yields no group name, or whose
                // substitution finds no match, falls through to the next.
                foreach (var rule in DistinctRules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase))) {
                    string documentGroupName = "";

                    if (rule.GroupReplacement != null) {
                        if (!TryGetNameBySubstitution(application.WindowTitle, rule.GroupPattern, rule.GroupReplacement, out string substitutedName)) {
                            continue;
                        }
                        documentGroupName = substitutedName;
                    }
                    else {
                        // Without a replacement, the group name is the first non-empty, trimmed
                        // capture group. For pattern (a)?(b) on title b, group 1 is empty and
                        // group 2 gives b. A pattern with no capture groups leaves the name empty,
                        // so the rule is skipped.
                        Match tm = Regex.Match(application.WindowTitle, rule.GroupPattern);
                        if (tm.Success && tm.Groups.Count >= 2) {
                            for (int i = 1; i < tm.Groups.Count; i++) {
                                documentGroupName = tm.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(documentGroupName)) {
                                    break;
                                }
                            }
                        }
                    }

                    string documentName;

                    if (rule.NamePattern != null) {
                        if (rule.NameReplacement != null) {
                            if (!TryGetNameBySubstitution(application.WindowTitle, rule.NamePattern, rule.NameReplacement, out string substitutedName)) {
                                continue;
                            }
                            documentName = substitutedName;
                        }
                        else {
                            documentName = "";
                            Match tm = Regex.Match(application.WindowTitle, rule.NamePattern);
                            if (tm.Success && tm.Groups.Count >= 2) {
                                for (int i = 1; i < tm.Groups.Count; i++) {
                                    documentName = tm.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentName)) {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else {
                        // With no name pattern, the document name repeats the group name.
                        documentName = documentGroupName;
                    }

                    if (!string.IsNullOrEmpty(documentGroupName)) {
                        // A jump-list path, when found, replaces the title-derived document name.
                        if (_jumpListRecentFileRetriever.IsEnabled) {
                            string jumpListFilePath;
                            (jumpListFilePath, bool canCache) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId.Value);

                            document =
                                new DocumentInfo {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = jumpListFilePath ?? documentName,
                                    DocumentType = StringTable.fv(13752)
                                };

                            if (canCache) {
                                // A result without a jump-list path is cached only when
                                // CheckJumpListFileRetryExceeded returns true; otherwise later
                                // calls repeat the lookup.
                                if (jumpListFilePath != null || _recentFileCache.CheckJumpListFileRetryExceeded(true)) {
                                    _recentFileCache.Cache(application, document);
                                }
                            }
                        }
                        else {
                            document = new DocumentInfo {
                                DocumentGroupName = documentGroupName,
                                DocumentName = documentName,
                                DocumentType = StringTable.fv(13752)
                            };
                            _recentFileCache.Cache(application, document);
                        }
                        return document;
                    }
                }
            }
        }

        // Reached when no rule matches the process, or when every matching rule gives an empty
        // group name.
        return null;
    }

    /// <summary>
    /// Counts evaluator calls because Regex.Replace returns the input unchanged when nothing
    /// matches, which would look like a real result. m.Result expands $-references: title
    /// Report.docx - Editor, pattern ^(.*) - Editor$ and substitution $1 give Report.docx with one
    /// match.
    /// </summary>
    private bool TryGetNameBySubstitution(string documentTitle, string rule, string substitution, out string substitutedName) {
        int substitutionNumber = 0;
        substitutedName = Regex.Replace(documentTitle, rule, m => {
            substitutionNumber++;
            return m.Result(substitution);
        });
        return substitutionNumber > 0;
    }

    public void Dispose() {
        lock (_lock) {
            CloseWatcher();
        }
    }

    /// <summary>
    /// Errors creating or starting the watcher are logged rather than thrown, so rules still load
    /// without change tracking.
    /// </summary>
    private void Init() {
        try {
            CloseWatcher();
            _fileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
            _fileWatcher.Changed += HandleWatcherChanged;
            _fileWatcher.Start();
        }
        catch (Exception ex) {
            ApplicationLog.WriteError(ex);
        }
    }

    private void CloseWatcher() {
        if (_fileWatcher != null) {
            _fileWatcher.Changed -= HandleWatcherChanged;
            _fileWatcher.Stop();
            _fileWatcher = null;
        }
    }

    /// <summary>
    /// Only the local file is watched, so edits to the common file are picked up only when a local
    /// change triggers a reload.
    /// </summary>
    private void HandleWatcherChanged(object sender, EventArgs e) {
        lock (_lock) {
            _rules = null;
        }
    }

    private static TitleRule[] Extract(string filePath) {

        try {
            string content = "";
            // A missing file leaves content empty, which parses to no rules.
            IOHelper.PerformIOActionWithRetry(() => {
                if (File.Exists(filePath)) {
                    content = File.ReadAllText(filePath, Encoding.UTF8);
                }
            });

            // Lines starting with the marker string are skipped. A line needs a tab after its
            // first character, which guarantees that data[1] exists.
            return content.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !s.StartsWith(StringTable.fv(13471)) && s.IndexOfAny(['\t']) > 0)
                .Select(s => {
                    string[] data = s.Split('\t', StringSplitOptions.None);
                    return new TitleRule {
                        ProcessName = data[0].Trim(),
                        GroupPattern = data[1].Trim(),
                        NamePattern = GetRulePart(data, 2),
                        GroupReplacement = GetRulePart(data, 3),
                        NameReplacement = GetRulePart(data, 4)
                    };
                })
                .ToArray();
        }
        catch (Exception ex) {
            // Any read or parse failure drops all rules from that file instead of failing the
            // lookup.
            ApplicationLog.WriteError(ex);
            return [];
        }
    }

    /// <summary>
    /// Missing columns and empty or whitespace-only columns both become null, which GetDocument
    /// treats as absent. For the line proc\tpat\t\t$1, column 2 is null, column 3 is $1 and column
    /// 4, past the end, is null.
    /// </summary>
    internal static string GetRulePart(string[] data, int num) {
        if (data.Length <= num) {
            return null;
        }
        string s = data[num]?.Trim();
        if (s == null || string.IsNullOrEmpty(s)) {
            return null;
        }
        return s;
    }
}
