/*
 * Recovers the lyric text of a local QRC file. DecryptFile removes the outer layer (an XOR pass
 * over files that begin with XorMagic, or the first line of files that begin with PlainHeader),
 * runs each whole 8-byte block through three DES passes in place, then inflates the result as zlib
 * and decodes it as UTF-8. Inspect hands that text to QrcParser for tags and timing. Permute,
 * KeySchedule and Crypt form a bit-at-a-time DES core over the tables below, and the Keys field
 * runs KeySchedule once at type initialisation, so decryption itself only reads static data.
 */
using System.IO.Compression;
using System.Text;

/// <summary>
/// Decrypts QRC lyric files, in both local forms: the current one under an XOR layer, and the older one
/// that starts with a plain "[offset:" line. Below either lies triple DES (a DES variant) over a zlib
/// stream of UTF-8 text.
/// </summary>
internal static class QrcDecoder
{
    /// <summary>
    /// The opening bytes of an XOR-layer file; its length is also how many bytes are cut off after
    /// the XOR pass.
    /// </summary>
    private static readonly byte[] XorMagic = { 0x98, 0x25, 0xB0, 0xAC, 0xE3, 0x02, 0x83, 0x68, 0xE8, 0xFC, 0x6C };
    private static readonly byte[] PlainHeader = Encoding.ASCII.GetBytes("[offset:");

    /// <summary>
    /// 128 entries, so the &amp; 0x7F in DecryptFile keeps every index inside the table.
    /// </summary>
    private static readonly byte[] XorTable =
    {
        0xC3, 0x4A, 0xD6, 0xCA, 0x90, 0x67, 0xF7, 0x52, 0xD8, 0xA1, 0x66, 0x62, 0x9F, 0x5B, 0x09, 0x00,
        0xC3, 0x5E, 0x95, 0x23, 0x9F, 0x13, 0x11, 0x7E, 0xD8, 0x92, 0x3F, 0xBC, 0x90, 0xBB, 0x74, 0x0E,
        0xC3, 0x47, 0x74, 0x3D, 0x90, 0xAA, 0x3F, 0x51, 0xD8, 0xF4, 0x11, 0x84, 0x9F, 0xDE, 0x95, 0x1D,
        0xC3, 0xC6, 0x09, 0xD5, 0x9F, 0xFA, 0x66, 0xF9, 0xD8, 0xF0, 0xF7, 0xA0, 0x90, 0xA1, 0xD6, 0xF3,
        0xC3, 0xF3, 0xD6, 0xA1, 0x90, 0xA0, 0xF7, 0xF0, 0xD8, 0xF9, 0x66, 0xFA, 0x9F, 0xD5, 0x09, 0xC6,
        0xC3, 0x1D, 0x95, 0xDE, 0x9F, 0x84, 0x11, 0xF4, 0xD8, 0x51, 0x3F, 0xAA, 0x90, 0x3D, 0x74, 0x47,
        0xC3, 0x0E, 0x74, 0xBB, 0x90, 0xBC, 0x3F, 0x92, 0xD8, 0x7E, 0x11, 0x13, 0x9F, 0x23, 0x95, 0x5E,
        0xC3, 0x00, 0x09, 0x5B, 0x9F, 0x62, 0x66, 0xA1, 0xD8, 0x52, 0xF7, 0x67, 0x90, 0xCA, 0xD6, 0x4A
    };

    /// <summary>
    /// The standard DES initial permutation, 64 entries read with width 64 in Crypt;
    /// FinalPermutation below is its inverse.
    /// </summary>
    private static readonly int[] InitialPermutation =
    {
        58, 50, 42, 34, 26, 18, 10, 2, 60, 52, 44, 36, 28, 20, 12, 4, 62, 54, 46, 38, 30, 22, 14, 6, 64, 56, 48, 40, 32, 24, 16, 8,
        57, 49, 41, 33, 25, 17, 9, 1, 59, 51, 43, 35, 27, 19, 11, 3, 61, 53, 45, 37, 29, 21, 13, 5, 63, 55, 47, 39, 31, 23, 15, 7
    };

