/*
 * Kinds of line; each capitalized name aliases its lower-case value, so both spellings parse to
 * the same number.
 */
namespace PRIDALIN.JalviRel
{
    public enum e_comm_lines
    {
        ethernet,
        serial,
        Ethernet = ethernet,
        Serial = serial
    }
}
