using System;
using System.IO;

namespace ZENTAVIO
{
    /// <summary>
    /// Decompresses the LZSS and LZO arrays of OFP/ArmA files; arrays under 1024 bytes are stored uncompressed
    /// </summary>
    public class Decoder
    {
        private BinaryReader input;

        public Decoder(BinaryReader input)
        {
            this.input = input;
        }

        // reads sizeOut bytes LZSS compressed from the current position, returns the number of bytes read
        public uint readLZSS(uint sizeOut, out byte[] outBuf)
        {
            // Arrays under 1024 bytes are stored raw with no checksum, so the byte count read
            // equals sizeOut.
            if (sizeOut < 1024)
            {
                outBuf = input.ReadBytes((int)sizeOut);
                return sizeOut;
            }

            outBuf = new byte[sizeOut];
            long start = input.BaseStream.Position;
            uint pos = 0;
            while (pos < sizeOut)
            {
                // Each flag byte governs up to 8 items, lowest bit first. A 1 bit is a literal
                // byte; a 0 bit is a two-byte back reference.
                byte flags = input.ReadByte();
                for (int bit = 0; bit < 8 && pos < sizeOut; bit++, flags >>= 1)
                {
                    if ((flags & 1) != 0)
                    {
                        outBuf[pos++] = input.ReadByte();
                        continue;
                    }
                    byte b1 = input.ReadByte();
                    byte b2 = input.ReadByte();
                    // The 12-bit distance is b1 plus the high nibble of b2, and the length is
                    // 3..18 from the low nibble. Example: b1 = 0x34, b2 = 0x52 gives distance
                    // 0x534 = 1332 and length 5.
                    uint distance = (uint)(b1 | ((b2 & 0xF0) << 4));
                    uint length = (uint)(b2 & 0x0F) + 3;
                    // before the start of the output are spaces
                    for (; length > 0 && pos < sizeOut; length--, pos++)
                        outBuf[pos] = pos < distance ? (byte)0x20 : outBuf[pos - distance];
                }
            }
            // The 4 checksum bytes are skipped without checking but still counted in the return
            // value.
            input.BaseStream.Position += 4; // skip checksum

            return (uint)(input.BaseStream.Position - start);
        }

        // reads sizeOut bytes LZO1X compressed from buffer[position], returns the number of bytes read
        public uint readLZO(byte[] buffer, out byte[] outBuf, uint sizeOut, ulong position)
        {
            outBuf = new byte[sizeOut];
            // As with LZSS, small arrays are copied raw, and the 1024-byte threshold must match
            // the writer.
            if (sizeOut < 1024)
            {
                Array.Copy(buffer, (long)position, outBuf, 0, sizeOut);
                return sizeOut;
            }

            int ip = (int)position;
            int op = 0;
            int state = 0; // number of literals copied by the last instruction, 4 after a literal run
            uint t = buffer[ip++];
            // A first byte above 17 starts the stream with a literal run of t - 17 bytes.
            if (t > 17)
            {
                t -= 17;
                copyLiterals(buffer, ref ip, outBuf, ref op, t);
                // Runs of 4 or more literals are recorded as 4. This selects the 3-byte, +2048
                // distance form of the next short match.
                state = t < 4 ? (int)t : 4;
                t = buffer[ip++];
            }
            while (true)
            {
                uint length, distance;
                if (t < 16)
                {
                    if (state == 0)
                    {
                        // literal run
                        length = t == 0 ? 18 + readZeroLength(buffer, ref ip) : t + 3;
                        copyLiterals(buffer, ref ip, outBuf, ref op, length);
                        state = 4;
                        t = buffer[ip++];
                        continue;
                    }
                    // Short match: with t = 5 and next byte 3, distance is 1 + 12 + 1 = 14 and
                    // length is 2. Directly after a literal run it becomes distance 2062 with
                    // length 3.
                    distance = (t >> 2) + ((uint)buffer[ip++] << 2) + 1;
                    length = 2;
                    if (state == 4)
                    {
                        distance += 2048;
                        length = 3;
                    }
                }
                else if (t < 32)
                {
                    length = (t & 7) == 0 ? 9 + readZeroLength(buffer, ref ip) : (t & 7) + 2;
                    // Bit 3 of t becomes bit 14 of the distance. The other 14 bits come from the
                    // top of a little-endian 16-bit word whose low 2 bits carry the trailing
                    // literal count.
                    distance = ((t & 8) << 11) + ((uint)(buffer[ip] | buffer[ip + 1] << 8) >> 2);
                    ip += 2;
                    // Distance 0 here, before 0x4000 is added, is the end marker, and no literals
                    // are copied after it.
                    if (distance == 0)
                        break; // end of stream
                    distance += 0x4000;
                }
                else if (t < 64)
                {
                    length = (t & 31) == 0 ? 33 + readZeroLength(buffer, ref ip) : (t & 31) + 2;
                    distance = ((uint)(buffer[ip] | buffer[ip + 1] << 8) >> 2) + 1;
                    ip += 2;
                }
                else
                {
                    // For example, t = 0x45 gives length 3, and with a next byte of 2 the distance
                    // is 1 + 16 + 1 = 18.
                    length = t < 128 ? 3 + ((t >> 5) & 1) : 5 + ((t >> 5) & 3);
                    distance = ((t >> 2) & 7) + ((uint)buffer[ip++] << 3) + 1;
                }

                // copy the match, it may overlap its own output
                for (; length > 0; length--, op++)
                    outBuf[op] = outBuf[op - distance];

                // the low 2 bits of the byte before the last one read give the literals that follow
                state = buffer[ip - 2] & 3;
                // State 0 afterwards means the next t < 16 is a literal run rather than a short
                // match.
                copyLiterals(buffer, ref ip, outBuf, ref op, (uint)state);
                t = buffer[ip++];
            }

            // Counts the bytes consumed from buffer, including the end marker.
            return (uint)((ulong)ip - position);
        }

        private static void copyLiterals(byte[] buffer, ref int ip, byte[] outBuf, ref int op, uint length)
        {
            Array.Copy(buffer, ip, outBuf, op, length);
            ip += (int)length;
            op += (int)length;
        }

        // a zero length field continues in the following bytes: 255 for each 0 byte, then the first byte that is not 0
        private static uint readZeroLength(byte[] buffer, ref int ip)
        {
            uint length = 0;
            while (buffer[ip] == 0)
            {
                length += 255;
                ip++;
            }
            // For example, bytes 0, 0, 5 give 255 + 255 + 5 = 515. The caller adds its own base of
            // 18, 9 or 33.
            return length + buffer[ip++];
        }
    }
}
