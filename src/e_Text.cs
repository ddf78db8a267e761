namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Ids of the language file's texts that the code names rather than numbers.
    /// </summary>
    public static class e_Text
    {
        public const uint ERR_WRONG_CARD_TYPE = 324;
        public const uint ERR_CANNOT_READ_DATA = 325;
        public const uint ERR_NO_HEX_INPUT_FORMAT = 326;
        public const uint ERR_WRONG_BLOCKS_COUNT = 327;
    }

    public enum Item : uint
    {
        TXT_BIN_FILE_READ = 331
    }
}
