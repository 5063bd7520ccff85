using System;
using System.IO;

/// <summary>
/// Unwraps the streams that hold the hidden string and constant tables. The unwrapping is not part of this
/// source, so every read of a hidden table fails here.
/// </summary>
internal static class StreamUnwrapper
{
    public static Stream Unwrap(Stream stream)
    {
        throw new NotSupportedException("The hidden string and constant tables can't be read in this build.");
    }
}
