/*
 * Writes PAA textures with an OFFS table of mipmap offsets. It runs the compressor and
 * decompressor executables on them and checks that the round trip gives back the same bytes and
 * that unsupported types are refused with a message. It also decodes DXT1, DXT3, DXT5 and
 * LZO-compressed mipmaps through PAA.getBitmap, checking pixel values worked out from the block
 * bytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace ZENTAVIO.Tests
{
    public class PaaTests
    {
        // a PAA: type, the OFFS tag, no palette, the mipmaps (width, height, 3-byte length, data), 6 zero bytes
        static string WritePaa(string path, ushort type, params Tuple<int, int, byte[]>[] mipmaps)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(type);
            w.Chars("GGATSFFO");
            w.Write(64);
            // The first mipmap starts after 2 type bytes, the 8 tag characters and 4 length bytes,
            // 64 bytes of sixteen offsets, and the 2-byte palette count: 80.
            uint offset = 2 + 12 + 64 + 2;
            for (int i = 0; i < 16; i++)
            {
                w.Write(i < mipmaps.Length ? offset : 0);
                if (i < mipmaps.Length)
                    offset += 7 + (uint)mipmaps[i].Item3.Length;
            }
            w.Write((ushort)0);
            foreach (var m in mipmaps)
            {
                w.Write((ushort)m.Item1);
                w.Write((ushort)m.Item2);
                // Only the low three bytes of the little-endian length are written.
                w.Write(BitConverter.GetBytes(m.Item3.Length), 0, 3);
                w.Write(m.Item3);
            }
            w.Write(new byte[6]);
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }

        static byte[] Texels(int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i / 7 * 3 + i % 13)).ToArray();
        }

        [Theory]
        [InlineData(0xFF05, 256, 128)]
        [InlineData(0xFF01, 256, 256)] // DXT1: half a byte a pixel
        public void CompressorThenDecompressorGiveTheTextureBack(int type, int width, int height)
        {
            string dir = Files.NewFolder();
            // DXT1 uses half a byte per pixel, so 256 * 256 gives 32768 bytes; DXT5 uses one byte
            // per pixel.
            int size = type == 0xFF01 ? width * height / 2 : width * height;
            byte[] original = File.ReadAllBytes(WritePaa(Path.Combine(dir, "tex.paa"), (ushort)type,
                Tuple.Create(width, height, Texels(size)), Tuple.Create(width / 2, height / 2, Texels(size / 4))));
            string printed;

            Assert.Equal(0, Files.Run("PAACompressor.exe", dir, out printed, "tex.paa"));
            var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(Path.Combine(dir, "tex_compressed.paa"))));
            Assert.True(r.BaseStream.Length < original.Length);
            // Offset 14 is past the type and the 12-byte tag header, at the first entry of the
            // offset table.
            r.BaseStream.Position = 14;
            uint offset0 = r.ReadUInt32(), offset1 = r.ReadUInt32();
            r.BaseStream.Position = offset0;
            // The top bit 0x8000 of the width marks an LZO-compressed mipmap.
            Assert.Equal(width | 0x8000, r.ReadUInt16());
            r.BaseStream.Position += 2;
            uint length0 = r.ReadUInt16() + ((uint)r.ReadByte() << 16);
            // The second mipmap must start right after the first one's 7-byte header and
            // compressed data.
            Assert.Equal(offset0 + 7 + length0, offset1);
            r.BaseStream.Position = offset1;
            // The second mipmap's width is expected without the 0x8000 flag.
            Assert.Equal(width / 2, r.ReadUInt16());

            Assert.Equal(0, Files.Run("PAADecompressor.exe", dir, out printed, "tex_compressed.paa", "back.paa"));
            // Decompressing has to give back the original file byte for byte.
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(dir, "back.paa")));
            // a texture without LZO mipmaps comes out as it was
            Assert.Equal(0, Files.Run("PAADecompressor.exe", dir, out printed, "tex.paa", "copy.paa"));
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(dir, "copy.paa")));
        }

        [Fact]
        public void UnsupportedTypesAreRefused()
        {
            string dir = Files.NewFolder();
            WritePaa(Path.Combine(dir, "argb.paa"), 0x4444, Tuple.Create(64, 64, Texels(64 * 64 * 2)));
            foreach (string exe in new[] { "PAACompressor.exe", "PAADecompressor.exe" })
            {
                string printed;
                Assert.NotEqual(0, Files.Run(exe, dir, out printed, "argb.paa"));
                // The message is read from standard error, the only stream Files.Run captures.
                Assert.Contains("PAA type currently not supported! type == RGBA_4444", printed);
            }
        }

        static void AssertPixel(Bitmap bitmap, int x, int y, int a, int r, int g, int b)
        {
            Assert.Equal(Color.FromArgb(a, r, g, b).ToArgb(), bitmap.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void GetBitmapDecodesDXT1Blocks()
        {
            // red/blue in 4-colour mode, then blue/red in 3-colour mode; pixels 0-3 use the indices 0-3
            byte[] blocks = { 0x00, 0xF8, 0x1F, 0x00, 0xE4, 0, 0, 0, 0x1F, 0x00, 0x00, 0xF8, 0xE4, 0, 0, 0 };
            string path = WritePaa(Path.Combine(Files.NewFolder(), "dxt1.paa"), 0xFF01, Tuple.Create(8, 4, blocks));

            Bitmap bitmap = new PAA(path).getBitmap();

            AssertPixel(bitmap, 0, 0, 255, 255, 0, 0);
            AssertPixel(bitmap, 1, 0, 255, 0, 0, 255);
            AssertPixel(bitmap, 2, 0, 255, 170, 0, 85);
            AssertPixel(bitmap, 3, 0, 255, 85, 0, 170);
            // Rows 1 to 3 have all-zero index bytes, so they take colour 0.
            AssertPixel(bitmap, 0, 1, 255, 255, 0, 0);
            AssertPixel(bitmap, 4, 0, 255, 0, 0, 255);
            // In three-colour mode index 2 is the midpoint (127, 0, 127) and index 3 is fully
            // transparent.
            AssertPixel(bitmap, 6, 0, 255, 127, 0, 127);
            AssertPixel(bitmap, 7, 0, 0, 0, 0, 0);
        }

        [Fact]
        public void GetBitmapDecodesDXT3AndDXT5Alpha()
        {
            // DXT3: 4-bit alpha 15 and 8, then green/red, always 4 colours
            byte[] dxt3 = { 0x8F, 0, 0, 0, 0, 0, 0, 0, 0xE0, 0x07, 0x00, 0xF8, 0xE4, 0, 0, 0 };
            Bitmap bitmap = new PAA(WritePaa(Path.Combine(Files.NewFolder(), "dxt3.paa"), 0xFF03, Tuple.Create(4, 4, dxt3))).getBitmap();
            AssertPixel(bitmap, 0, 0, 255, 0, 255, 0);
            AssertPixel(bitmap, 1, 0, 136, 255, 0, 0);
            AssertPixel(bitmap, 2, 0, 0, 85, 170, 0);

            // DXT5: alpha 200 > 100 gives 8 values (index 2 = (6 * 200 + 100) / 7), white
            byte[] dxt5 = { 200, 100, 0x88, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0 };
            bitmap = new PAA(WritePaa(Path.Combine(Files.NewFolder(), "dxt5.paa"), 0xFF05, Tuple.Create(4, 4, dxt5))).getBitmap();
            AssertPixel(bitmap, 0, 0, 200, 255, 255, 255);
            AssertPixel(bitmap, 1, 0, 100, 255, 255, 255);
            AssertPixel(bitmap, 2, 0, 185, 255, 255, 255);
        }

        [Fact]
        public void GetBitmapDecodesAnLZOMipmap()
        {
            // DXT5 with alpha 100 <= 200: index 6 is 0 and index 7 is 255; 32x32 so that the mipmap is LZO-compressed
            byte[] block = { 100, 200, 0x3E, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0, 0, 0, 0, 0, 0 };
            // 64 blocks of 16 bytes make 1024 bytes, reaching the threshold at which the mipmap is
            // stored LZO-compressed.
            byte[] blocks = Enumerable.Repeat(block, 64).SelectMany(b => b).ToArray();
            // The 0x8000 flag sits only in the stored width; the expected bitmap width is still
            // 32.
            string path = WritePaa(Path.Combine(Files.NewFolder(), "lzo.paa"), 0xFF05, Tuple.Create(32 | 0x8000, 32, Files.Lzo(blocks)));

            Bitmap bitmap = new PAA(path).getBitmap();

            Assert.Equal(32, bitmap.Width);
            AssertPixel(bitmap, 28, 28, 0, 255, 255, 255);
            AssertPixel(bitmap, 29, 28, 255, 255, 255, 255);
            AssertPixel(bitmap, 30, 28, 100, 255, 255, 255);
        }
    }
}
