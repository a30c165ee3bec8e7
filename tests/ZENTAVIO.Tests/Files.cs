/*
 * Helpers the tests use to build inputs and look at results. They create a fresh temporary folder,
 * save streams to it, and write zero-terminated or bare ASCII text. They also write arrays in the
 * raw, LZO or LZSS form the readers take, and flatten primitive arrays to bytes. Finally they read
 * non-public fields by reflection and run the built executables under mono, capturing standard
 * error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZENTAVIO.Tests
{
    // writes the test files in a temporary folder
    static class Files
    {
        public static string NewFolder()
        {
            // A new GUID folder per call keeps tests from sharing or overwriting files.
            string dir = Path.Combine(Path.GetTempPath(), "ZENTAVIO.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Save(MemoryStream ms, string name)
        {
            string path = Path.Combine(NewFolder(), name);
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }

        public static void Z(this BinaryWriter w, string text)
        {
            w.Write(Encoding.ASCII.GetBytes(text));
            w.Write((byte)0);
        }

        public static void Chars(this BinaryWriter w, string text)
        {
            w.Write(Encoding.ASCII.GetBytes(text));
        }

        // an array as the readers expect it: raw under 1024 bytes, else LZO or LZSS (literals only)
        public static void Packed(this BinaryWriter w, byte[] data, bool lzo)
        {
            // The threshold matches Decoder, which reads arrays under 1024 bytes uncompressed.
            if (data.Length < 1024)
                w.Write(data);
            else if (lzo)
                w.Write(Lzo(data));
            else
            {
                uint sum = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    // A 0xFF flag byte before every eight bytes marks all eight items as literals.
                    // A last, partial group is fine because readLZSS stops at the expected size.
                    if (i % 8 == 0)
                        w.Write((byte)0xFF);
                    w.Write(data[i]);
                    sum += data[i];
                }
                // This is the byte sum written as the four checksum bytes, which readLZSS skips.
                w.Write(sum);
            }
        }

        public static byte[] Lzo(byte[] data)
        {
            byte[] dst;
            uint length;
            LZO.LZO.lzo1x_999_compress(data, (uint)data.Length, out dst, out length);
            // The output buffer is sized for the worst case, so it is cut to the length actually
            // produced.
            Array.Resize(ref dst, (int)length);
            return dst;
        }

        public static byte[] Bytes(Array values)
        {
            // Buffer.ByteLength and BlockCopy work on primitive arrays only and copy the values in
            // memory byte order.
            byte[] bytes = new byte[Buffer.ByteLength(values)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static object Field(object obj, string name)
        {
            // GetField with NonPublic and Instance does not return private fields declared in base
            // classes, so each base type is searched in turn.
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
            {
                var field = t.GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null)
                    return field.GetValue(obj);
            }
            return null;
        }

        // runs a program of the solution under Mono as its users start it; returns the exit code and what it printed
        public static int Run(string exe, string workDir, out string printed, params string[] args)
        {
            // The executable is looked up next to the test assembly. The arguments are joined with
            // spaces and left unquoted, so they must not contain spaces.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + string.Join(" ", args));
            info.WorkingDirectory = workDir;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using (Process p = Process.Start(info))
            {
                // Standard error is read to the end before WaitForExit, so a full pipe cannot
                // block the child process.
                printed = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
