/*
 * Fills the DNP settings block's fields in one of two ways: by parsing a packed binary image, or
 * by reading the loaded XML settings. The binary reader walks the array with a single running
 * index and reads multi-byte values high byte first. Its layout depends on block_size and, for the
 * time sync bytes, on the card. The XML reader takes a board type and uses it to pick hardware
 * flags, timer reloads, baud codes and the board offsets it stores. It also lays out data points,
 * program fields and zero-terminated command strings in the order they will appear in the packed
 * block. Both methods catch every exception, log it and report an error text through the
 * TaskStatus, and any fields already assigned keep their new values.
 */
using System;
using System.Data;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Globalization;
using System.Drawing;
using XLStyle = C1.C1Excel.XLStyle;
using FontStyle = System.Drawing.FontStyle;
using VerticalAlignment = C1.C1Excel.VerticalAlignment;
using HorizontalAlignment = C1.C1Excel.HorizontalAlignment;
using XLColor = C1.C1Excel.XLColor;
using XLSheet = C1.C1Excel.XLSheet;
using zlib;

namespace PRIDALIN.JalviRel
{
	public partial class ConfigManagerTools
	{
		partial class DNPSettingsBlock
		{
			/// <summary>
			/// Reads every 16-bit value as high byte times 256 plus low byte, so the bytes 0x01
			/// 0x2C give 300. Card is only consulted for the optional time sync section. An array
			/// that is too short raises an exception in the middle of parsing, which ends in the
			/// catch below.
			/// </summary>
			private void FillInternalFromBinary( TaskStatus status, byte[] BinaryData, e_cards Card )
			{
                try
                {
                    int index = 0;

                    // ident takes bytes 0 to 29 and date takes bytes 31 to 38, and the byte after
                    // each is skipped, so block_size starts at byte 40. Both target arrays must
                    // already exist and be large enough, because they are copied into and not
                    // replaced.
                    Array.Copy(BinaryData, ident, 30); index += 31;
                    Array.Copy(BinaryData, index, date, 0, 8); index += 9;
                    // These five words occupy bytes 40 to 49. The two LED bytes follow at 50 and
                    // 51, which leaves the index at 52.
                    block_size = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    tmo_reload_1ms = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    tmo_reload_10ms = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    baud_dnp0 = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    baud_dev1 = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    led_time_0 = BinaryData[index++];
                    led_time_1 = BinaryData[index++];

                    // The newer layout stores hw_type, flags6 and flags3 in three bytes starting
                    // at 52. The older layout has none of them, so every later field sits three
                    // bytes earlier and fixed defaults are used. Any other size reports Texts[328]
                    // and returns without raising an exception, which leaves all later fields
                    // untouched.
                    switch (block_size)
                    {
                        case DNP_BLOCK_SIZE: // TK400
                            hw_type = BinaryData[index++];
                            flags6 = BinaryData[index++];
                            flags3 = BinaryData[index++];
                            break;
                        case DNP_OLD_BLOCK_SIZE: // TK380
                            hw_type = 0;
                            // 0x68 is also the default flags6 that FillInternalFromXML starts
                            // from.
                            flags6 = 0x68;
                            flags3 = 0;
                            break;
                        default:
                            status.SetErrorStatus(Texts[328].Value);
                            return;
                    }

                    // In the newer layout this run starts at byte 55 and the index reaches 81
                    // after tx_block. In the older layout both positions are three lower.
                    ev_queue_size = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    link = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    permitted_source_addr = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    interchar_dnp = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    tmout_after_interchar = BinaryData[index++];
                    time_till_reset = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    rs485 = BinaryData[index++];
                    max_al_fragment = BinaryData[index++];
                    max_al_rsp_size = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    req_cnf_master = BinaryData[index++];
                    al_cnf_tmo_10ms = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;
                    al_rsp_repeat = BinaryData[index++];
                    select_tmo_10ms = (ushort)((Convert.ToInt32(BinaryData[index + 0]) << 8) + Convert.ToInt32(BinaryData[index + 1])); index += 2;

                    rx_tmo_10ms = BinaryData[index++];
                    interchar_dev = BinaryData[index++];
                    sync_cycle = BinaryData[index++];
                    cmd_repeat = BinaryData[index++];
                    tx_block = BinaryData[index++];


                    // Byte 93 is tested at a fixed position and not through index. In the newer
                    // layout the optional section spans bytes 81 to 96: 2 skipped bytes, the sync
                    // byte, request_period, then 12 skipped bytes. Byte 93 therefore lies in that
                    // skipped tail. For other cards, or when byte 93 is nonzero, the device count
                    // is read 16 bytes earlier.
                    if (BinaryData[93] == 0x00)
                    {
                        if (Card == e_cards.TK400 || Card == e_cards.PQI_DA)
                        {
                            index += 2;
                            // One byte carries both flags, with bit 0 as synchronize and bit 1 as
                            // sync_all_devices, so 0x03 sets both to 1. The index advances only on
                            // the second read.
                            synchronize = (byte)(BinaryData[index] & 0x1);
                            sync_all_devices = (byte)((BinaryData[index++] & 0x2) >> 1);
                            request_period = BinaryData[index++];
                            index += 12;
                        }
                    }

                    // The count is only stored. The loop below always reads eight device entries
                    // of 14 bytes each, whatever the count is.
                    byNrOfRegDevices = BinaryData[index++];

                    for (int i = 0; i < 8; i++)
                    {
                        // The three id bytes are copied into the entry's existing dev_id array,
                        // which must already hold at least three bytes.
                        Array.Copy(BinaryData, index, aRegCfg[i].dev_id, 0, 3); index += 3;
                        aRegCfg[i].poll_type = (ushort)((BinaryData[index] << 8) + BinaryData[index + 1]); index += 2;
                        aRegCfg[i].no_prg_fld = BinaryData[index++];
                        aRegCfg[i].pPrgFields = (ushort)((BinaryData[index] << 8) + BinaryData[index + 1]); index += 2;
                        aRegCfg[i].sim_bytes = BinaryData[index++];
                        aRegCfg[i].sec_offset = BinaryData[index++];
                        aRegCfg[i].msec_offset = BinaryData[index++];
                        aRegCfg[i].byNrOfDataPoints = BinaryData[index++];
                        aRegCfg[i].pDataPointStart = (ushort)((BinaryData[index + 0] << 8) + BinaryData[index + 1]); index += 2;
                    }

                    byNrOfRegCmds = BinaryData[index++];

                    // Every slot up to MAX_REG_CMDS is read, 20 bytes each: 8 bytes of fields and
                    // 12 skipped. command holds the value FillInternalFromXML builds from the
                    // string buffer offset plus a position, not the command text itself.
                    for (int i = 0; i < MAX_REG_CMDS; i++)
                    {
                        aRegCmds[i].out_type = (ushort)((BinaryData[index + 0] << 8) + BinaryData[index + 1]); index += 2;
                        aRegCmds[i].obj_idx = BinaryData[index++];
                        aRegCmds[i].ctrl_cod = (ushort)((BinaryData[index + 0] << 8) + BinaryData[index + 1]); index += 2;
                        // The byte is reinterpreted as signed, so 0xFE becomes -2.
                        aRegCmds[i].scale = (sbyte)BinaryData[index++];
                        aRegCmds[i].command = (ushort)((BinaryData[index + 0] << 8) + BinaryData[index + 1]); index += 2;
                        index += 12;
                    }

                    // The total is only stored. All MAX_DATA_POINTS entries are read regardless of
                    // it.
                    wTotalNrOfDataPoints = (ushort)((BinaryData[index] << 8) + BinaryData[index + 1]); index += 2;
                    for (int i = 0; i < MAX_DATA_POINTS; i++)
                    {
                        // This field is not taken from the data, and every point is given 5.
                        aDataPoints[i].p1_reg_data_type = 5;

                        aDataPoints[i].obj_type = BinaryData[index++];
                        aDataPoints[i].type = BinaryData[index++];
                        aDataPoints[i].obj_idx = (ushort)((BinaryData[index] << 8) + BinaryData[index + 1]); index += 2;
                        aDataPoints[i].st_obj_gr = BinaryData[index++];
                        aDataPoints[i].st_def_var = BinaryData[index++];
                        aDataPoints[i].ev_obj_gr = BinaryData[index++];
                        aDataPoints[i].ev_def_var = BinaryData[index++];
                        aDataPoints[i].ev_class = BinaryData[index++];

                        // Each deviation takes a 4-byte slot, and how it is read depends on the
                        // point type. Type 0x03 and unknown types have no slot, as
                        // DNPCreateBinaryData writes none for them.
                        switch (aDataPoints[i].type)
                        {
                            // The slot is skipped and the deviation is forced to 0.
                            case (byte)DNP3_DataType.AnalogBitMask:
                                aDataPoints[i].deviat = (float)0.0;
                                index += 4;
                                break;
                            case (byte)DNP3_DataType.UInt8:
                                // Only the first byte of the slot is used, and the other three are
                                // passed over.
                                aDataPoints[i].deviat = Convert.ToSingle(BinaryData[index]);
                                index += 4;
                                break;
                            case (byte)DNP3_DataType.UInt16:
                                // The first two bytes are read high byte first, so 0x01 0x00 gives
                                // 256.0.
                                aDataPoints[i].deviat = Convert.ToSingle((ushort)(BinaryData[index] << 8) + BinaryData[index + 1]);
                                index += 4;
                                break;
                            case (byte)DNP3_DataType.UInt32:
                                // The four bytes are read high byte first. Values above 2^24 can
                                // round when converted to float, so 16777217 becomes 16777216.
                                aDataPoints[i].deviat = Convert.ToSingle(((uint)(BinaryData[index] << 24)) + ((uint)(BinaryData[index + 1] << 16)) + ((uint)(BinaryData[index + 2] << 8)) + (BinaryData[index + 3]));
                                index += 4;
                                break;
                            case (byte)DNP3_DataType.Float:	// Double
                                byte[] dblArray = new byte[4];
                                Array.Copy(BinaryData, index, dblArray, 0, 4);
                                // The four raw bytes of the slot are handed to
                                // ConvertByteToSingle.
                                aDataPoints[i].deviat = ConfigManagerTools.ConvertByteToSingle(dblArray);
                                index += 4;
                                break;
                            case (byte)DNP3_DataType.SInt8:
                                // The first byte is read as signed, so 0xFF gives -1.0.
                                aDataPoints[i].deviat = Convert.ToSingle((sbyte)BinaryData[index]);
                                index += 4;
                                break;
                            // deviat keeps whatever value it held before, and index does not move.
                            case (byte)DNP3_DataType.DigitalInd:
                                break;
                        }

                        // scale always occupies 4 bytes and is decoded with the same
                        // ConvertByteToSingle as the Float deviation.
                        byte[] sngArray = new byte[4];
                        Array.Copy(BinaryData, index, sngArray, 0, 4);
                        aDataPoints[i].scale = ConfigManagerTools.ConvertByteToSingle(sngArray);
                        index += 4;

                        aDataPoints[i].offset = BinaryData[index++];

                        // The stored byte is turned into the position of its highest set bit by
                        // shifting right until it reaches zero. 0x08 stops at n = 3, 0x80 at n =
                        // 7, and both 0x01 and 0x00 give 0. The byte is read once, in the
                        // initializer.
                        for (byte b = BinaryData[index++], n = 0; n < 8; n++)
                        {
                            b >>= 1;
                            if (b == 0)
                            {
                                aDataPoints[i].bit = n;
                                break;
                            }
                        }
                        // The 15 padding bytes complete the entry, which makes 34 bytes for types
                        // with a deviation slot and 30 bytes for types without one.
                        index += 15;
                    }

                    // The program field table is skipped as a whole, so aRegPrgFields is never
                    // filled from binary data.
                    index += (MAX_REG_PRG_FIELDS * length_RegPrgFieldItem);

                    // The command string buffer is copied byte for byte, so szRegCmdsStringBuffer
                    // needs at least CMD_STRING_BUFFER_SIZE entries.
                    for (int i = 0; i < CMD_STRING_BUFFER_SIZE; i++)
                    {
                        szRegCmdsStringBuffer[i] = BinaryData[index++];
                    }

                    index += 2;

                    // Each of the eight devices gets 24 poll string bytes, written into its
                    // existing poll_string array, which must hold at least 24 bytes.
                    for (int i = 0; i < 8; i++)
                    {
                        for (int j = 0; j < 24; j++)
                        {
                            aRegCfg[i].poll_string[j] = BinaryData[index++];
                        }
                    }
                }
                catch( Exception DNPEx )
                {
                    // The method name and the exception message are logged, and Texts[330] is set
                    // as the status error.
                    log.Write( System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + DNPEx.Message, Log.eCategory.Error );
                    status.SetErrorStatus(Texts[330].Value);
                }	
			}

