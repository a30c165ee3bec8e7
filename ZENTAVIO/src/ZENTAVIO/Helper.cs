/*
 * Static helpers for binary parsing: a one-or-two-byte count reader that the raP parser uses, a
 * raw byte dump to disk, a signed-short-to-float scaler and a repeating byte fill.
 */
using System;
using System.Drawing.Imaging;
using System.IO;

namespace ZENTAVIO
{
    public static class Helper
    {
        public static int readCompressedUInt(Stream src)
        {
            int nItems = src.ReadByte();
            // Bytes 0x85 0x02 give 133 + (2-1)*128 = 261; at most two bytes are ever read.
            if ((nItems & 0x80) != 0) // last bit of first char set?
                nItems += (src.ReadByte() - 1) * 0x80;
            return nItems;
        }

        public static void dumpData(string fileName, byte[] data)
        {
            if (data != null)
            {
                FileStream fs = new FileStream(fileName, FileMode.Create);
                fs.Write(data, 0, data.Length);
                fs.Close();
            }
        }

        public static float ShortToFloat(Int16 uvshort)
        {
            const double negativeNull = 1 / 65536.0;
            // -32767 maps to 0 and 32767 maps to 65534/65536, just under 1.
            return (float)(negativeNull * (uvshort + 32767));
        }

        public static byte[] getDefaultFill(byte[] defaultValue, uint sizeOut)
        {
            byte[] outBytes = new byte[sizeOut];

            for (int d = 0; d < sizeOut; d++)
                outBytes[d] = defaultValue[d % defaultValue.Length];

            return outBytes;
        }
    }
}
