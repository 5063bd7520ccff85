/*
 * Looks up strings by numeric id in a dictionary that is built once from an embedded resource. The
 * entry stream goes through StreamUnwrapper and is read as a run of length-prefixed strings. Each
 * id is derived from the byte offset at which its string starts.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class Strings
{
    public static string GetString(int id)
    {
        return StringResources.Instance.GetEntry(id);
    }

    public static string DecodeString(int key)
    {
        char[] chars = "23\u0015\n2".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 121 ^ key);
        }
        return new string(chars);
    }

    delegate string StringDecoderByIndex(int p0);

    sealed class StringResources
    {
        readonly static StringDecoderByIndex decoder;
        public readonly static StringResources Instance;
        Dictionary<int, string> entries;

        static StringResources()
        {
            // The decoder is set before Instance because the constructor calls it.
            decoder = DecodeString;
            Instance = new StringResources();
        }

        StringResources()
        {
            Stream stream = StreamUnwrapper.Unwrap(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)));
            long length = stream.Length;
            BinaryReader binaryReader = new BinaryReader(stream);
            entries = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // Id = (offset + 73) XOR 7391, so the string at offset 0 gets the id 73 ^ 7391 =
                // 7318; a repeated id makes Add throw.
                entries.Add(((int)stream.Position + 73) ^ 7391, binaryReader.ReadString());
            }
        }

        internal string GetEntry(int num)
        {
            // An unknown id throws KeyNotFoundException.
            return entries[num];
        }
    }
}
