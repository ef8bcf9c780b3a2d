using System;

/// <summary>
/// One record from the .cutl cache: a file that Bluebeam has opened, with the directory it was
/// loaded from, the file name, the last write timestamp and further values stored with it.
/// </summary>
class DocumentFile
{
    /// <summary>
    /// Values are stored as read from the cache; no field is checked or normalised here.
    /// </summary>
    public DocumentFile(string directory, string fileName, DateTime lastWriteUtc, int revision, string title, string author)
    {
        Directory = directory;
        FileName = fileName;
        LastWriteUtc = lastWriteUtc;
        Revision = revision;
        Title = title;
        Author = author;
    }

    public string Directory { get; }
    public string FileName { get; }
    /// <summary>
    /// Built from raw ticks with an unspecified DateTime kind; it is used only to order records.
    /// </summary>
    public DateTime LastWriteUtc { get; }
    public int Revision { get; }
    public string Title { get; }
    public string Author { get; }
}
