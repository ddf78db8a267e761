/*
 * Named numbers that other code compares against, with no behavior of their own: Index nests small
 * enums of IEC settings image codes and limits, and ConvError and DevReg give conversion error
 * codes and a device register index at the top level.
 */
namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Codes and limits of the IEC settings image.
    /// </summary>
    public class Index
    {
        public enum ConvIndex { ij_tcpip_master = 3 }
        public enum VersionType { iec101 = 101, iec102 = 102, iec103 = 103 }
        public enum YesNo { No = 0, Yes = 1 }
        /// <summary>
        /// The two bit values follow from the shift, since Bit_2 = 1 &lt;&lt; Bit_2_Shift = 1
        /// &lt;&lt; 1 = 2.
        /// </summary>
        public enum SynchronizeBit { Bit_1 = 1, Bit_2 = 2, Bit_2_Shift = 1 }
        /// <summary>
        /// MaxParBin32 is 0xFFFF, the largest unsigned 16-bit value, 65535.
        /// </summary>
        public enum IdxBin32 { MaxIdxBin32Dev = 8, MaxIdxBin32 = 10, MaxIdxBit32 = 32, MaxParBin32 = 0xFFFF }
        public enum IECPollType { reg_compoll = 0 }
        public enum IECDataTypes { IECMultiplePoints = 0x40 }
        public enum DialRepeat { DefaultVal = 1 }
        public enum TErrorTypes { IECErrorMessage = 1 }
    }

    public enum ConvError
    {
        INDEX_CONV_DEV_OFFLINE = 15,
        INDEX_CONV_CDT_LIMIT_ERR = 23,
        INDEX_CONV_POINT_LIMIT_ERR = 32
    }

    public enum DevReg
    {
        INDEX_DEV_NR_OF_REGS = 33
    }
}
