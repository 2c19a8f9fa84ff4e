/*
 * Byte-sized transfer directions for a module data point; Empty (0) is the default.
 */
namespace GSD
{
    public enum GSDModuleDataPointTransferType : byte
    {
        Empty,
        Input,
        Output,
        /// <summary>
        /// Value 3, which equals Input (1) | Output (2).
        /// </summary>
        InputOutput
    }
}