    private static readonly int[] FinalPermutation =
    {
        40, 8, 48, 16, 56, 24, 64, 32, 39, 7, 47, 15, 55, 23, 63, 31, 38, 6, 46, 14, 54, 22, 62, 30, 37, 5, 45, 13, 53, 21, 61, 29,
        36, 4, 44, 12, 52, 20, 60, 28, 35, 3, 43, 11, 51, 19, 59, 27, 34, 2, 42, 10, 50, 18, 58, 26, 33, 1, 41, 9, 49, 17, 57, 25
    };

    /// <summary>
    /// Widens the 32-bit right half to 48 bits by repeating the edge bits of each 4-bit group; the
    /// result sits in the low 48 bits of the ulong, which is why Crypt reads S-box inputs from
    /// shift 42 downward.
    /// </summary>
    private static readonly int[] Expansion =
    {
        32, 1, 2, 3, 4, 5, 4, 5, 6, 7, 8, 9, 8, 9, 10, 11, 12, 13, 12, 13, 14, 15, 16, 17,
        16, 17, 18, 19, 20, 21, 20, 21, 22, 23, 24, 25, 24, 25, 26, 27, 28, 29, 28, 29, 30, 31, 32, 1
    };

    /// <summary>
    /// Shuffles the 32 bits that the eight S-boxes produce before they are XORed into the left
    /// half.
    /// </summary>
    private static readonly int[] Permutation =
    {
        16, 7, 20, 21, 29, 12, 28, 17, 1, 15, 23, 26, 5, 18, 31, 10, 2, 8, 24, 14, 32, 27, 3, 9, 19, 13, 30, 6, 22, 11, 4, 25
    };

    /// <summary>
    /// 56 entries drawn from the 64 key bits, skipping every eighth position (8, 16, …, 64);
    /// KeySchedule takes the upper 28 bits of the result as C and the lower 28 as D.
    /// </summary>
    private static readonly int[] PermutedChoice1 =
    {
        57, 49, 41, 33, 25, 17, 9, 1, 58, 50, 42, 34, 26, 18, 10, 2, 59, 51, 43, 35, 27, 19, 11, 3, 60, 52, 44, 36,
        63, 55, 47, 39, 31, 23, 15, 7, 62, 54, 46, 38, 30, 22, 14, 6, 61, 53, 45, 37, 29, 21, 13, 5, 28, 20, 12, 4
    };

    // The variant's PC-2: its D half takes the bit one place right of the standard one; 57 is past D
    // and gives 0.
    private static readonly int[] PermutedChoice2 =
    {
        14, 17, 11, 24, 1, 5, 3, 28, 15, 6, 21, 10, 23, 19, 12, 4, 26, 8, 16, 7, 27, 20, 13, 2,
        42, 53, 32, 38, 48, 56, 31, 41, 52, 46, 34, 49, 45, 50, 40, 57, 35, 54, 47, 43, 51, 37, 30, 33
    };

    /// <summary>
    /// Left rotations per round; they add up to 28, so C and D are back at their starting value
    /// after the 16th round.
    /// </summary>
    private static readonly int[] Rotations = { 1, 1, 2, 2, 2, 2, 2, 2, 1, 2, 2, 2, 2, 2, 2, 1 };

