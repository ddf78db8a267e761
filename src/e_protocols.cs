namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Protocols of a board; INI detection returns the upper-case names, the converters switch on
    /// the lower-case ones.
    /// </summary>
    public enum e_protocols
    {
        none,
        notcommited = none,
        dnp,
        DNP3 = dnp,
        iec,
        IEC103 = iec,
        iec101,
        IEC101_102 = iec101,
        iec104,
        IEC104 = iec104
    }
}
