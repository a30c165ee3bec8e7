/*
 * Decodes DXT1, DXT3 and DXT5 texel data into a 32-bit ARGB Bitmap. createBitmap walks the 4x4
 * blocks in row order and takes each block's four colours from getColours. For DXT5 it also takes
 * eight alpha values from getAlphas. It writes every texel into a flat int array and then copies
 * that array row by row into the locked bitmap. The loops write whole 4x4 blocks, so width and
 * height are expected to be multiples of 4.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZENTAVIO
{
    public static class DXTReader
    {
        // decodes DXT1, DXT3 or DXT5 blocks (dxtType 1, 3 or 5) into a bitmap with alpha
        public static Bitmap createBitmap(byte[] src, uint width, uint height, int dxtType)
        {
            int[] pixels = new int[width * height];
            // DXT1 blocks carry only 8 bytes of colour; DXT3 and DXT5 put 8 bytes of alpha in
            // front of them, giving 16.
            int blockSize = dxtType == 1 ? 8 : 16;
            int block = 0;
            for (uint by = 0; by < height; by += 4)
                for (uint bx = 0; bx < width; bx += 4, block += blockSize)
                {
                    // The colour half is always the last 8 bytes of a block: the block start for
                    // DXT1, and block + 8 otherwise.
                    int colourBlock = block + blockSize - 8;
                    // DXT3 and DXT5 force four-colour mode, so only DXT1 can reach the
                    // three-colour mode with transparent black.
                    uint[] colours = getColours(src, colourBlock, dxtType != 1);
                    uint indices = BitConverter.ToUInt32(src, colourBlock + 4);
                    byte[] alphas = dxtType == 5 ? getAlphas(src[block], src[block + 1]) : null;
                    // DXT3 holds sixteen 4-bit alphas here. DXT5 starts with the two reference
                    // alphas, so the shift by 16 leaves sixteen 3-bit indices.
                    ulong alphaBits = dxtType == 1 ? 0 : BitConverter.ToUInt64(src, block);
                    if (dxtType == 5)
                        alphaBits >>= 16;

                    // Texel i of a block lies at row i / 4, column i % 4.
                    for (int i = 0; i < 16; i++)
                    {
                        // For example, indices 0xE4 (binary 11 10 01 00) give texels 0 to 3 the
                        // colours 0, 1, 2 and 3.
                        uint argb = colours[(indices >> (2 * i)) & 3];
                        // A 4-bit alpha times 17 spans 0 to 255: 15 becomes 255 and 8 becomes 136.
                        if (dxtType == 3)
                            argb = (argb & 0xFFFFFF) | ((uint)((alphaBits >> (4 * i)) & 0xF) * 17 << 24);
                        else if (dxtType == 5)
                            argb = (argb & 0xFFFFFF) | ((uint)alphas[(alphaBits >> (3 * i)) & 7] << 24);
                        pixels[(by + i / 4) * width + bx + i % 4] = (int)argb;
                    }
                }

            Bitmap bitmap = new Bitmap((int)width, (int)height, PixelFormat.Format32bppArgb);
            // The stride can be larger than width * 4, so rows are copied one at a time at Scan0 +
            // y * Stride rather than in one block.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, (int)width, (int)height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
                Marshal.Copy(pixels, y * (int)width, data.Scan0 + y * data.Stride, (int)width);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        // the 4 colours of a block as ARGB; in DXT1 colour0 <= colour1 gives 3 colours and transparent black
        private static uint[] getColours(byte[] src, int offset, bool fourColours)
        {
            // Both reference colours are RGB565 values read little-endian.
            ushort c0 = BitConverter.ToUInt16(src, offset);
            ushort c1 = BitConverter.ToUInt16(src, offset + 2);
            int[,] rgb = new int[4, 3];
            for (int i = 0; i < 3; i++)
            {
                // Red sits in bits 11 to 15, green in bits 5 to 10 with 6 bits, and blue in bits 0
                // to 4.
                int shift = i == 0 ? 11 : (i == 1 ? 5 : 0);
                int bits = i == 1 ? 6 : 5;
                int max = (1 << bits) - 1;
                // Scaling by 255 / max stretches a channel to 0 to 255, so 0xF800 gives red 31 *
                // 255 / 31 = 255.
                rgb[0, i] = ((c0 >> shift) & max) * 255 / max;
                rgb[1, i] = ((c1 >> shift) & max) * 255 / max;
                if (c0 > c1 || fourColours)
                {
                    // With red 255 as colour 0 and blue 255 as colour 1, colour 2 is red (2 * 255
                    // + 0) / 3 = 170 with blue 85, and colour 3 is the reverse.
                    rgb[2, i] = (2 * rgb[0, i] + rgb[1, i]) / 3;
                    rgb[3, i] = (rgb[0, i] + 2 * rgb[1, i]) / 3;
                }
                else
                    rgb[2, i] = (rgb[0, i] + rgb[1, i]) / 2;
            }

            uint[] colours = new uint[4];
            for (int c = 0; c < 4; c++)
                colours[c] = 0xFF000000 | (uint)(rgb[c, 0] << 16 | rgb[c, 1] << 8 | rgb[c, 2]);
            // Colour 3 loses even its alpha and becomes transparent black.
            if (c0 <= c1 && !fourColours)
                colours[3] = 0;
            return colours;
        }

        // the 8 alpha values of a DXT5 block
        private static byte[] getAlphas(byte a0, byte a1)
        {
            byte[] alphas = new byte[8];
            alphas[0] = a0;
            alphas[1] = a1;
            // When a0 > a1 there are six interpolated values at steps of sevenths; for 200 and
            // 100, index 2 is (6 * 200 + 100) / 7 = 185.
            if (a0 > a1)
                for (int i = 2; i < 8; i++)
                    alphas[i] = (byte)(((8 - i) * a0 + (i - 1) * a1) / 7);
            else
            {
                // Otherwise only four values are interpolated at steps of fifths, index 6 keeps
                // the array default 0, and index 7 is set to 255.
                for (int i = 2; i < 6; i++)
                    alphas[i] = (byte)(((6 - i) * a0 + (i - 1) * a1) / 5);
                alphas[7] = 255;
            }
            return alphas;
        }
    }
}
