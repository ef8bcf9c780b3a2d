using System;
using System.IO;
using System.Linq;

/// <summary>
/// Parser for the BluebeamRevu.cutl cache file. The file starts with a uint32 and an int64,
/// followed by the record count (uint32). Each record is preceded by an int64 and a boolean and
/// laid out as:
///   directory (string) | fileName (string) | lastWriteUtc (int64 ticks) | revision (int32) |
///   title (string)     | author (string)
/// Strings are length-prefixed with the binary writer's variable-length encoding (BinaryReader.ReadString).
/// </summary>
static class DocumentReader
{
    public static DocumentFile[] ReadDocuments(this BinaryReader reader)
    {
        // The leading uint32 and int64 are read only to advance past them.
        reader.ReadUInt32();
        reader.ReadInt64();
        uint count = reader.ReadUInt32();

        // Records are read strictly in sequence; a count larger than the stored records ends in an
        // exception from the reader.
        return Enumerable.Range(1, (int)count).Select(_ => ReadEntry(reader)).ToArray();
    }

    private static DocumentFile ReadEntry(BinaryReader br)
    {
        // The int64 and boolean before each record are skipped, not kept.
        br.ReadInt64();
        br.ReadBoolean();
        return br.ReadDocument();
    }

    private static DocumentFile ReadDocument(this BinaryReader br)
    {
        // Field order must match the file layout exactly; reading one field out of order shifts
        // every field after it.
        string directory = br.ReadString();
        string fileName = br.ReadString();
        DateTime lastWriteUtc = new(br.ReadInt64());
        int revision = br.ReadInt32();
        string title = br.ReadString();
        string author = br.ReadString().Trim();

        return new DocumentFile(directory, fileName, lastWriteUtc, revision, title, author);
    }
}
