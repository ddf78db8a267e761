namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Underlying values are fixed; code may compare or store them as integers.
    /// </summary>
    public enum e_data_type
    {
        /// <summary>
        /// Zero is the default, so an unset value reads as settings.
        /// </summary>
        settings = 0,
        /// <summary>Code file only.</summary>
        code = 1,
        settings_no_code = 2,
        /// <summary>Code and settings file.</summary>
        icd = 3
    }

}
