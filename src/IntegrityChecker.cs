/*
 * Checks the loaded image of its own module against a checksum stored inside that image, and ends
 * the process if they differ. It walks the section headers, picks sections by the product of their
 * two name words, and feeds each word into a four-word rolling state. In the marked section, the
 * final 27 words are read after the mixed words and the last of them is kept as the expected
 * value.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

internal class IntegrityChecker
{
    unsafe internal static void VerifyChecksum()
    {
        Module module = typeof(IntegrityChecker).Module;
        byte* imageBase = (byte*)(void*)Marshal.GetHINSTANCE(module);
        // GetHINSTANCE returns -1 for a module that has no native image, and in that case the
        // check is skipped.
        if ((nint)imageBase == -1)
        {
            return;
        }

        string fullyQualifiedName = module.FullyQualifiedName;
        // A name starting with '<' selects the raw-data file offset instead of the virtual address
        // when locating section contents.
        bool isMemoryImage = fullyQualifiedName.Length > 0 && fullyQualifiedName[0] == '<';

        // These are fixed PE offsets: the NT header offset sits at byte 60; the section count is 6
        // bytes and the optional-header size 20 bytes into the NT header; the section table begins
        // after the 24-byte header plus the optional header.
        byte* ntHeader = imageBase + *(uint*)(imageBase + 60);
        ushort sectionCount = *(ushort*)(ntHeader + 6);
        ushort optionalHeaderSize = *(ushort*)(ntHeader + 20);
        uint* section = (uint*)(ntHeader + 24 + optionalHeaderSize);

        uint state0 = 1824211753u;
        uint state1 = 252836834u;
        uint state2 = 2104065272u;
        uint state3 = 677428897u;
        uint expected = 0u;

        for (int sectionIndex = 0; sectionIndex < sectionCount; sectionIndex++)
        {
            uint nameLow = *section++;
            uint nameHigh = *section++;
            uint marker = nameLow * nameHigh;
            if (marker == 2381882584u || marker == 1118119882u)
            {
                uint wordCount = *section >> 2;
                // At this point the pointer is at VirtualSize, so +1 is VirtualAddress and +3 is
                // PointerToRawData.
                uint offset = isMemoryImage ? *(section + 3) : *(section + 1);
                uint* data = (uint*)(imageBase + offset);
                if (marker == 2381882584u)
                {
                    data += 2;
                    // Example: a VirtualSize of 400 gives 100 words; 2 are skipped, 71 are mixed,
                    // and the last 27 are read, leaving the 100th word as the expected value.
                    wordCount -= 2u;
                    wordCount -= 27u;
                }

                for (uint word = 0u; word < wordCount; word++)
                {
                    uint value = *data++;
                    uint next = (state0 ^ value) + (state1 + state2) + state3;
                    state0 = state1;
                    state1 = state2;
                    state2 = state3;
                    state3 = next;
                }

                if (marker == 2381882584u)
                {
                    for (uint word = 0u; word < 27u; word++)
                    {
                        expected = *data++;
                    }
                }
            }
            // Two name words plus these eight make the 40-byte section header.
            section += 8;
        }

        // If no marked section is found, expected stays 0 and is compared with the current state.
        if (expected != state3)
        {
            FailProcess();
        }
    }

    internal static void FailProcess()
    {
        Environment.FailFast(null);
    }
}
