/*
 * A single value, notcommited, which is also the default zero value.
 */
namespace PRIDALIN.JalviRel
{
    public enum e_transport_protocols
    {
        notcommited
    }
}
