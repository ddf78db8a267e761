namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Data types of the DNP3 settings image; the same values as e_reg_data_types.
    /// </summary>
    public enum DNP3_DataType
    {
        AnalogBitMask = 0,
        UInt8 = 1,
        UInt16 = 2,
        DigitalInd = 3,
        UInt32 = 4,
        Float = 0x14,
        SInt8 = 0x81
    }

    public enum POLL_TYPES
    {
        INT_POLL_STANDARD = 0,
        INT_POLL_PRG_STRING = 1
    }

    /// <summary>
    /// Data types of a register's program field; a bit field shares its value with
    /// e_reg_p1_data_types.dt_bin32.
    /// </summary>
    public enum REG_DATATYPES
    {
        REG_DATATYPE_BIT = 6,
        REG_DATATYPE_INT8 = 7,
        REG_DATATYPE_INT16 = 8,
        REG_DATATYPE_INT32 = 9
    }
}
