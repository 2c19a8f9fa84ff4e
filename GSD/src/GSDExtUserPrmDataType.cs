/*
 * Byte-sized codes for the data type of an extended user parameter.
 */
namespace GSD
{
    public enum GSDExtUserPrmDataType: byte
    {
        Unsigned8,
        Unsigned16,
        /// <summary>
        /// Set to 3, so 2 has no name; Signed8 to BitArea follow as 4 to 8.
        /// </summary>
        Unsigned32 = 3,
        Signed8,
        Signed16,
        Signed32,
        Bit,
        BitArea
    }
}