            /// <summary>
            /// Reads values from the hashtables in myXMLsettings. The board type string chooses the
            /// hardware flags, timer reloads, baud codes and memory offsets. A missing entry that
            /// is read with ToString, or a value that does not fit its target type, throws and
            /// lands in the catch, where Texts[329] is reported.
            /// </summary>
            private void FillInternalFromXML(TaskStatus status)
            {
                try
                {
                    // These four values are compared as exact strings below. For example "9600"
                    // matches, but "9600.0" does not and leaves the baud field unchanged.
                    string board_type = myXMLsettings.Board["type"].ToString();
                    string prot_baudrate = ((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["baud"].ToString();
                    string dev_baudrate = myXMLsettings.CommonDevicesParams["baud"].ToString();
                    string frequency = myXMLsettings.BoardParams["frequency"].ToString();

                    // These defaults remain for TK8xx, for board types not listed, and for
                    // TK517/TK509 boards whose jumperless value is even.
                    tmo_reload_1ms = (ushort)e_timer_reload.tk5xx_11mhz_reload_1ms;
                    tmo_reload_10ms = (ushort)e_timer_reload.tk5xx_11mhz_reload_10ms;
                    flags6 = 0x68;
                    flags3 = 0;
                    hw_type = 0;

                    switch (board_type)
                    {
                        case "TK517":
                        case "TK509":
                            {
                                byte tempValue;

                                byte jumperless = Convert.ToByte(myXMLsettings.BoardParams["jumperless"].ToString());
                                // Only an odd jumperless value, one with its low bit set, builds
                                // the COM1 flags. A value of 3 builds them, while 2 keeps the
                                // defaults.
                                if (jumperless % 2 != 0)
                                {
                                    hw_type = 1;

                                    // Each setting contributes only its low bit. TX, fibre optics
                                    // and RS485 are negated with ~ first, so a setting of 0 yields
                                    // 1, because ~0 & 1 = 1.
                                    tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1__cts_inverted"]);
                                    byte m_CTS = Convert.ToByte(tempValue & 0x1);
                                    tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_rs232_txd_inverted"]);
                                    byte m_TX = Convert.ToByte(~tempValue & 0x1);
                                    tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_rs232_rxd_inverted"]);
                                    byte m_RX = Convert.ToByte(tempValue & 0x1);
                                    tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_fibre_optics_inverted"]);
                                    byte m_LWL = Convert.ToByte(~tempValue & 0x1);
                                    tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_rs485_activated"]);
                                    byte m_SP = Convert.ToByte(~tempValue & 0x1);
                                    tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1__rts_inverted"]);
                                    byte m_RTS = Convert.ToByte(tempValue & 0x1);
                                    tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_rs485_terminator_activated"]);
                                    byte m_TERM = Convert.ToByte(tempValue & 0x1);

                                    // Bits 1 and 2 are always set. With every setting 0, bits 1,
                                    // 2, 3, 5 and 6 are set, giving 0x6E. If the CTS and RTS
                                    // settings are also 1, the result is 0xEF.
                                    flags6 = Convert.ToByte(
                                               (m_CTS << 0) |
                                               (m_TX << 3) |
                                               (m_RX << 4) |
                                               (m_LWL << 5) |
                                               (m_SP << 6) |
                                               (m_RTS << 7) |
                                               (01 << 1) |
                                               (01 << 2)
                                               );

                                    // Bit 0 is always set and bit 3 follows the terminator
                                    // setting, so the result is 0x01 or 0x09.
                                    flags3 = Convert.ToByte((m_TERM << 3) | (0x1 << 0));
                                }

                                // "11.0592" keeps the default reloads and "18.432" replaces both.
                                // Any other frequency, or a baud string not listed, leaves
                                // baud_dnp0 and baud_dev1 with their previous values.
                                switch (frequency)
                                {
                                    case "11.0592":
                                        switch (prot_baudrate)
                                        {
                                            case "9600":
                                                baud_dnp0 = (ushort)e_serial0_baud_dnp.tk5xx_11mhz_serial0_9600;
                                                break;
                                            case "19200":
                                                baud_dnp0 = (ushort)e_serial0_baud_dnp.tk5xx_11mhz_serial0_19200;
                                                break;
                                        }

                                        switch (dev_baudrate)
                                        {
                                            case "38400":
                                                baud_dev1 = (ushort)e_serial1_baud_dnp.tk5xx_11mhz_serial1_38400;
                                                break;
                                            case "57600":
                                                baud_dev1 = (ushort)e_serial1_baud_dnp.tk5xx_11mhz_serial1_57600;
                                                break;
                                        }
                                        break;
                                    case "18.432":
                                        tmo_reload_1ms = (ushort)e_timer_reload.tk5xx_18mhz_reload_1ms;
                                        tmo_reload_10ms = (ushort)e_timer_reload.tk5xx_18mhz_reload_10ms;

                                        switch (prot_baudrate)
                                        {
                                            case "9600":
                                                baud_dnp0 = (ushort)e_serial0_baud_dnp.tk5xx_18mhz_serial0_9600;
                                                break;
                                            case "19200":
                                                baud_dnp0 = (ushort)e_serial0_baud_dnp.tk5xx_18mhz_serial0_19200;
                                                break;
                                        }

                                        switch (dev_baudrate)
                                        {
                                            case "38400":
                                                baud_dev1 = (ushort)e_serial1_baud_dnp.tk5xx_18mhz_serial1_38400;
                                                break;
                                            case "57600":
                                                baud_dev1 = (ushort)e_serial1_baud_dnp.tk5xx_18mhz_serial1_57600;
                                                break;
                                        }
                                        break;
                                }
                            }
                            break;
                        // Only the defaults set above apply, and both baud fields are left as they
                        // were.
                        case "TK8xx":
                            break;
                        case "PQI-DA":
                        case "TK400":																															// TK400 ausgedehnt fuer TK400 und TK380!
                            {
                                byte tempValue;

                                // These boards always build the COM1 flags, with no jumperless
                                // check, and use hw_type 3.
                                hw_type = 03;

                                tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1__cts_inverted"]);
                                byte m_CTS = Convert.ToByte(tempValue & 0x1);
                                tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_rs232_txd_inverted"]);
                                byte m_TX = Convert.ToByte(~tempValue & 0x1);
                                tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_rs232_rxd_inverted"]);
                                byte m_RX = Convert.ToByte(tempValue & 0x1);
                                tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_fibre_optics_inverted"]);
                                byte m_LWL = Convert.ToByte(~tempValue & 0x1);
                                tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_rs485_activated"]);
                                byte m_SP = Convert.ToByte(~tempValue & 0x1);
                                tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1__rts_inverted"]);
                                byte m_RTS = Convert.ToByte(tempValue & 0x1);
                                tempValue = Convert.ToByte(myXMLsettings.BoardParams["com1_rs485_terminator_activated"]);
                                byte m_TERM = Convert.ToByte(tempValue & 0x1);

                                flags6 = Convert.ToByte(
                                           (m_CTS << 0) |
                                           (m_TX << 3) |
                                           (m_RX << 4) |
                                           (m_LWL << 5) |
                                           (m_SP << 6) |
                                           (m_RTS << 7) |
                                           (01 << 1) |
                                           (01 << 2)
                                           );
                                
                                flags3 = Convert.ToByte((m_TERM << 3) | (0x1 << 0));

                                // Fixed reload values replace the defaults here, and the frequency
                                // setting is not consulted.
                                tmo_reload_1ms = 0xF440;
                                tmo_reload_10ms = 0x0;
                                
                                switch (prot_baudrate)
                                {
                                    case "9600":
                                        baud_dnp0 = (ushort)e_serial0_baud_dnp.tk400_serial0_9600;
                                        break;
                                    case "19200":
                                        baud_dnp0 = (ushort)e_serial0_baud_dnp.tk400_serial0_19200;
                                        break;
                                }

                                switch (dev_baudrate)
                                {
                                    case "38400":
                                        baud_dev1 = (ushort)e_serial1_baud_dnp.tk400_serial1_38400;
                                        break;
                                    case "57600":
                                        baud_dev1 = (ushort)e_serial1_baud_dnp.tk400_serial1_57600;
                                        break;
                                }
                            }
                         break;
                    }

                    // ident becomes a new array whose length equals the string's length. The
                    // binary reader instead copies 30 bytes into the existing array.
                    ident = Encoding.ASCII.GetBytes(myXMLsettings.Software["ident"].ToString());
                    // The DNP3 entry is cast to Hashtable on every read. Convert throws on
                    // out-of-range values, such as 300 for a byte, which ends in the catch.
                    led_time_0 = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["led_time"]);
                    led_time_1 = Convert.ToByte(myXMLsettings.CommonDevicesParams["led_time"]);
                    ev_queue_size = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["ev_queue_size"]);
                    link = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["link"]);
                    permitted_source_addr = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["permitted_source_addr"]);
                    interchar_dnp = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["interchar"]);
                    tmout_after_interchar = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["tmout_after_interchar"]);
                    time_till_reset = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["time_till_reset"]);
                    // rs485 is always set to 1 here and is not read from the settings.
                    rs485 = 1;
                    max_al_fragment = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["max_al_fragment"]);
                    max_al_rsp_size = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["max_al_rsp_size"]);
                    req_cnf_master = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["req_cnf_master"]);
                    al_cnf_tmo_10ms = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["al_cnf_tmo_10ms"]);
                    al_rsp_repeat = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["al_rsp_repeat"]);
                    select_tmo_10ms = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams["DNP3"])["select_tmo_10ms"]);
                    rx_tmo_10ms = Convert.ToByte(myXMLsettings.CommonDevicesParams["rx_tmo_10ms"]);
                    interchar_dev = Convert.ToByte(myXMLsettings.CommonDevicesParams["interchar"]);
                    sync_cycle = Convert.ToByte(myXMLsettings.CommonDevicesParams["sync_cycle"]);
                    cmd_repeat = Convert.ToByte(myXMLsettings.CommonDevicesParams["cmd_repeat"]);
                    tx_block = Convert.ToByte(myXMLsettings.CommonDevicesParams["tx_block"]);
                    // More than 255 devices makes Convert.ToByte throw an OverflowException.
                    byNrOfRegDevices = Convert.ToByte(myXMLsettings.Devices.Length);

                    // Time sync values are only read for TK400 and PQI-DA, which matches the card
                    // check in FillInternalFromBinary. request_period stays 0 unless do_requests
                    // is exactly 1.
                    if (board_type == "TK400" || board_type == "PQI-DA")
                    {
                        synchronize = Convert.ToByte(myXMLsettings.TimesyncParams["synchronize"]);
                        sync_all_devices = Convert.ToByte(myXMLsettings.TimesyncParams["sync_all_devices"]);
                        if (Convert.ToByte(myXMLsettings.TimesyncParams["do_requests"]) == 1)
                            request_period = Convert.ToByte(myXMLsettings.TimesyncParams["request_period"]);
                        else
                            request_period = 0;
                    }

                    // These are running board offsets handed to each device in turn. They stay 0
                    // for boards other than the four listed.
                    ushort pDataPointStart = 0;
                    ushort pPrgFields = 0;

                    switch (board_type)
                    {
                        case "TK517":
                        case "TK509":
                            pDataPointStart = TK5xx_offset_aDataPoints;
                            pPrgFields = TK5xx_offset_aRegPrgFields;
                            break;
                        case "TK400":
                        case "PQI-DA":
                            pDataPointStart = TK400_offset_aDataPoints;
                            pPrgFields = TK400_offset_aRegPrgFields;
                            break;
                    }

                    // Each device receives the current data point offset, which then advances by
                    // its point count. With 3 points in device 0, device 1 starts 3 *
                    // length_DataPointItem later.
                    for (int i = 0; i < byNrOfRegDevices; i++)
                    {
                        aRegCfg[i].pDataPointStart = pDataPointStart;

                        // Short ids are padded on the left to three characters, so "7" becomes "
                        // 7". PadLeft does not shorten longer ids.
                        aRegCfg[i].dev_id = Encoding.ASCII.GetBytes(myXMLsettings.Devices[i].PadLeft(3, ' '));
                        // Per-device entries are keyed by id plus position, so id "7" at position
                        // 2 uses the key "72". A poll_type other than "0" or "1" leaves poll_type
                        // and pPrgFields at their previous values.
                        switch (Convert.ToString(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["poll_type"]))
                        {
                            case "0":
                                aRegCfg[i].poll_type = 0;
                                // Only poll_type 0 devices take the program field offset and
                                // advance it below. poll_type 1 devices get 0.
                                aRegCfg[i].pPrgFields = pPrgFields;
                                break;
                            case "1":
                                aRegCfg[i].poll_type = 1;
                                aRegCfg[i].pPrgFields = 0;
                                break;
                        }
                        aRegCfg[i].no_prg_fld = Convert.ToByte(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["no_prg_fld"]);

                        // poll_string is replaced only when the entry exists, otherwise it keeps
                        // its previous array.
                        if (((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["poll_string"] != null)
                            aRegCfg[i].poll_string = Encoding.ASCII.GetBytes(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["poll_string"].ToString());

                        aRegCfg[i].sim_bytes = Convert.ToByte(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["sim_bytes"]);
                        aRegCfg[i].sec_offset = Convert.ToByte(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["sec_offset"]);
                        aRegCfg[i].msec_offset = Convert.ToByte(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["msec_offset"]);

                        // The device's data point list is cast to Hashtable[]. A missing entry
                        // throws a NullReferenceException when Length is read.
                        aRegCfg[i].byNrOfDataPoints = Convert.ToByte(((Hashtable[])myXMLsettings.DevicesDatapoints[myXMLsettings.Devices[i] + i.ToString()]).Length);
                        // The total is added onto the field's current value, so it equals the sum
                        // of all device counts only if it starts at 0.
                        wTotalNrOfDataPoints += aRegCfg[i].byNrOfDataPoints;
                        pDataPointStart += Convert.ToUInt16(aRegCfg[i].byNrOfDataPoints * length_DataPointItem);
                        if (aRegCfg[i].poll_type == 0)
                            pPrgFields += Convert.ToUInt16(aRegCfg[i].no_prg_fld * length_RegPrgFieldItem);
                    }

                    // Plain commands fill the first slots. byNrOfRegCmds starts as their count and
                    // grows as collated commands are appended.
                    byNrOfRegCmds = (byte)myXMLsettings.DevicesCommands.Length;
                    int szCommandIndex = 0;
                    int szCmdArrayBufferIndex = 0;

                    // Command texts are packed back to back in szRegCmdsStringBuffer, each
                    // followed by a 0 byte. command records the board's buffer offset plus the
                    // start position. For "AB" then "CDE", the offsets are +0 and +3, and the next
                    // free position is 7.
                    foreach (Hashtable cmds in myXMLsettings.DevicesCommands)
                    {
                        switch (board_type)
                        {
                            case "TK517":
                            case "TK509":
                                // For board types not listed, command keeps its previous value,
                                // but the text is still stored.
                                aRegCmds[szCommandIndex].command = Convert.ToUInt16(TK5xx_offset_cmd_string_buffer + szCmdArrayBufferIndex);
                                break;
                            case "TK400":
                            case "PQI-DA":
                                aRegCmds[szCommandIndex].command = Convert.ToUInt16(TK400_offset_cmd_string_buffer + szCmdArrayBufferIndex);
                                break;
                        }
                        aRegCmds[szCommandIndex].out_type = Convert.ToUInt16(cmds["out_type"]);
                        aRegCmds[szCommandIndex].obj_idx = Convert.ToByte(cmds["obj_idx"]);
                        aRegCmds[szCommandIndex].ctrl_cod = Convert.ToUInt16(cmds["ctrl_cod"]);
                        aRegCmds[szCommandIndex].scale = Convert.ToSByte(cmds["scale"]);

                        // get a byte-array and copy this to a global byte-array
                        byte[] cmdBytes = Encoding.ASCII.GetBytes(Convert.ToString(cmds["command"]));
                        Array.Copy(cmdBytes, 0, szRegCmdsStringBuffer, szCmdArrayBufferIndex, cmdBytes.GetLength(0));
                        szCmdArrayBufferIndex += cmdBytes.GetLength(0);

                        // Append a 0 to terminate the string
                        byte[] szByteArray = new byte[1];
                        // A new one-byte array holds 0, so this writes the terminator at the
                        // current position. The post-increment then moves past it.
                        Array.Copy(szByteArray, 0, szRegCmdsStringBuffer, szCmdArrayBufferIndex++, szByteArray.GetLength(0));

                        szCommandIndex++;
                    }

                    // Collated commands are taken per device in device order and placed directly
                    // after the plain commands.
                    for (int i = 0; i < myXMLsettings.Devices.Length; i++)
                    {
                        Hashtable[] collatedCommands = (Hashtable[])myXMLsettings.DevicesCollatedCommands[myXMLsettings.Devices[i] + i.ToString()];
                        int szCollatedCmdIndex = 0;

                        foreach (Hashtable cmds in collatedCommands)
                        {
                            switch (board_type)
                            {
                                case "TK517":
                                case "TK509":
                                    // byNrOfRegCmds grows after each device, so the devices'
                                    // commands follow one another. With 2 plain commands and 3
                                    // collated ones for device 0, those use slots 2 to 4, and
                                    // device 1 starts at slot 5.
                                    aRegCmds[byNrOfRegCmds + szCollatedCmdIndex].command = Convert.ToUInt16(TK5xx_offset_cmd_string_buffer + szCmdArrayBufferIndex);
                                    break;
                                case "TK400":
                                case "PQI-DA":
                                    aRegCmds[byNrOfRegCmds + szCollatedCmdIndex].command = Convert.ToUInt16(TK400_offset_cmd_string_buffer + szCmdArrayBufferIndex);
                                    break;
                            }
                            aRegCmds[byNrOfRegCmds + szCollatedCmdIndex].out_type = Convert.ToUInt16(cmds["out_type"]);
                            aRegCmds[byNrOfRegCmds + szCollatedCmdIndex].obj_idx = Convert.ToByte(cmds["obj_idx"]);
                            aRegCmds[byNrOfRegCmds + szCollatedCmdIndex].ctrl_cod = Convert.ToUInt16(cmds["ctrl_cod"]);
                            aRegCmds[byNrOfRegCmds + szCollatedCmdIndex].scale = Convert.ToSByte(cmds["scale"]);

                            byte[] collatedCmdBytes = null;
                            byte[] cmdBytes = null;

                            // get a byte-array and copy this to a global byte-array
                            cmdBytes = Encoding.ASCII.GetBytes(Convert.ToString(cmds["command"]));

                            // begin: adding the device_id
                            byte[] devIdByte = null;
                            // The stored text is the device id without padding, followed by the
                            // command. For example "7" and "XY" give "7XY", then a 0 byte.
                            // Array.Resize on a null array creates a new array of the given
                            // length.
                            devIdByte = Encoding.ASCII.GetBytes(myXMLsettings.Devices[i]);
                            Array.Resize(ref collatedCmdBytes, devIdByte.Length + cmdBytes.Length);
                            Array.Copy(devIdByte, collatedCmdBytes, devIdByte.Length);
                            Array.Copy(cmdBytes, 0, collatedCmdBytes, devIdByte.Length, cmdBytes.Length);
                            // end: adding the device_id

                            // store the cmds_string into a global bytearray
                            Array.Copy(collatedCmdBytes, 0, szRegCmdsStringBuffer, szCmdArrayBufferIndex, collatedCmdBytes.GetLength(0));
                            szCmdArrayBufferIndex += collatedCmdBytes.GetLength(0);

                            // Append a 0 to terminate the string
                            byte[] szByteArray = new byte[1];
                            Array.Copy(szByteArray, 0, szRegCmdsStringBuffer, szCmdArrayBufferIndex++, szByteArray.GetLength(0));

                            szCollatedCmdIndex++;
                        }

                        // The count grows by this device's collated commands, which sets the base
                        // slot for the next device.
                        byNrOfRegCmds += (byte)collatedCommands.Length;
                    }

                    // Every program field starts as type 5 with pointer 0, so slots that are not
                    // filled below keep these values.
                    for (int i = 0; i < MAX_REG_PRG_FIELDS; i++)
                    {
                        aRegPrgFields[i].byRegDataType = 5;
                        aRegPrgFields[i].pDataPoint = 0;
                    }

                    int dataPointIndex = 0;
                    int prgFieldsIndex = 0;

                    // j is the global point index across all devices, while noPointIndex counts
                    // within the current device. Points are therefore stored in device order,
                    // which matches the pDataPointStart offsets computed above.
                    for (int i = 0; i < myXMLsettings.Devices.Length; i++)
                    {
                        Hashtable[] dataPoints = (Hashtable[])myXMLsettings.DevicesDatapoints[myXMLsettings.Devices[i] + i.ToString()];
                        int noPointIndex = 0;
                        int noPrgFieldsIndex = 0;

                        for (int j = dataPointIndex; j < dataPointIndex + dataPoints.Length; j++)
                        {
                            aDataPoints[j].obj_type = Convert.ToByte(dataPoints[noPointIndex]["obj_type"]);
                            aDataPoints[j].type = Convert.ToByte(dataPoints[noPointIndex]["type"]);
                            aDataPoints[j].obj_idx = Convert.ToUInt16(dataPoints[noPointIndex]["obj_idx"]);
                            aDataPoints[j].st_obj_gr = Convert.ToByte(dataPoints[noPointIndex]["st_obj_gr"]);
                            aDataPoints[j].st_def_var = Convert.ToByte(dataPoints[noPointIndex]["st_def_var"]);
                            aDataPoints[j].ev_obj_gr = Convert.ToByte(dataPoints[noPointIndex]["ev_obj_gr"]);
                            aDataPoints[j].ev_def_var = Convert.ToByte(dataPoints[noPointIndex]["ev_def_var"]);
                            aDataPoints[j].ev_class = Convert.ToByte(dataPoints[noPointIndex]["ev_class"]);

                            // InvariantCulture makes "0.5" parse with a dot as the decimal
                            // separator, whatever the system locale.
                            aDataPoints[j].deviat = float.Parse(dataPoints[noPointIndex]["deviat"].ToString(), CultureInfo.InvariantCulture);
                            aDataPoints[j].scale = float.Parse(dataPoints[noPointIndex]["scale"].ToString(), CultureInfo.InvariantCulture);

                            aDataPoints[j].offset = Convert.ToByte(dataPoints[noPointIndex]["offset"]);
                            aDataPoints[j].bit = Convert.ToByte(dataPoints[noPointIndex]["bit"]);

                            // poll_type( 0 = MRM, 1 = DRM ),
                            if (aRegCfg[i].poll_type == 0)
                            {
                                switch (board_type)
                                {
                                    case "TK517":
                                    case "TK509":
                                        // The field points at the board address of data point j.
                                        // For j = 4 that is the data point offset plus 4 *
                                        // length_DataPointItem.
                                        aRegPrgFields[prgFieldsIndex].pDataPoint = Convert.ToUInt16(TK5xx_offset_aDataPoints + j * length_DataPointItem);
                                        break;
                                    case "TK400":
                                    case "PQI-DA":
                                        aRegPrgFields[prgFieldsIndex].pDataPoint = Convert.ToUInt16(TK400_offset_aDataPoints + j * length_DataPointItem);
                                        break;
                                }
                                aRegPrgFields[prgFieldsIndex].p1_index = Convert.ToByte(dataPoints[noPointIndex]["p1_index"]);
                                // prgFieldsIndex runs across all devices, while noPrgFieldsIndex
                                // counts this device's fields, one per data point. The offsets
                                // assigned earlier advanced by no_prg_fld, so the two line up only
                                // when no_prg_fld equals the device's point count.
                                aRegPrgFields[prgFieldsIndex++].byRegDataType = Convert.ToByte(dataPoints[noPointIndex]["p1_reg_data_type"]);
                                noPrgFieldsIndex++;
                            }

                            noPointIndex++;
                        }

                        dataPointIndex += dataPoints.Length;

                        // Only this device's fields are sorted, starting at prgFieldsIndex -
                        // noPrgFieldsIndex. If device 0 wrote 3 fields and device 1 wrote 2,
                        // device 1's range starts at 3 with length 2. For poll_type 1 devices the
                        // range is empty.
                        Array.Sort(aRegPrgFields, prgFieldsIndex - noPrgFieldsIndex, noPrgFieldsIndex,
                                                            new TRegPrgFieldComparer());
                    }
                }
                catch (Exception DNPEx)
                {
                    // The method name and message are logged and Texts[329] is reported. Fields
                    // filled before the failure keep their new values.
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> " + DNPEx.Message, Log.eCategory.Error);
                    status.SetErrorStatus(Texts[329].Value);
                }
            }
        }
}
}
