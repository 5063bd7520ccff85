/*
 * Holds one repository index entry as immutable data: folder, file name, last write time, version,
 * label and tag, all set by the constructor and exposed as read-only properties.
 */
using System;

internal class CachedDocument
{
    public CachedDocument(string folderPath, string fileName, DateTime lastWriteUtc, int version, string label, string tag)
    {
        _folderPath = folderPath;
        _fileName = fileName;
        _lastWriteUtc = lastWriteUtc;
        _version = version;
        _label = label;
        _tag = tag;
    }

    private readonly string _folderPath;
    private readonly string _fileName;
    private readonly DateTime _lastWriteUtc;
    private readonly int _version;
    private readonly string _label;
    private readonly string _tag;

    public string FolderPath => _folderPath;
    public string FileName => _fileName;
    /// <summary>
    /// The retriever uses this time to keep the newest of several entries that share a name.
    /// </summary>
    public DateTime LastWriteUtc => _lastWriteUtc;
    public int Version => _version;
    public string Label => _label;
    public string Tag => _tag;
}