    // Row by row; S2 row 1 column 7 is 15 and S4 row 3 column 5 is 10 in the variant.
    private static readonly byte[][] SBoxes =
    {
        new byte[]
        {
            14, 4, 13, 1, 2, 15, 11, 8, 3, 10, 6, 12, 5, 9, 0, 7, 0, 15, 7, 4, 14, 2, 13, 1, 10, 6, 12, 11, 9, 5, 3, 8,
            4, 1, 14, 8, 13, 6, 2, 11, 15, 12, 9, 7, 3, 10, 5, 0, 15, 12, 8, 2, 4, 9, 1, 7, 5, 11, 3, 14, 10, 0, 6, 13
        },
        new byte[]
        {
            15, 1, 8, 14, 6, 11, 3, 4, 9, 7, 2, 13, 12, 0, 5, 10, 3, 13, 4, 7, 15, 2, 8, 15, 12, 0, 1, 10, 6, 9, 11, 5,
            0, 14, 7, 11, 10, 4, 13, 1, 5, 8, 12, 6, 9, 3, 2, 15, 13, 8, 10, 1, 3, 15, 4, 2, 11, 6, 7, 12, 0, 5, 14, 9
        },
        new byte[]
        {
            10, 0, 9, 14, 6, 3, 15, 5, 1, 13, 12, 7, 11, 4, 2, 8, 13, 7, 0, 9, 3, 4, 6, 10, 2, 8, 5, 14, 12, 11, 15, 1,
            13, 6, 4, 9, 8, 15, 3, 0, 11, 1, 2, 12, 5, 10, 14, 7, 1, 10, 13, 0, 6, 9, 8, 7, 4, 15, 14, 3, 11, 5, 2, 12
        },
        new byte[]
        {
            7, 13, 14, 3, 0, 6, 9, 10, 1, 2, 8, 5, 11, 12, 4, 15, 13, 8, 11, 5, 6, 15, 0, 3, 4, 7, 2, 12, 1, 10, 14, 9,
            10, 6, 9, 0, 12, 11, 7, 13, 15, 1, 3, 14, 5, 2, 8, 4, 3, 15, 0, 6, 10, 10, 13, 8, 9, 4, 5, 11, 12, 7, 2, 14
        },
        new byte[]
        {
            2, 12, 4, 1, 7, 10, 11, 6, 8, 5, 3, 15, 13, 0, 14, 9, 14, 11, 2, 12, 4, 7, 13, 1, 5, 0, 15, 10, 3, 9, 8, 6,
            4, 2, 1, 11, 10, 13, 7, 8, 15, 9, 12, 5, 6, 3, 0, 14, 11, 8, 12, 7, 1, 14, 2, 13, 6, 15, 0, 9, 10, 4, 5, 3
        },
        new byte[]
        {
            12, 1, 10, 15, 9, 2, 6, 8, 0, 13, 3, 4, 14, 7, 5, 11, 10, 15, 4, 2, 7, 12, 9, 5, 6, 1, 13, 14, 0, 11, 3, 8,
            9, 14, 15, 5, 2, 8, 12, 3, 7, 0, 4, 10, 1, 13, 11, 6, 4, 3, 2, 12, 9, 5, 15, 10, 11, 14, 1, 7, 6, 0, 8, 13
        },
        new byte[]
        {
            4, 11, 2, 14, 15, 0, 8, 13, 3, 12, 9, 7, 5, 10, 6, 1, 13, 0, 11, 7, 4, 9, 1, 10, 14, 3, 5, 12, 2, 15, 8, 6,
            1, 4, 11, 13, 12, 3, 7, 14, 10, 15, 6, 8, 0, 5, 9, 2, 6, 11, 13, 8, 1, 4, 10, 7, 9, 5, 0, 15, 14, 2, 3, 12
        },
        new byte[]
        {
            13, 2, 8, 4, 6, 15, 11, 1, 10, 9, 3, 14, 5, 0, 12, 7, 1, 15, 13, 8, 10, 3, 7, 4, 12, 5, 6, 11, 0, 14, 9, 2,
            7, 11, 4, 1, 9, 12, 14, 2, 0, 6, 10, 13, 15, 3, 5, 8, 2, 1, 14, 7, 4, 10, 8, 13, 15, 12, 9, 0, 3, 5, 6, 11
        }
    };

