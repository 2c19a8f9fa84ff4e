using System;

namespace GSD
{
    /// <summary>
    /// Indicates the possible data types for a data point on a module
    /// </summary>
    public enum GSDModuleDataTypeFormat: byte
    {
        /// <summary>
        /// Boolean
        /// </summary>
        Bool = 1,
        /// <summary>
        /// 8 bit integer
        /// </summary>
        Int8,
        /// <summary>
        /// 16 bit integer
        /// </summary>
        Int16,
        /// <summary>
        /// 32 bit integer
        /// </summary>
        Int32,
        /// <summary>
        /// Unsigned 8 bit integer
        /// </summary>
        UInt8,
        /// <summary>
        /// Unsigned 16 bit integer
        /// </summary>
        UInt16,
        /// <summary>
        /// Unsigned 32 bit integer
        /// </summary>
        UInt32,
        /// <summary>
        /// 32 bit floating point number
        /// </summary>
        Single,
        /// <summary>
        /// String - ? length
        /// </summary>
        String,
        /// <summary>
        /// Sequence of bytes representing data
        /// </summary>
        OctetString,
        /// <summary>
        /// Date
        /// </summary>
        Date,
        /// <summary>
        /// Time of day
        /// </summary>
        TimeOfDay,
        /// <summary>
        /// Time of day, representing a quantity of time
        /// </summary>
        TimeDiff,
        /// <summary>
        /// Custom takes 255, the top of the byte range, leaving 14 to 254 free between it and
        /// TimeDiff at 13. Numbering starts at Bool = 1, so 0 is the default of this type but names
        /// no member. A zero value here means no type was set.
        /// </summary>
        Custom = 255
    }
}
