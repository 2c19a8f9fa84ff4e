/*
 * Byte-sized codes picking 8-bit or 16-bit units for module data length.
 */
using Utilities;

namespace GSD
{
    public enum GSDModuleDataLengthFormat: byte
    {
        Byte8,
        Word16
    }
}
