/*
 * Loads a PAA texture picked in a file dialog or given on the command line, throws unless it is
 * DXT1 or DXT5, then calls compress and writeToFile on the same object. No arguments opens the
 * dialog, one derives the output name, two give input and output; three or more do nothing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ZENTAVIO;

namespace PAACompressor
{
    class Program
    {
        /// <summary>
        /// Windows Forms dialogs such as OpenFileDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.Filter = "ArmA2 texture (*.paa)|*.paa";
                if ( openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    PAA file = new PAA(openFileDialog1.FileName);
                    // The type check runs before compress, so an unsupported file throws and
                    // nothing is written.
                    if (file.getPAAType() != PAAType.DXT1_COMPRESSED && file.getPAAType() != PAAType.DXT5_COMPRESSED)
                        throw new System.Exception("PAA type currently not supported! type == " + Enum.GetName(file.getPAAType().GetType(), file.getPAAType()));
                    file.compress();
                    // SafeFileName has no directory, so the output lands in the working directory:
                    // rock.paa becomes rock_compressed.paa.
                    file.writeToFile(Path.GetFileNameWithoutExtension(openFileDialog1.SafeFileName) + "_compressed.paa");
                }
            }
            if (args.Length == 1)
            {
                PAA file = new PAA(args[0]);
                if (file.getPAAType() != PAAType.DXT1_COMPRESSED && file.getPAAType() != PAAType.DXT5_COMPRESSED)
                    throw new System.Exception("PAA type currently not supported! type == " + Enum.GetName(file.getPAAType().GetType(), file.getPAAType()));
                file.compress();
                // GetFileNameWithoutExtension drops the directory, so maps/rock.paa is written as
                // rock_compressed.paa in the working directory, not beside the input.
                file.writeToFile(Path.GetFileNameWithoutExtension(args[0]) + "_compressed.paa");
            }
            if (args.Length == 2)
            {
                PAA file = new PAA(args[0]);
                if (file.getPAAType() != PAAType.DXT1_COMPRESSED && file.getPAAType() != PAAType.DXT5_COMPRESSED)
                    throw new System.Exception("PAA type currently not supported! type == " + Enum.GetName(file.getPAAType().GetType(), file.getPAAType()));
                file.compress();
                // The second argument is used unchanged as the output path.
                file.writeToFile(args[1]);
            }
        }
    }
}
