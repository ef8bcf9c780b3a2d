/*
 * Identifies Revu processes, takes the document name from the window title and resolves it to a
 * record from the .cutl cache of the running product's major version. UpdateCache must run before
 * each lookup. It rereads a version's file only when that version has no entry yet or the file's
 * write time has changed, and it keeps the newest record per file name without extension.
 * GetDocumentInfo then matches the title's stem exactly, or by prefix when the title ends in an
 * ellipsis, and BuildResult turns the record into a full path. Any failure is logged and yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.BluebeamRevu;

/// <summary>
/// Document retriever for Bluebeam Revu. The document name taken from the window title is
/// looked up in the .cutl cache file that Revu keeps in the user's application data folder;
/// for each file name the most recently written record is used.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Always)]
public class BluebeamRevuRetriever
    : DocumentRetreiverBase
{
    /// <summary>
    /// Write time of each version's .cutl file when it was last parsed, compared in UpdateCache to
    /// skip rereading an unchanged file.
    /// </summary>
    private readonly Dictionary<int, DateTime> _cacheLastRead = new();
    /// <summary>
    /// Per major version, maps a file name without extension to its newest record. An empty
    /// dictionary stands for a missing or unreadable file.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentFile>> _records = new();

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        string? processName = application.ProcessName;
        if (processName == null)
        {
            return false;
        }

        return processName.IsAnyOfIgnoringCase("Revu", "Revu_x64");
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        // The major version selects the cache folder, so without it no lookup is possible.
        if (application.ProductMajorPart is null)
        {
            return null;
        }

        try
        {
            string? documentName = ExtractDocumentName(application.WindowTitle);
            if (documentName == null)
            {
                return null;
            }

            int majorVersion = application.ProductMajorPart.Value;
            UpdateCache(majorVersion);

            IReadOnlyDictionary<string, DocumentFile>? records = _records.GetValueOrDefault(majorVersion);
            // A trailing ellipsis is dropped so a shortened title can still match the full stem:
            // "Plan…" looks up "Plan", else the newest stem that starts with "Plan".
            string stem = documentName.TrimEnd('…');
            DocumentFile? record = records?.GetValueOrDefault(stem);
            if (record == null && stem != documentName)
            {
                // With stems "Plan A" (older) and "Plan B" (newer), "Plan…" resolves to "Plan B".
                // With no prefix match, MaxBy yields null.
                record = records?.Where(r => r.Key.StartsWith(stem, StringComparison.Ordinal)).Select(r => r.Value).MaxBy(d => d.LastWriteUtc);
            }

            if (record == null)
            {
                ApplicationLog.WriteInfo($"No document name found in window title for '{documentName}'");
                return null;
            }

            return BuildResult(record);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }

    private string? ExtractDocumentName(string windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }

        // The lazy group stops at the first " - Revu", so "Site Plan - Revu" gives "Site Plan". A
        // title of just "Revu" yields "Revu" itself.
        return RxExtract(@"^(?<doc>.*?)\s+-\s+Revu", windowTitle) ?? RxExtract(@"^(?<doc>Revu)$", windowTitle);
    }

    private void UpdateCache(int majorVersion)
    {
        var file = new FileInfo(PathToCutl(majorVersion));
        if (!file.Exists)
        {
            // The error is logged only the first time the file is missing; later calls find the
            // empty entry and return quietly.
            if (!_records.ContainsKey(majorVersion))
            {
                ApplicationLog.WriteError($"Revu cache file '{file.FullName}' not found. Document names will be empty until Revu writes one.");
                _records.Add(majorVersion, ReadOnlyDictionary<string, DocumentFile>.Empty);
            }

            return;
        }

        // A version with no cached entry has no stored time, so it always falls through to a read.
        if (_records.GetValueOrDefault(majorVersion) != null && file.LastWriteTimeUtc == _cacheLastRead.GetValueOrDefault(majorVersion))
        {
            return;
        }

        var docs = ReadDocuments(file);
        // Records are grouped with the default, case-sensitive comparer. "Plan.pdf" and "Plan.dwg"
        // share the stem "Plan", and only the more recently written one is kept.
        _records[majorVersion] = docs
            .Select(d => new { Stem = Path.GetFileNameWithoutExtension(d.FileName), Doc = d })
            .GroupBy(x => x.Stem)
            .Select(g => g.OrderByDescending(x => x.Doc.LastWriteUtc).First())
            .ToDictionary(x => x.Stem, x => x.Doc);
        // This is also stored after a failed read, so a broken file is not parsed again until its
        // write time changes.
        _cacheLastRead[majorVersion] = file.LastWriteTimeUtc;
    }

    private DocumentFile[] ReadDocuments(FileInfo file)
    {
        try
        {
            using var fs = file.OpenRead();
            using var br = new BinaryReader(fs, Encoding.UTF8);
            return br.ReadDocuments();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError($"Failed to read Revu cache file '{file.FullName}'. Document names will be empty until Revu writes one.", ex);
            return Array.Empty<DocumentFile>();
        }
    }

    private DocumentInfo? BuildResult(DocumentFile document)
    {
        return new DocumentInfo
        {
            DocumentGroupName = document.FileName,
            DocumentName = Path.Combine(document.Directory, document.FileName),
            DocumentType = "Document"
        };
    }

    private static string? RxExtract(string pattern, string name)
    {
        Match m;

        try
        {
            m = Regex.Match(name, pattern);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }

        if (!m.Success || m.Groups.Count < 2)
        {
            return null;
        }

        // Group 0 is the whole match, so this returns the trimmed "doc" group.
        return m.Groups.Cast<Group>().Skip(1).Select(g => g.ToString().Trim()).FirstOrDefault();
    }

    /// <summary>
    /// For major version 20 this is the ApplicationData folder plus "Bluebeam
    /// Software\Revu\20\BluebeamRevu.cutl".
    /// </summary>
    private string PathToCutl(int majorVersion) =>
        Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         $@"Bluebeam Software\Revu\{majorVersion}"),
            @"BluebeamRevu.cutl");
}
