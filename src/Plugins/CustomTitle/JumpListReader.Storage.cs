/*
 * Reads the DestList stream out of a jump list file by copying its bytes into an in-memory COM
 * lock-bytes object and opening that as structured storage. The stream, storage and lock-bytes
 * objects are released in the finally block on every exit from the try, including the early empty
 * returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Plugins.CustomTitle;

public static partial class JumpListReader
{
    private const string DestListStreamName = "DestList";

    /// <summary>
    /// Opens the jump list file's bytes as a compound file and reads its DestList stream; empty when it has none.
    /// </summary>
    private static byte[] ReadDestListStream(byte[] data)
    {
        // A zero handle with true makes the call allocate its own memory and free it when the
        // object is released.
        ILockBytes lockBytes = CreateILockBytesOnHGlobal(0, true);
        IStorage? storage = null;
        IStream? stream = null;
        try
        {
            lockBytes.WriteAt(0, data, (uint)data.Length, out _);
            storage = StgOpenStorageOnILockBytes(lockBytes, 0, STGM_SHARE_EXCLUSIVE, 0, 0);
            try
            {
                stream = storage.OpenStream(DestListStreamName, 0, STGM_SHARE_EXCLUSIVE, 0);
            }
            catch (COMException exception) when (exception.HResult == STG_E_FILENOTFOUND)
            {
                return Array.Empty<byte>();
            }

            stream.Stat(out STATSTG stat, 1);
            // A non-stream entry, or one over MaxFileSize, returns empty before any buffer is
            // allocated for it.
            if (stat.type != STGTY_STREAM || stat.cbSize > MaxFileSize)
                return Array.Empty<byte>();

            var destList = new byte[stat.cbSize];
            stream.Read(destList, destList.Length, 0);
            return destList;
        }
        finally
        {
            if (stream != null)
                Marshal.ReleaseComObject(stream);
            if (storage != null)
                Marshal.ReleaseComObject(storage);
            Marshal.ReleaseComObject(lockBytes);
        }
    }
}
