/*
 * Declares FXY, a ZENTAVIO_File subclass holding one false-initialized flag.
 */
namespace ZENTAVIO
{
    public class FXY : ZENTAVIO_File
    {
        private bool isArmA = false;
    }
}
