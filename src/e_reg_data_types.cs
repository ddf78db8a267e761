namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Register data descriptor to indicate the general type and size of the encoded value.
    /// </summary>
    public enum e_reg_data_types
    {
        /// <summary>
        /// Bit (on/off) value.
        /// </summary>
        dt_bit = 0,
        /// <summary>
        /// 8-bit unsigned integer.
        /// </summary>
        dt_byte = 1,
        /// <summary>
        /// Generic 16-bit word, or signed 16-bit integer, or 16-bit unsigned integer depending on decimals property.
        /// </summary>
        dt_word = 2,
        /// <summary>
        /// 32-bit long (integer) value.
        /// </summary>
        dt_dword = 4,
        /// <summary>
        /// 32-bit floating point value.
        /// </summary>
        dt_float = 20,
        /// <summary>
        /// 8-bit signed integer.
        /// </summary>
        dt_sbyte = 129,
        /// <summary>
        /// If this is found in the controller's FBD file, it is a bit with a special name that indicates it is part of the first
        /// recorded error.
        /// </summary>
        dt_errorbit = 32,
        /// <summary>
        /// If this is found in the controller's FBD file, it is a bit with the special name that indicates it is part of the 
        /// currently logged error.
        /// </summary>
        dt_errorbit_special = 0x80,
        /// <summary>
        /// If this is found in the controller's FBD file, it is a bit that is added to the overall count of 
        /// errors present in the device (will increment on each error so will it is never decremented).
        /// </summary>
        dt_errorbit_multi = 64
    }
}