    // Built after the tables above, which static initialisation runs in order.
    private static readonly ulong[][] Keys =
    {
        KeySchedule(Encoding.ASCII.GetBytes("!@#)(*$%")),
        KeySchedule(Encoding.ASCII.GetBytes("123ZXC!@")),
        KeySchedule(Encoding.ASCII.GetBytes("!@#)(NHL"))
    };

    /// <summary>The file's lyric text; throws InvalidDataException when it is not a local QRC file.</summary>
    public static string DecryptFile(string path)
    {
        // The whole file is read into one array, which the XOR pass and the block loop then
        // overwrite in place.
        byte[] data = File.ReadAllBytes(path);
        byte[] encrypted;
        if (data.AsSpan().StartsWith(XorMagic))
        {
            for (int index = 0; index < data.Length; index++)
            {
                // Up to index 0x7FFF the table repeats every 128 bytes; past it the index is first
                // reduced modulo 0x7FFF. For example, index 200 uses entry 200 & 0x7F = 72, while
                // index 0x8000 (32768) uses 32768 % 32767 = 1, then 1 & 0x7F = 1, rather than 0.
                data[index] ^= XorTable[index > 0x7FFF ? (index % 0x7FFF) & 0x7F : index & 0x7F];
            }

            // The XOR turns the magic into "[offset:0]\n", which is dropped.
            encrypted = data[XorMagic.Length..];
        }
        else if (data.AsSpan().StartsWith(PlainHeader))
        {
            // Everything through the first newline is dropped. With no newline, IndexOf gives -1,
            // so the slice starts at 0 and the whole file goes on to decryption.
            encrypted = data[(Array.IndexOf(data, (byte)'\n') + 1)..];
        }
        else
        {
            // Reached when neither form's opening bytes match, which includes an empty file.
            throw new InvalidDataException($"not a local QRC file: {path}");
        }

        // Only whole 8-byte blocks are decrypted; a tail of 1 to 7 bytes stays as it was. For 20
        // bytes, the loop handles offsets 0 and 8 and leaves bytes 16 to 19 untouched.
        for (int offset = 0; offset + 8 <= encrypted.Length; offset += 8)
        {
            ulong block = ReadBlock(encrypted, offset);
            // Decrypt with Keys[2], encrypt with Keys[1], decrypt with Keys[0]: this undoes an
            // encryption that ran encrypt with Keys[0], decrypt with Keys[1] and encrypt with
            // Keys[2]. Each block is handled on its own, with no chaining between blocks.
            block = Crypt(Crypt(Crypt(block, Keys[2], decrypt: true), Keys[1], decrypt: false), Keys[0], decrypt: true);
            WriteBlock(encrypted, offset, block);
        }

        // The zlib stream is followed by zero padding to a whole block, which the inflater leaves unread.
        using var inflater = new ZLibStream(new MemoryStream(encrypted), CompressionMode.Decompress);
        using var reader = new StreamReader(inflater, new UTF8Encoding(false));
        return reader.ReadToEnd().TrimStart('\uFEFF');
    }

    /// <summary>The [ti:] and [ar:] tags, the end of the last timed line and the number of timed lines.</summary>
    public static (string Title, string Artist, long DurationMs, int LineCount) Inspect(string text)
    {
        // The text is parsed once here. DurationMs is the EndMs of the list's last entry, and an
        // empty list gives 0 for both the duration and the count.
        var lines = QrcParser.Parse(text);
        return (
            QrcParser.ReadTag(text, "ti"),
            QrcParser.ReadTag(text, "ar"),
            lines.Count == 0 ? 0 : lines[^1].EndMs,
            lines.Count);
    }

    // A block is two little-endian 32-bit words, the first one the high half.
    private static ulong ReadBlock(byte[] bytes, int offset) =>
        ((ulong)BitConverter.ToUInt32(bytes, offset) << 32) | BitConverter.ToUInt32(bytes, offset + 4);

