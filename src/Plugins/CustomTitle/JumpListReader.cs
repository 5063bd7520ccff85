/*
 * Reads a file of at most 16 MiB into memory and passes its bytes to ReadDestListStream.
 * ParseDestList then walks the returned buffer as a 32-byte header followed by back-to-back
 * variable-length records, each giving a path and a last-used time. The record layout depends on
 * the version number in the header's first four bytes. Timestamps that DateTime cannot represent
 * become DateTime.MinValue.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Plugins.CustomTitle;

public record JumpListEntry(string Path, DateTime LastUsedUtc);

public static partial class JumpListReader
{
    [ComImport, Guid("0000000b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IStorage
    {
        IStream CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2);
        IStream OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, nint reserved1, uint grfMode, uint reserved2);
    }

    [ComImport, Guid("0000000a-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ILockBytes
    {
        void ReadAt(ulong ulOffset, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, uint cb, out uint pcbRead);
        void WriteAt(ulong ulOffset, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, uint cb, out uint pcbWritten);
    }


    [DllImport("ole32.dll", PreserveSig = false)]
    private static extern ILockBytes CreateILockBytesOnHGlobal(nint hGlobal, [MarshalAs(UnmanagedType.Bool)] bool fDeleteOnRelease);

    [DllImport("ole32.dll", PreserveSig = false)]
    private static extern IStorage StgOpenStorageOnILockBytes(ILockBytes lkbyt, nint pstgPriority, uint grfMode, nint snbExclude, uint reserved);

    private const int MaxFileSize = 16 * 1024 * 1024;
    private const int DestListHeaderSize = 32;
    private const int LastUsedOffset = 100;
    private const uint STGM_SHARE_EXCLUSIVE = 0x00000010;
    private const int STGTY_STREAM = 2;
    private const int STG_E_FILENOTFOUND = unchecked((int)0x80030002);

    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    public static JumpListEntry[] Read(string filePath)
    {
        byte[] data;
        using FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The size is checked before allocating, so the length always fits the int array size and
        // memory use stays bounded.
        if (fs.Length > MaxFileSize)
            throw new InvalidDataException($"File is too large ({fs.Length} bytes).");
        data = new byte[fs.Length];
        fs.ReadExactly(data);
        return ParseDestList(ReadDestListStream(data));
    }

    public static JumpListEntry[] ParseDestList(ReadOnlySpan<byte> destList)
    {
        if (destList.Length < DestListHeaderSize)
            return Array.Empty<JumpListEntry>();

        // Version 1 entries have no trailing bytes after the path; later versions have 4
        bool isV1 = BinaryPrimitives.ReadInt32LittleEndian(destList) == 1;
        // A version 1 record keeps its UTF-16 character count at byte 112 and the string at 114;
        // any other version uses 128 and 130.
        int pathOffset = isV1 ? 112 : 128;
        int trailerLength = isV1 ? 0 : 4;
        var results = new List<JumpListEntry>();
        int offset = DestListHeaderSize;

        // The loop continues only while the two-byte length field of the next record can still be
        // read.
        while (destList.Length - offset >= pathOffset + 2)
        {
            var entry = destList[offset..];

            int pathLen = BinaryPrimitives.ReadUInt16LittleEndian(entry[pathOffset..]) * 2;
            // Example: with a non-1 version and a count of 10, pathLen is 20 bytes and entryLen is
            // 128 + 2 + 20 + 4 = 154.
            int entryLen = pathOffset + 2 + pathLen + trailerLength;
            // A truncated final record ends parsing, and the records already read are still
            // returned.
            if (entryLen > entry.Length)
                break;

            string path = Encoding.Unicode.GetString(entry.Slice(pathOffset + 2, pathLen));

            // Reading 8 bytes at offset 100 stays inside the record, because pathOffset is at
            // least 112.
            long fileTime = BinaryPrimitives.ReadInt64LittleEndian(entry[LastUsedOffset..]);
            DateTime lastUsed = FileTimeToDateTime(fileTime);

            results.Add(new JumpListEntry(path, lastUsed));
            offset += entryLen;
        }

        return results.ToArray();
    }

    private static DateTime FileTimeToDateTime(long fileTime)
    {
        // Both negative values and values past DateTime.MaxValue would make FromFileTimeUtc throw,
        // so they map to MinValue instead.
        if (fileTime < 0 || fileTime > MaxFileTime)
            return DateTime.MinValue;
        return DateTime.FromFileTimeUtc(fileTime);
    }
}
