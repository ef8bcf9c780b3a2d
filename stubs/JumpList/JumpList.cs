// Stand-in for the JumpList library, which no registry here serves: reads the DestList stream of
// an .automaticDestinations-ms compound file (Windows 10 layout) with the served OpenMcdf.
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var reader = new BinaryReader(root.OpenStream("DestList"), Encoding.Unicode);

            // Header: version, entry count, pinned count, float, last entry number, int32,
            // last revision, int32.
            reader.ReadInt32();
            int count = reader.ReadInt32();
            reader.ReadBytes(24);

            var entries = new List<AutoDestList>();
            for (int i = 0; i < count; i++)
            {
                // Checksum, four ids, host name, entry number, int32, float.
                reader.ReadBytes(8 + 4 * 16 + 16 + 4 + 4 + 4);
                long lastModified = reader.ReadInt64();
                // Pin status, int32, access count, 8 bytes.
                reader.ReadBytes(4 + 4 + 4 + 8);
                int pathLength = reader.ReadUInt16();
                string entryPath = Encoding.Unicode.GetString(reader.ReadBytes(pathLength * 2));
                reader.ReadBytes(4);
                entries.Add(new AutoDestList(entryPath, DateTimeOffset.FromFileTime(lastModified)));
            }

            string appId = Path.GetFileName(path).Split('.')[0];
            return new AutomaticDestination(new AppIdInfo(appId), path, entries);
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination(AppIdInfo appId, string sourceFile, List<AutoDestList> destListEntries)
    {
        public AppIdInfo AppId { get; } = appId;
        public string SourceFile { get; } = sourceFile;
        public List<AutoDestList> DestListEntries { get; } = destListEntries;
    }

    /// <summary>The application id: the hex id before ".automaticDestinations-ms" in the file name.</summary>
    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class AutoDestList(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }
}
