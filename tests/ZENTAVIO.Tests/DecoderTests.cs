/*
 * Checks Decoder on LZO data produced by liblzo2 and on a hand-built LZSS stream, including that
 * the returned byte count stops exactly at the end of the compressed data. It also checks that
 * arrays under 1024 bytes are copied raw by both methods.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZENTAVIO.Tests
{
    public class DecoderTests
    {
        [Fact]
        public void LZO_DataCompressedByLiblzo2ComesBackAndTheCountEndsTheBlock()
        {
            // A fixed seed makes the random block the same on every run.
            var random = new Random(1);
            byte[] block = new byte[20000];
            random.NextBytes(block);
            // literal runs, long zero runs, far (over 16 KiB) and overlapping matches
            byte[] data = block.Concat(new byte[3000]).Concat(block.Take(5000))
                .Concat(Enumerable.Range(0, 3000).Select(i => (byte)"abc"[i % 3])).ToArray();
            // The two leading bytes and the trailing 42 check that readLZO starts at the given
            // position and that its count lands exactly on the next byte.
            byte[] file = new byte[] { 9, 9 }.Concat(Files.Lzo(data)).Concat(new byte[] { 42 }).ToArray();

            byte[] result;
            // A null reader works because readLZO reads only from the byte array.
            uint used = new Decoder(null).readLZO(file, out result, (uint)data.Length, 2);

            Assert.Equal(data, result);
            Assert.Equal(42, file[2 + used]);
        }

        [Fact]
        public void LZSS_LiteralsOverlappingReferencesAndSpacesBeforeTheStart()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // a reference before the start (3 spaces), literals 'A' 'B', then references 2 back of 18 bytes
            w.Write((byte)0x06);
            // Bytes 5, 0 give distance 5 and length 0 + 3; all three positions are below 5, so
            // they become spaces.
            w.Write(new byte[] { 5, 0x00, (byte)'A', (byte)'B' });
            for (int i = 0; i < 57; i++)
            {
                // After the five references in the first flag byte, each new 0x00 flag byte covers
                // eight more references; 57 references need seven of them.
                if (i % 8 == 5)
                    w.Write((byte)0x00);
                // Each reference uses distance 2 and length 15 + 3 = 18, repeating "AB". 57 * 18 =
                // 1026 exceeds the 1025 bytes left, so the last copy is cut at sizeOut 1030.
                w.Write(new byte[] { 2, 0x0F });
            }
            // readLZSS skips these four bytes without checking them.
            w.Write(12345u); // checksum
            long length = ms.Position;
            w.Write((byte)42);
            ms.Position = 0;

            byte[] result;
            uint used = new Decoder(new BinaryReader(ms)).readLZSS(1030, out result);

            string expected = "   " + string.Concat(Enumerable.Repeat("AB", 514)).Substring(0, 1027);
            Assert.Equal(expected, new string(result.Select(b => (char)b).ToArray()));
            Assert.Equal(length, used);
            Assert.Equal(length, ms.Position);
        }

        [Fact]
        public void ArraysUnder1024BytesAreStoredRaw()
        {
            byte[] file = Enumerable.Range(0, 1100).Select(i => (byte)i).ToArray();
            var ms = new MemoryStream(file);
            ms.Position = 10;

            byte[] lzss, lzo;
            // 1023 is the largest size still read raw.
            Assert.Equal(1023u, new Decoder(new BinaryReader(ms)).readLZSS(1023, out lzss));
            Assert.Equal(1023u, new Decoder(null).readLZO(file, out lzo, 1023, 10));

            Assert.Equal(file.Skip(10).Take(1023), lzss);
            Assert.Equal(file.Skip(10).Take(1023), lzo);
            // The stream ends at 10 + 1023, right after the raw bytes.
            Assert.Equal(1033, ms.Position);
        }
    }
}
