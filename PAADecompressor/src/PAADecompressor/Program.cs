/*
 * Turns a PAA texture into a decompressed PAA copy, taking the source from a file dialog when
 * there are no arguments, or from the first argument otherwise. Each branch builds a PAA from the
 * source path and throws unless its type is DXT1 or DXT5, then calls decompress before
 * writeToFile.
 */
using System;
using System.Windows.Forms;
using ZENTAVIO;
using System.IO;

namespace PAADecompressor
{
    class Program
    {
        /// <summary>
        /// The single-threaded apartment is required for OpenFileDialog to show.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "ArmA2 texture (*.paa)|*.paa";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    PAA paa = new PAA(ofd.FileName);
                    if (paa.getPAAType() != PAAType.DXT1_COMPRESSED && paa.getPAAType() != PAAType.DXT5_COMPRESSED)
                        throw new Exception("PAA type currently not supported! type == " + Enum.GetName(paa.getPAAType().GetType(), paa.getPAAType()));
                    paa.decompress();
                    // Only the file name is kept, so the output lands in the working directory,
                    // e.g. picking "C:\tex\rock.paa" writes "rock_decompressed.paa".
                    paa.writeToFile(Path.GetFileNameWithoutExtension(ofd.SafeFileName) + "_decompressed.paa");
                }
            }


            if (args.Length == 1)
            {
                PAA paa = new PAA(args[0]);
                if (paa.getPAAType() != PAAType.DXT1_COMPRESSED && paa.getPAAType() != PAAType.DXT5_COMPRESSED)
                    throw new Exception("PAA type currently not supported! type == " + Enum.GetName(paa.getPAAType().GetType(), paa.getPAAType()));
                paa.decompress();
                // Same naming as the dialog branch: any folder in the argument is dropped.
                paa.writeToFile(Path.GetFileNameWithoutExtension(args[0]) + "_decompressed.paa");
            }

            if (args.Length == 2)
            {
                PAA paa = new PAA(args[0]);
                if (paa.getPAAType() != PAAType.DXT1_COMPRESSED && paa.getPAAType() != PAAType.DXT5_COMPRESSED)
                    throw new Exception("PAA type currently not supported! type == " + Enum.GetName(paa.getPAAType().GetType(), paa.getPAAType()));
                paa.decompress();
                // A second argument gives the output path directly.
                paa.writeToFile(args[1]);
            }
        }
    }
}
