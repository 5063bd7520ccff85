/*
 * Reads a binary document cache: a header whose first two values are skipped, then a count, then
 * that many records, each preceded by a skipped Int64 and Boolean. Fields must be read in exactly
 * this order and width; a count of zero yields an empty array.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{    
    public static CachedDocument[] ReadAllDocuments(BinaryReader reader)
    {
        reader.ReadUInt32();
        reader.ReadInt64();
        var numObjects = reader.ReadUInt32();

        return Enumerable.Range(1, (int)numObjects).Select(_ =>
        {
            reader.ReadInt64();
            reader.ReadBoolean();
            return ReadDocument(reader);
        }).ToArray();
    }
    
    private static CachedDocument ReadDocument(
        BinaryReader reader
    )
    {
        var folderPath = reader.ReadString();
        var fileName = reader.ReadString();
        var lastWriteUtc = new DateTime(reader.ReadInt64());
        var version = reader.ReadInt32();
        var label = reader.ReadString();
        var tag = reader.ReadString().Trim();
        return new CachedDocument(folderPath, fileName, lastWriteUtc, version, label, tag);
    }
}
