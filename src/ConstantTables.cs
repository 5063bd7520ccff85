/*
 * Serves numeric constants by index from a process-wide store. The store is built the first time
 * it is used, from an embedded resource that StreamUnwrapper processes first. Load reads four
 * sections in a fixed order: ints, longs, floats, then doubles. Each section starts with a masked
 * count, and its elements are filled from the last index down to the first. LoadArray reads a
 * separate typed array from a caller-supplied buffer in its own format.
 */
using System;
using System.IO;
using System.Reflection;

internal class ConstantTables
{
    public static int GetInt(int index)
    {
        // Throws NullReferenceException if the int section count was zero or negative, because the
        // array is then never allocated; an out-of-range index throws IndexOutOfRangeException.
        return ConstantStore.Instance.Ints[index];
    }

    public static long GetLong(int index)
    {
        return ConstantStore.Instance.Longs[index];
    }

    public static float GetFloat(int index)
    {
        return ConstantStore.Instance.Floats[index];
    }

    public static double GetDouble(int index)
    {
        return ConstantStore.Instance.Doubles[index];
    }

    public static Array LoadArray(byte[] data)
    {
        // Disposing the wrapper stream here ends the lifetime of the stream built from the
        // caller's buffer.
        using (Stream stream = StreamUnwrapper.Unwrap(new MemoryStream(data)))
        {
            return ConstantStore.ReadArray(stream);
        }
    }

    public static string DecodeLabel()
    {
        char[] chars = "\u0010\u001D. \u000C".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 121);
        }
        return new string(chars);
    }

    delegate string StringDecoder();

    sealed class ConstantStore
    {
        readonly static StringDecoder decoder;
        public readonly static ConstantStore Instance;
        internal int[] Ints;
        internal long[] Longs;
        internal float[] Floats;
        internal double[] Doubles;

        static ConstantStore()
        {
            // The decoder must be assigned before Instance is built, because the constructor calls
            // it; if the order were reversed, the constructor would invoke a null delegate.
            decoder = DecodeLabel;
            Instance = new ConstantStore();
        }

        ConstantStore()
        {
            // The resource name comes from the decoder; if no resource has that name,
            // GetManifestResourceStream returns null.
            Stream stream = StreamUnwrapper.Unwrap(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder()));
            Load(stream);
        }

        void Load(Stream stream)
        {
            BinaryReader binaryReader = new BinaryReader(stream);

            // Counts are stored XORed with a per-section mask; a result of zero or less leaves
            // that section's array null.
            int count = binaryReader.ReadInt32() ^ 2070851138;
            if (count > 0)
            {
                Ints = new int[count];
                // The array is filled back to front: for a count of 3, the writes go to indices 2,
                // 1, then 0, so the first stored value lands at the highest index.
                while (--count >= 0)
                {
                    Ints[count] = binaryReader.ReadInt32() ^ 1077063500;
                }
            }

            count = binaryReader.ReadInt32() ^ 995480688;
            if (count > 0)
            {
                Longs = new long[count];
                while (--count >= 0)
                {
                    // The int mask widens to a long with its high 32 bits clear, so only the low
                    // half of each long is unmasked.
                    Longs[count] = binaryReader.ReadInt64() ^ 922181008;
                }
            }

            count = binaryReader.ReadInt32() ^ 1667313496;
            if (count > 0)
            {
                Floats = new float[count];
                while (--count >= 0)
                {
                    // Floats and doubles are stored without a mask.
                    Floats[count] = binaryReader.ReadSingle();
                }
            }

            count = binaryReader.ReadInt32() ^ 1302913381;
            if (count > 0)
            {
                Doubles = new double[count];
                while (--count >= 0)
                {
                    Doubles[count] = binaryReader.ReadDouble();
                }
            }
        }

        internal static Array ReadArray(Stream stream)
        {
            BinaryReader binaryReader = new BinaryReader(stream);
            // The length is masked; the type name is read for every kind but is used only by the
            // generic path below.
            int length = binaryReader.ReadInt32() ^ 1068158891;
            string typeName = binaryReader.ReadString();
            byte kind = binaryReader.ReadByte();
            if (kind == 1)
            {
                byte[] bytes = new byte[length];
                binaryReader.Read(bytes, 0, length);
                return bytes;
            }
            if (kind == 2)
            {
                // ReadChars counts characters, not bytes, and decodes them with the reader's
                // default UTF-8 encoding.
                return binaryReader.ReadChars(length);
            }
            // Because throwOnError is true, a type name that does not resolve raises an exception
            // instead of returning null.
            Array array = Array.CreateInstance(Type.GetType(typeName, true), length);
            ReadValues(kind, array, length, binaryReader);
            return array;
        }

        static void ReadValues(byte kind, Array array, int length, BinaryReader binaryReader)
        {
            for (int index = 0; index < length; index++)
            {
                object value;
                switch (kind)
                {
                    case 3:
                        value = binaryReader.ReadBoolean();
                        break;
                    case 4:
                        value = binaryReader.ReadDouble();
                        break;
                    case 5:
                        value = binaryReader.ReadInt16();
                        break;
                    case 6:
                        value = binaryReader.ReadInt32();
                        break;
                    case 7:
                        value = binaryReader.ReadInt64();
                        break;
                    case 8:
                        value = binaryReader.ReadSByte();
                        break;
                    case 9:
                        value = binaryReader.ReadSingle();
                        break;
                    case 10:
                        value = binaryReader.ReadUInt16();
                        break;
                    case 11:
                        value = binaryReader.ReadUInt32();
                        break;
                    case 12:
                        value = binaryReader.ReadUInt64();
                        break;
                    case 13:
                        value = binaryReader.ReadDecimal();
                        break;
                    default:
                        // A kind code outside 3 to 13 aborts the read partway through the array.
                        throw new InvalidOperationException();
                }
                // SetValue throws if the boxed value cannot be stored as the array's element type.
                array.SetValue(value, index);
            }
        }
    }
}
