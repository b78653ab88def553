/*
 * Loads a cloth mask from a stream holding a fixed header followed by deflate-compressed pixel
 * data. The first 32-bit value selects BC4 blocks or raw bytes. Read validates the sizes before
 * allocating, and Expand turns the result into one byte per pixel. Neither call closes the
 * caller's stream.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Cyrorix.Silksong.Core;

internal sealed class ClothMaskData
{
    internal readonly int Width, Height;
    internal readonly byte[] Blocks;
    internal readonly bool IsBc4;

    private ClothMaskData(int width, int height, byte[] blocks, bool bc4)
    {
        Width = width;
        Height = height;
        Blocks = blocks;
        IsBc4 = bc4;
    }

    internal static ClothMaskData Read(Stream stream)
    {
        using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
        {
            uint magic = reader.ReadUInt32();
            bool bc4 = magic == 0x314D434Cu;
            if (!bc4 && magic != 0x324D434Cu) throw new InvalidDataException("Cloth mask header changed.");
            int width = reader.ReadInt32(), height = reader.ReadInt32(), length = reader.ReadInt32();
            // BC4 stores 4x4 pixel blocks in 8 bytes, so dimensions must be multiples of 4 and the
            // data is half a byte per pixel. For example, a 2048 by 2048 BC4 mask must declare
            // 2,097,152 bytes.
            if (width < 1 || height < 1 || width > 4096 || height > 4096
                || bc4 && (width % 4 != 0 || height % 4 != 0)
                || length != (long)width * height / (bc4 ? 2 : 1))
                throw new InvalidDataException("Cloth mask size is invalid.");
            byte[] blocks = new byte[length];
            using (var pixels = new DeflateStream(stream, CompressionMode.Decompress, true))
            {
                // Read may return fewer bytes than requested, so this loops. A zero read before
                // reaching length means truncated data, and any byte left afterwards means surplus
                // data.
                for (int filled = 0; filled < length;)
                {
                    int read = pixels.Read(blocks, filled, length - filled);
                    if (read == 0) throw new InvalidDataException("Cloth mask is incomplete.");
                    filled += read;
                }
                if (pixels.ReadByte() != -1) throw new InvalidDataException("Cloth mask exceeds its declared size.");
            }
            return new ClothMaskData(width, height, blocks, bc4);
        }
    }

    internal byte[] Expand()
    {
        // Raw data is returned as a copy, so changing the result leaves Blocks intact.
        if (!IsBc4) return (byte[])Blocks.Clone();
        byte[] output = new byte[Width * Height], palette = new byte[8];
        int cursor = 0;
        for (int blockY = 0; blockY < Height; blockY += 4)
        for (int blockX = 0; blockX < Width; blockX += 4)
        {
            palette[0] = Blocks[cursor];
            palette[1] = Blocks[cursor + 1];
            // If the first endpoint is larger, the block uses eight interpolated levels; for
            // example, endpoints 210 and 0 put 180 in slot 2. Otherwise it uses six levels plus
            // fixed 0 and 255.
            if (palette[0] > palette[1]) for (int i = 1; i < 7; i++)
                palette[i + 1] = (byte)(((7 - i) * palette[0] + i * palette[1]) / 7);
            else
            {
                for (int i = 1; i < 5; i++) palette[i + 1] = (byte)(((5 - i) * palette[0] + i * palette[1]) / 5);
                palette[6] = 0;
                palette[7] = 255;
            }
            ulong indexes = 0;
            // The six index bytes form 48 bits, three bits per pixel, which are consumed row by
            // row starting from the lowest bits.
            for (int i = 0; i < 6; i++) indexes |= (ulong)Blocks[cursor + 2 + i] << (8 * i);
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++)
            {
                output[(blockY + y) * Width + blockX + x] = palette[(int)(indexes & 7UL)];
                indexes >>= 3;
            }
            cursor += 8;
        }
        return output;
    }
}
