namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Board types. Each step of a conversion, transfer or export names a board in its own way;
    /// the names of one board share one value, so one card value serves every step.
    /// </summary>
    public enum e_cards
    {
        NONE,
        TK400,
        tk400 = TK400,
        TK400_PCB_US_1 = TK400,
        ADT7441 = TK400,
        sp8920_socket = TK400,
        e_DNP3 = TK400,
        e_IEC101 = TK400,
        PQI_DA,
        PQIDA = PQI_DA,
        tkdig = PQI_DA,
        TK400_PCB_US_test = PQI_DA,
        ADT7533 = PQI_DA,
        sp8920_sim = PQI_DA,
        e_DNP3_TCP = PQI_DA,
        e_IEC104 = PQI_DA,
        TK517,
        tk517 = TK517,
        TK5xx_18 = TK517,
        TK501 = TK517,
        ADT9005 = TK517,
        em8920_kit = TK517,
        e_IEC101_IEC104 = TK517,
        TK509,
        tk509 = TK509,
        TK5xx_11 = TK509,
        TK502 = TK509,
        ADT9001 = TK509,
        e_IEC103 = TK509,
        TK860,
        tk860 = TK860,
        TK885,
        tk885 = TK885,
        TK885_1,
        tko885 = TK885_1,
        TK8861 = TK885_1,
        TK8xx,
        tk887,
        TK401,
        TK402,
        TK503,
        sp4351_sim,
        sp4350tg_kit
    }
}
