namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Special formatting types for specific blocks of device data.
    /// </summary>
    public enum e_reg_p1_data_types
    {
        /// <summary>
        /// Floating point value in exponent - mantissa format.
        /// </summary>
        dt_float_exp = 1,
        /// <summary>
        /// Floating point value as four 8-bit values to form hex character codes for 'ABCD'.
        /// </summary>
        dt_float_hex = 2,
        /// <summary>
        /// General time value (4 bytes long).
        /// </summary>
        dt_time = 3,
        /// <summary>
        /// Status bits for RTU 2020 Series; preceded originally with the letter c.
        /// </summary>
        dt_status = 4,
        /// <summary>
        /// Data type to allow padding or empty spaces to be used within telemetry register blocks.
        /// </summary>
        dt_skip_field = 5,
        /// <summary>
        /// 32-bit bin space format (length specified in decimals).
        /// </summary>
        dt_bin32 = 6
    }
}
