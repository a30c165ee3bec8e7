using ZENTAVIO;

namespace ODOL2MLOD
{
    class Program
    {
        // converts a binarized model (ODOL) to an editable MLOD: ODOL2MLOD.exe model.p3d out.p3d
        static void Main(string[] args)
        {
            new MLOD(args[1], new ODOL40(args[0]));
        }
    }
}
