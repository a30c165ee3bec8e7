// Stand-in for the managed LZO wrapper that PAA.compress() calls (LZO.LZO.lzo1x_999_compress).
// It is not the original wrapper: it hands the work on to Debian's liblzo2 (package liblzo2-2).
using System;
using System.Runtime.InteropServices;

namespace LZO
{
    public static class LZO
    {
        private const string lib = "liblzo2.so.2";
        private const int LZO1X_999_MEM_COMPRESS = 14 * 16384 * 2;

        [DllImport(lib)]
        private static extern int __lzo_init_v2(uint version, int s1, int s2, int s3, int s4, int s5, int s6, int s7, int s8, int s9);

        [DllImport(lib, EntryPoint = "lzo1x_999_compress")]
        private static extern int compress(byte[] src, UIntPtr srcLength, byte[] dst, ref UIntPtr dstLength, byte[] wrkmem);

        static LZO()
        {
            // lzo_init(): version 2.10, then the sizes of short, int, long, lzo_uint32, lzo_uint, dict_t, char*, void* and lzo_callback_t
            int p = IntPtr.Size;
            if (__lzo_init_v2(0x20a0, 2, 4, p, 4, p, p, p, p, 6 * p) != 0)
                throw new Exception("lzo_init failed");
        }

        public static int lzo1x_999_compress(byte[] src, uint srcLength, out byte[] dst, out uint dstLength)
        {
            dst = new byte[srcLength + srcLength / 16 + 64 + 3];
            UIntPtr length = UIntPtr.Zero;
            int result = compress(src, (UIntPtr)srcLength, dst, ref length, new byte[LZO1X_999_MEM_COMPRESS]);
            dstLength = (uint)length;
            return result;
        }
    }
}
