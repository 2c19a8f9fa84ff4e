/*
 * Byte-sized codes for how a module data point is formatted: 0 to 2.
 */
namespace GSD
{
    public enum GSDModuleDataPointFormatType : byte
    {
        Simple,
        Special,
        ExtendedSpecial
    }
}