    /// <summary>
    /// Mirrors ReadBlock: the high 32 bits go to the first four bytes. Each span is exactly four
    /// bytes, so TryWriteBytes always has room and its result is not checked.
    /// </summary>
    private static void WriteBlock(byte[] bytes, int offset, ulong block)
    {
        BitConverter.TryWriteBytes(bytes.AsSpan(offset, 4), (uint)(block >> 32));
        BitConverter.TryWriteBytes(bytes.AsSpan(offset + 4, 4), (uint)block);
    }

    /// <summary>Picks bit table[i] (1-based, 1 = most significant of width bits) as output bit i.</summary>
    private static ulong Permute(ulong value, int width, int[] table)
    {
        ulong result = 0;
        foreach (int position in table)
        {
            // Bits are appended from the most significant end, so the output has as many bits as
            // the table has entries. Example: value 0b1010 with width 4 and table {1, 3} takes bit
            // 1 ((value >> 3) & 1 = 1) and bit 3 ((value >> 1) & 1 = 1), giving 0b11.
            result = (result << 1) | (position > width ? 0 : (value >> (width - position)) & 1);
        }

        return result;
    }

    private static ulong[] KeySchedule(byte[] key)
    {
        // Only the first 8 bytes of the key are read, as one block; PC-1 then reduces them to 56
        // bits.
        ulong permuted = Permute(ReadBlock(key, 0), 64, PermutedChoice1);
        // C is bits 55..28 and D is bits 27..0 of the 56-bit result; the masks keep each half at
        // 28 bits.
        uint c = (uint)(permuted >> 28) & 0xFFFFFFF;
        uint d = (uint)permuted & 0xFFFFFFF;
        var subkeys = new ulong[16];
        for (int round = 0; round < 16; round++)
        {
            // Rotates within 28 bits: bits pushed past bit 27 come back at the bottom, and the
            // mask clears what left the field. For c = 0x8000000 and a rotation of 1, c << 1 is
            // masked to 0 and c >> 27 gives 1, so c becomes 1.
            c = ((c << Rotations[round]) | (c >> (28 - Rotations[round]))) & 0xFFFFFFF;
            d = ((d << Rotations[round]) | (d >> (28 - Rotations[round]))) & 0xFFFFFFF;
            // Rotations accumulate across rounds, so each subkey comes from the halves after all
            // the rotations so far; PC-2 then reduces the 56 bits to 48.
            subkeys[round] = Permute(((ulong)c << 28) | d, 56, PermutedChoice2);
        }

        return subkeys;
    }

    private static ulong Crypt(ulong block, ulong[] subkeys, bool decrypt)
    {
        ulong permuted = Permute(block, 64, InitialPermutation);
        uint left = (uint)(permuted >> 32);
        uint right = (uint)permuted;
        for (int round = 0; round < 16; round++)
        {
            // Decryption walks the subkeys backwards, so round 0 uses subkeys[15]; this is the
            // only difference between the two directions.
            ulong mixed = Permute(right, 32, Expansion) ^ subkeys[decrypt ? 15 - round : round];
            uint substituted = 0;
            for (int box = 0; box < 8; box++)
            {
                // Box 0 takes bits 47..42 of the 48-bit value, and box 7 takes bits 5..0.
                int six = (int)(mixed >> (42 - box * 6)) & 0x3F;
                // The outer two bits pick the row and the inner four pick the column. For six =
                // 0b100001 (33), row = ((33 >> 4) & 2) | 1 = 3 and column = (33 >> 1) & 0xF = 0,
                // so entry 48 of the box is used.
                int row = ((six >> 4) & 2) | (six & 1);
                int column = (six >> 1) & 0xF;
                // Each box adds four bits, and box 0 ends up in the top nibble of the 32-bit
                // result.
                substituted = (substituted << 4) | SBoxes[box][row * 16 + column];
            }

            (left, right) = (right, left ^ (uint)Permute(substituted, 32, Permutation));
        }

        // The halves go back in swapped order, right high and left low, which undoes the swap made
        // by the last round before the final permutation.
        return Permute(((ulong)right << 32) | left, 64, FinalPermutation);
    }
}
