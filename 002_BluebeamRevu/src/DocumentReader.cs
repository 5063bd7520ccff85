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
        var s1 = reader.ReadString();
        var s2 = reader.ReadString();
        var date = new DateTime(reader.ReadInt64());
        var i = reader.ReadInt32();
        var s3 = reader.ReadString();
        var s4 = reader.ReadString().Trim();
        return new CachedDocument(s1, s2, date, i, s3, s4);
    }
}
