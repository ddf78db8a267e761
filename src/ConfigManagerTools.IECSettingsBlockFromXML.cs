/*
 * Fills the fields of one IEC settings block from the parsed XML tables in myXMLsettings, for the
 * applications IEC101, IEC103 and CSO on several board types. It first reads the application and
 * board type and sets defaults. It then picks the block size and protocol version and derives the
 * serial flags, baud codes and timer reloads for the board. After that come the protocol, time
 * sync and network values. Outside CSO it also fills the converter error slots, the device
 * records, the command records with their shared string buffer, and the datapoint and program
 * field tables. Running offsets carry from one loop to the next, so the steps must keep this
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;

namespace PRIDALIN.JalviRel
{
    public partial class ConfigManagerTools
    {
        #region PRE-NEW_FW CODE - create config.bin
        partial class IECSettingsBlock
        {

            /// <summary>
            /// Returns true once every field for the chosen application has been written. Any
            /// exception returns false instead, after it is logged and an error is set on the
            /// status object. Fields written before the failure keep their new values, so a false
            /// result can leave the block half filled. Keys read through ToString() must exist,
            /// because a missing Hashtable key yields null. Keys read through Convert may be
            /// missing, since Convert turns a null object into 0.
            /// </summary>
            private bool FillInternalFromXML(TaskStatus status)
            {
                // The try also covers the explicit throw for an unknown application, so that case
                // ends as a false return as well.
                try
                {
                    //application
                    string application = myXMLsettings.Software["application"].ToString();
                    //hardware types
                    string type = myXMLsettings.Board["type"].ToString();

                    // get some 'random' parameters from XML file
                    string iec1_baud = "0";
                    // baud rate of the protocol, not used in CSO
                    if (application != "CSO")
                        iec1_baud = ((Hashtable)myXMLsettings.ProtocolsParams[application])["baud"].ToString();

                    // baud rate of the external device
                    string dev1_baud = myXMLsettings.CommonDevicesParams["baud"].ToString();

                    //
                    string frequency = "";
                    // frequency stays empty for TK400 and PQI-DA. Only the TK517/TK509 branch
                    // below reads it, and an empty value matches neither of its frequency cases.
                    if (type != "TK400" && type != "PQI-DA")
                    {
                        // not for TK400 and PQI-DA
                        frequency = myXMLsettings.BoardParams["frequency"].ToString();
                    }

                    //
                    // set some default values
                    tmo_reload_1ms = (ushort)e_timer_reload.tk5xx_11mhz_reload_1ms;
                    // These 11.0592 MHz reload values are the fallback. The TK400/PQI-DA branch
                    // and the 18.432 frequency case overwrite them, while TK8xx and board types
                    // with no case here keep them.
                    tmo_reload_10ms = (ushort)e_timer_reload.tk5xx_11mhz_reload_10ms;
                    //
                    flags6 = 0x68;
                    // The default 0x68 is what the jumperless TK517/TK509 formula below yields
                    // when every inversion setting is 0. The three inverted inputs then set bits
                    // 3, 5 and 6 (0x08 + 0x20 + 0x40).
                    flags3 = 0;

                    //
                    if (type == "TK400" || type == "PQI-DA")
                        //
                        converter_type = (byte)e_converter_type.e_conv_TK400; // TK400
                    else if (myXMLsettings.BoardParams["jumperless"].ToString() == "1")
                        //
                        converter_type = (byte)e_converter_type.e_conv_without_jumpers; // use TK8xx without jumpers
                    else
                        converter_type = (byte)e_converter_type.e_conv_with_jumpers; // TK8xx with jumpers

                    //
                    switch (application)
                    {
                        // For IEC101, "balanced" chooses the protocol version. "0" reports iec101
                        // and "1" reports iec102, and TK400/PQI-DA use their own block sizes. Any
                        // other value sets neither block_size nor iec_version.
                        case "IEC101":
                            {
                                //
                                switch (((Hashtable)myXMLsettings.ProtocolsParams["IEC101"])["balanced"].ToString())
                                {
                                    case "0":
                                        if (type == "TK400" || type == "PQI-DA")
                                            block_size = (ushort)e_iec_block_size.par_length_101_tk400;
                                        else
                                            block_size = (ushort)e_iec_block_size.par_length_101;
                                        iec_version = (byte)Index.VersionType.iec101;
                                        break;
                                    case "1":
                                        if (type == "TK400" || type == "PQI-DA")
                                            block_size = (ushort)e_iec_block_size.par_length_102_tk400;
                                        else
                                            block_size = (ushort)e_iec_block_size.par_length_102;
                                        iec_version = (byte)Index.VersionType.iec102;
                                        break;
                                }
                            }
                            break;
                        // IEC103 always reports the iec103 version, and only the block size
                        // depends on the board.
                        case "IEC103":
                            {
                                if (type != "TK400" && type != "PQI-DA")
                                    block_size = (ushort)e_iec_block_size.par_length_103;
                                else
                                    block_size = (ushort)e_iec_block_size.par_length_103_tk400;
                                iec_version = (byte)Index.VersionType.iec103;
                            }
                            break;
                        
                        // CSO uses one block size on every board and reports the iec101 version.
                        case "CSO":
                            {
                                block_size = (ushort)e_iec_block_size.par_length_cso;
                                iec_version = (byte)Index.VersionType.iec101;
                            }
                            break;

                        // Any other application, an empty one included, throws here. The catch
                        // below turns this into a false return.
                        default:
                            throw new ApplicationException(Texts[306].Value);
                    }

                    // some parameters have the same definition for 
                    // TK8xx, Z47A7 and Z47B9 boards
                    switch (type)
                    {
                        // TK8xx keeps the defaults set above. A board type not listed in this
                        // switch also changes nothing here.
                        case "TK8xx":
                            break;
                        // PQI-DA has no statements of its own, so it shares the TK400 handling.
                        case "PQI-DA":
                        case "TK400":

                            // These locals belong to the whole switch block, so the TK517/TK509
                            // section below assigns and reuses them.
                            byte CTSInvert = 0x00;
                            byte RS232TXDInvert = 0x00;
                            byte RS232RXDInvert = 0x00;
                            byte FiberOpticsInvert = 0x00;
                            byte RS485Active = 0x00;
                            byte RTSInvert = 0x00;
                            byte RS485Terminator = 0x00;
                            //
                            flags6 = 0x00;
                            flags3 = 0x00;
                            // On these boards every serial and timer value starts at zero. In CSO
                            // mode the block below is skipped, so those zeros are what gets
                            // written.
                            tmo_reload_1ms = 0x00;
                            tmo_reload_10ms = 0x00;
                            //
                            baud_iec0 = 0x00;
                            //
                            if (application != "CSO")
                            {
                                // Only bit 0 of each value is used below, so a setting of 2 counts
                                // as 0 and 3 counts as 1. A missing key converts to 0, and
                                // non-numeric text throws.
                                CTSInvert = Convert.ToByte(myXMLsettings.BoardParams["com1__cts_inverted"]);
                                RS232TXDInvert = Convert.ToByte(myXMLsettings.BoardParams["com1_rs232_txd_inverted"]);
                                RS232RXDInvert = Convert.ToByte(myXMLsettings.BoardParams["com1_rs232_rxd_inverted"]);
                                FiberOpticsInvert = Convert.ToByte(myXMLsettings.BoardParams["com1_fibre_optics_inverted"]);
                                RS485Active = Convert.ToByte(myXMLsettings.BoardParams["com1_rs485_activated"]);
                                RTSInvert = Convert.ToByte(myXMLsettings.BoardParams["com1__rts_inverted"]);
                                RS485Terminator = Convert.ToByte(myXMLsettings.BoardParams["com1_rs485_terminator_activated"]);
                                //
                                flags6 = Convert.ToByte((CTSInvert & 0x01) |
                                    ((~RS232TXDInvert & 0x01) << 3) |
                                    ((RS232RXDInvert & 0x01) << 4) |
                                    ((~FiberOpticsInvert & 0x01) << 5) |
                                    ((~RS485Active & 0x01) << 6) |
                                    ((RTSInvert & 0x01) << 7) |
                                    0x06 //RS232_V24
                                    );
                                // flags6 above packs the settings as follows: bit 0 is CTS, bit 3
                                // is TXD inverted, bit 4 is RXD, bit 5 is fiber inverted, bit 6 is
                                // RS485-active inverted and bit 7 is RTS, plus bits 1 and 2 from
                                // 0x06. With all inputs 0 it is 0x6E. flags3 holds the terminator
                                // in bit 3 and always sets bit 0, so a terminator of 1 gives 0x09.
                                flags3 = Convert.ToByte(((RS485Terminator & 0x01) << 3) | 0x01);
                                //
                                tmo_reload_1ms = (ushort)e_timer_reload.tk400_reload_1ms;
                                // These boards use only the 1 ms reload, and the 10 ms reload
                                // stays zero.
                                tmo_reload_10ms = 0x0000;
                                //
                                switch (iec1_baud)
                                {
                                    // This table stops at 19200. Any other protocol baud leaves
                                    // baud_iec0 at the 0 set above.
                                    case "1200": baud_iec0 = (ushort)e_serial0_baud_iec_tk400._1200; break;
                                    case "2400": baud_iec0 = (ushort)e_serial0_baud_iec_tk400._2400; break;
                                    case "4800": baud_iec0 = (ushort)e_serial0_baud_iec_tk400._4800; break;
                                    case "9600": baud_iec0 = (ushort)e_serial0_baud_iec_tk400._9600; break;
                                    case "19200": baud_iec0 = (ushort)e_serial0_baud_iec_tk400._19200; break;
                                }
                            }
                            //
                            switch (dev1_baud)
                            {
                                // This table runs from 2400 to 115200. Because baud_dev1 is not
                                // reset in this branch, 1200 or any unlisted value leaves it at
                                // whatever it held before the call.
                                case "2400": baud_dev1 = (ushort)e_serial1_baud_iec_tk400._2400; break;
                                case "4800": baud_dev1 = (ushort)e_serial1_baud_iec_tk400._4800; break;
                                case "9600": baud_dev1 = (ushort)e_serial1_baud_iec_tk400._9600; break;
                                case "19200": baud_dev1 = (ushort)e_serial1_baud_iec_tk400._19200; break;
                                case "38400": baud_dev1 = (ushort)e_serial1_baud_iec_tk400._38400; break;
                                case "57600": baud_dev1 = (ushort)e_serial1_baud_iec_tk400._57600; break;
                                case "115200": baud_dev1 = (ushort)e_serial1_baud_iec_tk400._115200; break;
                            }
                            // This break also ends the CSO path on these boards, where only
                            // baud_dev1 was derived from XML.
                            break;

                        // TK517 and TK509 share one handling, driven by the jumperless flag and
                        // the board frequency.
                        case "TK517":
                        case "TK509":
                            {
                                // Only jumperless boards take their line flags from XML. Boards
                                // with jumpers keep flags6 at 0x68 and flags3 at 0.
                                if (myXMLsettings.BoardParams["jumperless"].ToString() == "1")
                                {
                                    //
                                    CTSInvert = Convert.ToByte(myXMLsettings.BoardParams["com1__cts_inverted"]);
                                    RS232TXDInvert = Convert.ToByte(myXMLsettings.BoardParams["com1_rs232_txd_inverted"]);
                                    RS232RXDInvert = Convert.ToByte(myXMLsettings.BoardParams["com1_rs232_rxd_inverted"]);
                                    FiberOpticsInvert = Convert.ToByte(myXMLsettings.BoardParams["com1_fibre_optics_inverted"]);
                                    RS485Active = Convert.ToByte(myXMLsettings.BoardParams["com1_rs485_activated"]);
                                    RTSInvert = Convert.ToByte(myXMLsettings.BoardParams["com1__rts_inverted"]);
                                    RS485Terminator = Convert.ToByte(myXMLsettings.BoardParams["com1_rs485_terminator_activated"]);
                                    //
                                    flags6 = Convert.ToByte((CTSInvert & 0x01) |
                                        ((~RS232TXDInvert & 0x01) << 3) |
                                        ((RS232RXDInvert & 0x01) << 4) |
                                        ((~FiberOpticsInvert & 0x01) << 5) |
                                        ((~RS485Active & 0x01) << 6) |
                                        ((RTSInvert & 0x01) << 7)
                                        );
                                    // The bit layout matches the TK400 one, but without the 0x06
                                    // bits in flags6 and without bit 0 in flags3. All inputs 0
                                    // give flags6 0x68, and a terminator of 1 gives flags3 0x08.
                                    flags3 = Convert.ToByte((RS485Terminator & 0x01) << 3);
                                }
                                // need to modify the default values?
                                switch (frequency)
                                {
                                    //
                                    case "11.0592":
                                        // At 11.0592 MHz the reload defaults already fit, so only
                                        // the baud codes are set. Both tables cover 1200 to 57600,
                                        // and any other value leaves the field unchanged.
                                        switch (iec1_baud)
                                        {
                                            case "1200": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_11mhz._1200; break;
                                            case "2400": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_11mhz._2400; break;
                                            case "4800": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_11mhz._4800; break;
                                            case "9600": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_11mhz._9600; break;
                                            case "19200": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_11mhz._19200; break;
                                            case "38400": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_11mhz._38400; break;
                                            case "57600": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_11mhz._57600; break;
                                        }
                                        switch (dev1_baud)
                                        {
                                            case "1200": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_11mhz._1200; break;
                                            case "2400": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_11mhz._2400; break;
                                            case "4800": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_11mhz._4800; break;
                                            case "9600": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_11mhz._9600; break;
                                            case "19200": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_11mhz._19200; break;
                                            case "38400": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_11mhz._38400; break;
                                            case "57600": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_11mhz._57600; break;
                                        }
                                        break;
                                    //
                                    case "18.432":
                                        // At 18.432 MHz the timer reloads change as well as the
                                        // baud codes. Any other frequency text sets none of these
                                        // four fields.
                                        tmo_reload_1ms = (ushort)e_timer_reload.tk5xx_18mhz_reload_1ms;
                                        tmo_reload_10ms = (ushort)e_timer_reload.tk5xx_18mhz_reload_10ms;
                                        switch (iec1_baud)
                                        {
                                            case "1200": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_18mhz._1200; break;
                                            case "2400": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_18mhz._2400; break;
                                            case "4800": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_18mhz._4800; break;
                                            case "9600": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_18mhz._9600; break;
                                            case "19200": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_18mhz._19200; break;
                                            case "38400": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_18mhz._38400; break;
                                            case "57600": baud_iec0 = (ushort)e_serial0_baud_iec_tk5xx_18mhz._57600; break;
                                        }
                                        switch (dev1_baud)
                                        {
                                            case "1200": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_18mhz._1200; break;
                                            case "2400": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_18mhz._2400; break;
                                            case "4800": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_18mhz._4800; break;
                                            case "9600": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_18mhz._9600; break;
                                            case "19200": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_18mhz._19200; break;
                                            case "38400": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_18mhz._38400; break;
                                            case "57600": baud_dev1 = (ushort)e_serial1_baud_iec_tk5xx_18mhz._57600; break;
                                        }
                                        break;
                                }
                                // This break leaves the TK517/TK509 section. The values read from
                                // here on apply to every board.
                                break;
                            }//case TK517, TK509
                    }//switch (type)

                    //
                    // values for all boards

                    //identify configuration, write with read command
                    if (myXMLsettings.Software["ident"] != null)
                        ident = System.Text.Encoding.ASCII.GetBytes(myXMLsettings.Software["ident"].ToString());
                    //
                    if (application == "CSO")
                    {
                        // In CSO mode the protocol timing, link and address values are zeroed.
                        // Only the device LED time is taken from the XML.
                        led_time_0 = 0;
                        led_time_1 = Convert.ToByte(myXMLsettings.CommonDevicesParams["led_time"]);
                        rts = 0;
                        pre_rts = 0;
                        post_rts = 0;
                        link = 0;
                        asdu = 0;
                        // for unbalanced slave
                        interchar_iec = 0;
                        tmout_after_interchar = 0;
                        // This values will not be saved to the final file because of COT of CSO status >0 
                        // They should have been setted already in IECSettingsForm.cs
                        string[] ioa_multi_zero = { "0", "0", "0" };
                        // The zero values are converted from literal strings, so all three
                        // ioa_multi bytes end up 0.
                        ioa_multi[0] = Convert.ToByte(ioa_multi_zero[0]);
                        ioa_multi[1] = Convert.ToByte(ioa_multi_zero[1]);
                        ioa_multi[2] = Convert.ToByte(ioa_multi_zero[2]);
                    }
                    else
                    {
                        //
                        led_time_0 = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["led_time"]);
                        led_time_1 = Convert.ToByte(myXMLsettings.CommonDevicesParams["led_time"]);
                        // Each value comes from the protocol table named by the application. A
                        // missing key converts to 0, and a value out of range for the target type
                        // throws.
                        rts = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["rts"]);
                        pre_rts = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["pre_rts"]);
                        post_rts = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["post_rts"]);
                        link = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[application])["link"]);
                        asdu = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[application])["asdu"]);
                        // for unbalanced slave
                        interchar_iec = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[application])["interchar"]);
                        tmout_after_interchar = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["tmout_after_interchar"]);
                        //
                        int i = 0;
                        // ioa_multi is '/'-separated and empty parts are dropped. The parts are
                        // written left-aligned from index 0, so "1/2" sets [0]=1 and [1]=2 and
                        // leaves [2] untouched. The IOA fields further down are right-aligned
                        // instead.
                        string[] arr = ((Hashtable)myXMLsettings.ProtocolsParams[application])["ioa_multi"].ToString().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string item in arr)
                        {
                            // More parts than ioa_multi holds runs past its end and throws, which
                            // ends in a false return.
                            ioa_multi[i++] = Convert.ToByte(item);
                        }
                        //
                        if (application == "IEC101")
                        {
                            //01.06.2020 added
                            use_orig = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["use_originator"]);
                            // These two flags are read only for IEC101, and other applications
                            // leave them unchanged.
                            reject_unknown_addr = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["reject_unknown_addr"]);
                        }
                    }

                    //
                    if ((type == "TK400" || type == "PQI-DA") && (application != "CSO"))
                    {
                        //01.06.2020 added for timesync
                        synchronize = Convert.ToByte(myXMLsettings.TimesyncParams["synchronize"]);
                        // Time sync settings are read only for TK400/PQI-DA outside CSO.
                        sync_all_devices = Convert.ToByte(myXMLsettings.TimesyncParams["sync_all_devices"]);
                    }

                    // more values from XML
                    if (application == "IEC101")
                    {
                        // The link layer and dial-up values below exist only for IEC101. The else
                        // branch writes fixed values for IEC103 and CSO.
                        link_adr_size = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["link_adr_size"]);
                        asdu_2byte = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["asdu_2byte"]);
                        ioa_size = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["ioa_size"]);
                        einzel_use = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["einzel_use"]);
                        einzel_for_ack = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["einzel_for_ack"]);
                        // einzel is parsed as hexadecimal, so "1F" gives 31.
                        einzel = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["einzel"].ToString(), 16);
                        max_objects = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["max_objects"]);
                        direction = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["direction"]);
                        //
                        secondary_ack_time = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["secondary_ack_time"]);
                        iawd = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["iawd"]);
                        //
                        if (((Hashtable)myXMLsettings.ProtocolsParams[application])["dial_string"] != null)
                            dial_string = System.Text.Encoding.ASCII.GetBytes(((Hashtable)myXMLsettings.ProtocolsParams[application])["dial_string"].ToString());
                        // dial_string and at_string are replaced only when their key is present.
                        // Otherwise they keep their earlier contents.
                        if (((Hashtable)myXMLsettings.ProtocolsParams[application])["at_string"] != null)
                            at_string = System.Text.Encoding.ASCII.GetBytes(((Hashtable)myXMLsettings.ProtocolsParams[application])["at_string"].ToString());
                        dial_repeats = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["dial_repeats"]);
                        // These three times are stored as the XML value times 100, so "5" gives
                        // 500. The cast to ushort wraps above 655, so "656" gives 65600, which is
                        // stored as 64.
                        dial_pause = (ushort)(Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[application])["dial_pause"]) * 100);
                        keep_conn_open = (ushort)(Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[application])["keep_conn_open"]) * 100);
                        wait_conn_time = (ushort)(Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[application])["wait_conn_time"]) * 100);
                        //
                        balanced = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["balanced"]);
                        // time_till_reset is stored exactly as read, with no scaling.
                        time_till_reset = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[application])["time_till_reset"]);
                        primary_max_repeats = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["primary_max_repeats"]);
                        // Remove(0, 2) drops the first two characters, so "0x01" becomes "01" and
                        // then 1. A value shorter than two characters throws.
                        err_type_iec = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["err_type_iec"].ToString().Remove(0, 2));//result should be 01
                        //
                        // init again? 
                        compatibility = 0x00;
                        // IEC101 clears the compatibility and identification values, which only
                        // the IEC103 path below fills from XML.
                        identification = new byte[] { };
                        id_bytes[0] = 0;
                        id_bytes[1] = 0;
                        id_bytes[2] = 0;
                        id_bytes[3] = 0;
                    }
                    else
                    {
                        //
                        link_adr_size = 0x01;
                        asdu_2byte = 0x00;
                        ioa_size = 0x02;
                        //
                        einzel_use = 0x00;
                        einzel_for_ack = 0x00;
                        einzel = 0x00;
                        //
                        max_objects = 0x01;
                        direction = 0x00;
                        //
                        secondary_ack_time = 0x00;
                        iawd = 0x00;
                        //
                        dial_string = new byte[] { };
                        at_string = new byte[] { };
                        // These dial counters are stored as 1 directly, without the ×100 scaling
                        // that IEC101 applies to its XML values.
                        dial_repeats = 0x01;
                        dial_pause = 0x01;
                        keep_conn_open = 0x01;
                        wait_conn_time = 0x01;
                        //
                        balanced = 0x00;
                        time_till_reset = 0x0000;
                        err_type_iec = 0x01;
                        //
                        if (application == "CSO")
                        {
                            // CSO has no identification, so the string is empty and all four ID
                            // bytes are zero.
                            compatibility = 0x00;
                            //
                            identification = System.Text.Encoding.ASCII.GetBytes("");
                            id_bytes[0] = 0;
                            id_bytes[1] = 0;
                            id_bytes[2] = 0;
                            id_bytes[3] = 0;
                        }
                        else
                        {
                            // What reaches here is IEC103, the only application left that reads
                            // compatibility and identification from its table.
                            compatibility = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["compatibility"]);
                            //
                            if (((Hashtable)myXMLsettings.ProtocolsParams[application])["identification"] != null)
                            {
                                string id = ((Hashtable)myXMLsettings.ProtocolsParams[application])["identification"].ToString();
                                // The identification is padded with spaces to 8 characters, so
                                // "RTU1" becomes "RTU1" followed by four spaces. PadRight does not
                                // shorten, so a longer string is kept whole.
                                if (id.Length != 8)
                                    id = id.PadRight(8, ' ');
                                identification = System.Text.Encoding.ASCII.GetBytes(id);
                            }
                            // All four ID bytes are read without a presence check, so missing keys
                            // become 0.
                            id_bytes[0] = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["id_byte_0"]);
                            id_bytes[1] = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["id_byte_1"]);
                            id_bytes[2] = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["id_byte_2"]);
                            id_bytes[3] = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["id_byte_3"]);
                        }
                    }

                    //
                    if (type == "TK400" || type == "PQI-DA")
                    {
                        //
                        string net_section = "comserver";
                        // The network values come from the "comserver" table, except in CSO mode,
                        // which reads the "CSO" table.
                        if (application == "CSO")
                            net_section = "CSO";
                        string[] ipAdd;
                        string[] subMask;
                        if (application == "CSO")
                        {
                            ipAdd = ((Hashtable)myXMLsettings.ProtocolsParams[net_section])["local_ip"].ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                            subMask = ((Hashtable)myXMLsettings.ProtocolsParams[net_section])["subnet_mask"].ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        else
                        {
                            // A disabled comserver zeroes only the local IP and the mask. Its
                            // remote and gateway addresses are still read below and must still be
                            // valid dotted text.
                            if (((Hashtable)myXMLsettings.ProtocolsParams[net_section])["disabled"].ToString() == "1")
                            {
                                ipAdd = new string[] { "0", "0", "0", "0" };
                                subMask = new string[] { "0", "0", "0", "0" };
                            }
                            else
                            {
                                ipAdd = ((Hashtable)myXMLsettings.ProtocolsParams[net_section])["local_ip"].ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                                subMask = ((Hashtable)myXMLsettings.ProtocolsParams[net_section])["subnet_mask"].ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                            }
                        }
                        bool isCSOMultipleIP = false;
                        string[] remoteIp = null;
                        if (net_section == "CSO")
                        {
                            // A CSO table with a single remote_ip key is read like the comserver
                            // one. Without that key, the list in ProtocolsRemoteIPs supplies
                            // several addresses.
                            if (((Hashtable)myXMLsettings.ProtocolsParams[net_section]).ContainsKey("remote_ip"))
                                remoteIp = ((Hashtable)myXMLsettings.ProtocolsParams[net_section])["remote_ip"].ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                            else
                            {
                                isCSOMultipleIP = true;
                                string s = "";
                                foreach (string str in (string[])myXMLsettings.ProtocolsRemoteIPs[net_section])
                                    s += str + ".";
                                s.Trim(new char[] { '.' });
                                // RemoveEmptyEntries drops the empty part after the final dot, so
                                // only octet strings remain.
                                remoteIp = s.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                            }
                        }
                        else
                            remoteIp = ((Hashtable)myXMLsettings.ProtocolsParams[net_section])["remote_ip"].ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                        string[] gwIp = ((Hashtable)myXMLsettings.ProtocolsParams[net_section])["gateway_ip"].ToString().Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                        // Only the first four parts of each address are used. Fewer than four
                        // parts, or an octet above 255, throws.
                        for (int i = 0; i < 4; ++i)
                        {
                            //
                            local_ip[i] = Convert.ToByte(ipAdd[i]);
                            gateway_ip[i] = Convert.ToByte(gwIp[i]);
                            subnet_mask[i] = Convert.ToByte(subMask[i]);
                        }
                        if (isCSOMultipleIP == true)
                        {
                            // The multiple-address form fills 24 bytes, which is six addresses of
                            // four octets each. A list with fewer than 24 octets in total throws.
                            for (int i = 0; i < 24; ++i)
                                remote_ip[i] = Convert.ToByte(remoteIp[i]);
                        }
                        else
                        {
                            for (int i = 0; i < 4; ++i)
                                remote_ip[i] = Convert.ToByte(remoteIp[i]);
                        }

                        if (application == "CSO")
                        {
                            // In CSO mode the table supplies the refuse-second-connection setting,
                            // stored in master, along with separate TCP and UDP ports.
                            master = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[net_section])["refuse_second_connection"]);
                            port = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[net_section])["tcp_port"]);
                            udp_port = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[net_section])["udp_port"]);
                            // In CSO mode application and net_section are both "CSO", so this reads the
                            // same table as the lines above.
                            tcp_led_time = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[application])["tcp_led_time"]);
                        }
                        else
                        {
                            //
                            master = 0x00;
                            //
                            port = Convert.ToUInt16(((Hashtable)myXMLsettings.ProtocolsParams[net_section])["port"]);
                            // Outside CSO, master is fixed at 0 and the port comes from the "port"
                            // key. udp_port is not written on this path.
                            tcp_led_time = Convert.ToByte(((Hashtable)myXMLsettings.ProtocolsParams[net_section])["tcp_led_time"]);
                        }
                    }

                    //
                    rx_tmo_10ms = Convert.ToByte(myXMLsettings.CommonDevicesParams["rx_tmo_10ms"]);
                    //
                    interchar_dev = Convert.ToByte(myXMLsettings.CommonDevicesParams["interchar"]);
                    //
                    tmout_after_answer = Convert.ToByte(myXMLsettings.CommonDevicesParams["tx_block"]);

                    //
                    if (application == "CSO")
                    {
                        // CSO zeroes these timers and then returns at once. It skips the converter
                        // errors, devices, commands and datapoints, which keep their previous
                        // contents.
                        sync_cycle = 0;
                        cmd_repeat = 0;
                        msec_round_down = 0;
                        time_left_sel = 0;
                        time_cyc_send = 0;
                        time_stop_enquire = 0;
                        //
                        return true;
                    }
                    else
                    {
                        // sync_cycle, cmd_repeat and msec_round_down are stored as read.
                        sync_cycle = Convert.ToByte(myXMLsettings.CommonDevicesParams["sync_cycle"]);
                        cmd_repeat = Convert.ToByte(myXMLsettings.CommonDevicesParams["cmd_repeat"]);
                        msec_round_down = Convert.ToByte(myXMLsettings.CommonDevicesParams["msec_round_down"]);
                        //
                        time_left_sel = 3000;
                        // time_left_sel is fixed at 3000. The two XML times are scaled by 100 and
                        // wrap in the ushort cast in the same way as the dial times.
                        time_cyc_send = (ushort)(Convert.ToUInt16(myXMLsettings.CommonDevicesParams["time_cyc_send"]) * 100);
                        time_stop_enquire = (ushort)(Convert.ToUInt16(myXMLsettings.CommonDevicesParams["time_stop_enquire"]) * 100);
                        //
                        Hashtable[] conv_err_elems = myXMLsettings.ConverterErrors;
                        //
                        byte conv_err_count = 0;
                        // IEC103 fills two converter error entries and IEC101 fills nine.
                        if (application == "IEC103")
                            conv_err_count = 2;
                        else
                            conv_err_count = 9;
                        // ConverterErrors must have at least conv_err_count entries, or the
                        // indexing throws. Entries past that count are ignored.
                        for (int i = 0; i < conv_err_count; ++i)
                        {
                            //
                            string[] tmpErr = conv_err_elems[i]["address"].ToString().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            // An address with fewer than three parts is right-aligned into three
                            // parts with leading zeros, so "5/7" becomes {"0","5","7"}. With more
                            // than three parts, str is indexed at -1 and the method throws.
                            if (tmpErr.Length != 3)
                            {
                                //
                                string[] str = { "0", "0", "0" };
                                int j = 2;
                                for (int k = tmpErr.Length; k > 0; --k)
                                    str[j--] = tmpErr[k - 1];
                                Array.Resize(ref tmpErr, 3);
                                Array.Copy(str, tmpErr, 3);
                            }
                            //
                            string tmp = conv_err_elems[i]["id"].ToString();
                            // The multipoint entry always goes to slot 32 of conv_err.
                            if (tmp == "multipoint") // multipoint block error
                            {
                                byte j = 0;
                                foreach (string item in tmpErr)
                                {
                                    conv_err[32].errIECIA[j++] = Convert.ToByte(item);
                                }
                                if (conv_err_elems[i]["descr"] != null)
                                    conv_err[32].errTxt = conv_err_elems[i]["descr"].ToString();
                            }
                            else // single errors
                            {
                                // A numeric id n is stored in conv_err slot n + 15, so id "3"
                                // lands in slot 18.
                                UInt16 j = Convert.ToUInt16(tmp);
                                tmp = (j + 15).ToString(); // offset in configuration Struct.h

                                byte k = 0;
                                foreach (string item in tmpErr)
                                {
                                    conv_err[Convert.ToUInt16(tmp)].errIECIA[k++] = Convert.ToByte(item);
                                }
                                if (conv_err_elems[i]["descr"] != null)
                                    conv_err[Convert.ToUInt16(tmp)].errTxt = conv_err_elems[i]["descr"].ToString();
                            }
                        }
                        //
                        byNrOfRegDevices = Convert.ToByte(myXMLsettings.Devices.Length);
                        //
                        UInt16 nr_of_datapoints = 0;
                        // prg_field_offset is the next free slot in aRegPrgFields. The datapoint
                        // loop at the end advances it by each device's field count.
                        UInt16 prg_field_offset = 0;
                        // Every program field is reset to an INT32 type with no datapoint before
                        // the devices claim their slots.
                        for (int i = 0; i < MAX_REG_PRG_FIELDS; ++i)
                        {
                            aRegPrgFields[i].byRegDataType = (byte)REG_DATATYPES.REG_DATATYPE_INT32;
                            aRegPrgFields[i].pDataPoint = 0;
                        }
                        // MaxParBin32 marks an unused bit position. The datapoint loop later
                        // overwrites the positions of real bit datapoints with their datapoint
                        // index.
                        for (int i = 0; i < (int)Index.IdxBin32.MaxIdxBin32Dev; ++i)
                            for (int j = 0; j < (int)Index.IdxBin32.MaxIdxBin32; ++j)
                                for (int k = 0; k < (int)Index.IdxBin32.MaxIdxBit32; ++k)
                                    aParBin32[i, j, k] = (ushort)Index.IdxBin32.MaxParBin32;

                        // devices configuration
                        for (int i = 0; i < byNrOfRegDevices; ++i)
                        {
                            //
                            aRegCfg[i].dev_id = System.Text.Encoding.ASCII.GetBytes(myXMLsettings.Devices[i].PadLeft(3, ' '));
                            // Per-device tables are keyed by name plus index, for example "AB" at
                            // index 0 uses "AB0", so one name can appear twice. dev_id is
                            // left-padded to 3 characters.
                            // A device without a datapoint table has no points; the datapoint loop
                            // below skips it.
                            aRegCfg[i].byNrOfDataPoints = Convert.ToByte(((Hashtable[])myXMLsettings.DevicesDatapoints?[myXMLsettings.Devices[i] + i.ToString()])?.Length ?? 0);
                            //
                            aRegCfg[i].no_prg_fld = 0;
                            //
                            switch (Convert.ToString(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["poll_type"]))
                            {
                                // poll_type "0" selects standard polling and "1" selects a
                                // programmed poll string with pPrgFields set to 0. Any other value
                                // leaves poll_type as it was.
                                case "0": aRegCfg[i].poll_type = (byte)POLL_TYPES.INT_POLL_STANDARD; break;
                                case "1":
                                    //
                                    aRegCfg[i].poll_type = (byte)POLL_TYPES.INT_POLL_PRG_STRING;
                                    aRegCfg[i].pPrgFields = 0;
                                    break;
                            }
                            //
                            if (((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["poll_string"] != null)
                                aRegCfg[i].poll_string = System.Text.Encoding.ASCII.GetBytes(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["poll_string"].ToString());
                            // sim_bytes and the two time offsets convert to 0 when their keys are
                            // missing.
                            aRegCfg[i].sim_bytes = Convert.ToByte(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["sim_bytes"]);
                            //
                            aRegCfg[i].sec_offset = Convert.ToByte(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["sec_offset"]);
                            aRegCfg[i].msec_offset = Convert.ToByte(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["msec_offset"]);
                            //
                            if (application == "IEC101")
                                aRegCfg[i].template = 0;
                            else
                                aRegCfg[i].template = Convert.ToByte(((Hashtable)myXMLsettings.DevicesParams[myXMLsettings.Devices[i] + i.ToString()])["template"]);
                            //
                            aRegCfg[i].pDataPointStart = nr_of_datapoints;
                            // wTotalNrOfDataPoints is added to here, not assigned, so whatever
                            // value it held before the call is carried along.
                            wTotalNrOfDataPoints += aRegCfg[i].byNrOfDataPoints;
                            //
                            if (aRegCfg[i].poll_type == (byte)POLL_TYPES.INT_POLL_STANDARD)
                            {
                                // Only standard-poll devices advance nr_of_datapoints. For
                                // example, devices with 4 points (standard), 3 (string) and 2
                                // (standard) get pDataPointStart values of 0, 4 and 4.
                                nr_of_datapoints += aRegCfg[i].byNrOfDataPoints;
                                //
                                Hashtable[] reg_stat = (Hashtable[])myXMLsettings.DevicesErrors[myXMLsettings.Devices[i] + i.ToString()];

                                // Standard devices need a DevicesErrors table with at least
                                // INDEX_DEV_NR_OF_REGS entries, or the indexing throws.
                                // String-poll devices skip this block.
                                for (int j = 0; j < (int)DevReg.INDEX_DEV_NR_OF_REGS; ++j)
                                {
                                    //
                                    string[] tmpErr = reg_stat[j]["address"].ToString().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (tmpErr.Length != 3)
                                    {
                                        string[] str = { "0", "0", "0" };
                                        int k = 2;
                                        for (int l = tmpErr.Length; l > 0; --l)
                                            str[k--] = tmpErr[l - 1];
                                        Array.Resize(ref tmpErr, 3);
                                        Array.Copy(str, tmpErr, 3);
                                    }
                                    //

                                    string tmp2 = reg_stat[j]["id"].ToString();
                                    // A multipoint register error goes to slot 32, while a numeric
                                    // id is used directly as the reg_stat slot with no offset.
                                    if (tmp2 == "multipoint") // multipoint block error
                                    {
                                        byte k = 0;
                                        foreach (string item in tmpErr)
                                        {
                                            aRegCfg[i].reg_stat[32].errIECIA[k++] = Convert.ToByte(item);
                                        }
                                        if (reg_stat[j]["descr"] != null)
                                            aRegCfg[i].reg_stat[32].errTxt = reg_stat[j]["descr"].ToString();
                                    }
                                    else // single errors
                                    {
                                        // An id that is not a number makes ToUInt16 throw, which
                                        // ends in a false return.
                                        UInt16 l = Convert.ToUInt16(tmp2);
                                        //
                                        byte k = 0;
                                        foreach (string item in tmpErr)
                                        {
                                            aRegCfg[i].reg_stat[l].errIECIA[k++] = Convert.ToByte(item);
                                        }
                                        if (reg_stat[j]["descr"] != null)
                                            aRegCfg[i].reg_stat[l].errTxt = reg_stat[j]["descr"].ToString();
                                    }

                                }
                            }
                        }

                        // commands configuration 
                        //
                        byNrOfRegCmds = Convert.ToByte(myXMLsettings.DevicesCommands.Length);
                        //
                        UInt16 cmd_str_offset = 0;
                        // cmd_str_offset is the write position in szRegCmdsStringBuffer. It is
                        // shared with the collated command loop below, which continues from where
                        // this loop stops.
                        UInt16 cmd_idx = 0;
                        // devices specific command
                        foreach (Hashtable cmd in myXMLsettings.DevicesCommands)
                        {
                            // create the correct block for bool and analog commands
                            aRegCmds[cmd_idx].command = cmd_str_offset;
                            // Each command record points into the string buffer at its own offset,
                            // and out_type comes from control_code.
                            aRegCmds[cmd_idx].out_type = Convert.ToByte(cmd["control_code"]);
                            //
                            string[] tmpErr = cmd["ioa"].ToString().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            // The IOA gets the same left padding with zeros as the error
                            // addresses, so "9" becomes {"0","0","9"}.
                            if (tmpErr.Length != 3)
                            {
                                //
                                string[] str = { "0", "0", "0" };
                                int j = 2;
                                for (int k = tmpErr.Length; k > 0; --k)
                                    str[j--] = tmpErr[k - 1];
                                Array.Resize(ref tmpErr, 3);
                                Array.Copy(str, tmpErr, 3);
                            }
                            //

                            byte l = 0;
                            foreach (string item in tmpErr)
                            {
                                aRegCmds[cmd_idx].ioa[l++] = Convert.ToByte(item);
                            }
                            // scale_exp is signed, so negative exponents are allowed.
                            aRegCmds[cmd_idx].scale = Convert.ToSByte(cmd["scale_exp"]);
                            // For IEC101, value100 is multiplied by 10000, so 5 gives 50000.
                            if (application == "IEC101")
                                aRegCmds[cmd_idx].max = Convert.ToUInt32(cmd["value100"]) * 10000;
                            else
                                aRegCmds[cmd_idx].max = 0;
                            if (cmd["descr"] != null)
                                aRegCmds[cmd_idx].descr = cmd["descr"].ToString();
                            else
                                aRegCmds[cmd_idx].descr = "";
                            //
                            // A command without text is stored as an empty string.
                            byte[] tmp = new byte[0];
                            // Command strings are packed one after another with a zero byte after
                            // each. "ABC" at offset 0 fills bytes 0 to 3, and the next command
                            // starts at offset 4.
                            if (cmd["command_str"] != null)
                                tmp = System.Text.Encoding.ASCII.GetBytes(cmd["command_str"].ToString());
                            System.Array.Copy(tmp, 0, szRegCmdsStringBuffer, cmd_str_offset, tmp.GetLength(0));
                            cmd_str_offset += (UInt16)tmp.GetLength(0);
                            byte[] term = new byte[1];
                            // The terminator byte is copied from a new, zero-filled array, and the
                            // offset then moves past it.
                            System.Array.Copy(term, 0, szRegCmdsStringBuffer, cmd_str_offset++, 1);
                            //
                            cmd_idx++;
                        }


                        //

                        // second commands configurations
                        // no device specific structure ready
                        // so just list one appended to the structure
                        for (int j = 0; j < myXMLsettings.Devices.Length; j++)
                        {
                            // if non deactivated
                            if (myXMLsettings.DevicesCollatedCommands == null)
                                continue;
                            // check if there are items to check
                            if ((Hashtable[])myXMLsettings.DevicesCollatedCommands[myXMLsettings.Devices[j] + j.ToString()] == null)
                                continue;
                            //
                            Hashtable[] c_cmds = (Hashtable[])myXMLsettings.DevicesCollatedCommands[myXMLsettings.Devices[j] + j.ToString()];
                            //
                            UInt16 l2 = 0;// only names must be unique ...
                            // Collated commands are appended after the byNrOfRegCmds records
                            // already present. l2 counts within this device only.
                            foreach (Hashtable cmd in c_cmds)
                            {
                                // create the correct block for bool and analog commands
                                aRegCmds[byNrOfRegCmds + l2].command = cmd_str_offset;
                                aRegCmds[byNrOfRegCmds + l2].out_type = Convert.ToByte(cmd["control_code"]);
                                //
                                string[] tmpErr = cmd["ioa"].ToString().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                if (tmpErr.Length != 3)
                                {
                                    //
                                    string[] str = { "0", "0", "0" };
                                    int k = 2;
                                    for (int l = tmpErr.Length; l > 0; --l)
                                        str[k--] = tmpErr[l - 1];
                                    Array.Resize(ref tmpErr, 3);
                                    Array.Copy(str, tmpErr, 3);
                                }
                                //
                                byte m = 0;
                                foreach (string item in tmpErr)
                                {
                                    aRegCmds[byNrOfRegCmds + l2].ioa[m++] = Convert.ToByte(item);
                                }
                                aRegCmds[byNrOfRegCmds + l2].scale = Convert.ToSByte(cmd["scale_exp"]);
                                if (application == "IEC101")
                                    aRegCmds[byNrOfRegCmds + l2].max = Convert.ToUInt32(cmd["value100"]) * 10000;
                                else
                                    aRegCmds[byNrOfRegCmds + l2].max = 0;
                                if (cmd["descr"] != null)
                                    aRegCmds[byNrOfRegCmds + l2].descr = cmd["descr"].ToString();
                                else
                                    aRegCmds[byNrOfRegCmds + l2].descr = "";
                                //
                                byte[] tmp = null;
                                if (cmd["command_str"] != null)
                                {
                                    // prepare a string&device command
                                    byte[] cmdstr = null;
                                    cmdstr = System.Text.Encoding.ASCII.GetBytes(cmd["command_str"].ToString());
                                    byte[] devstr = null;
                                    devstr = System.Text.Encoding.ASCII.GetBytes(myXMLsettings.Devices[j]);
                                    // Array.Resize on a null array creates a new one of the given
                                    // length. That array then holds the device name followed by
                                    // the command text, so "X1" and "ON" give "X1ON".
                                    Array.Resize(ref tmp, devstr.Length + cmdstr.Length);
                                    Array.Copy(devstr, tmp, devstr.Length);
                                    Array.Copy(cmdstr, 0, tmp, devstr.Length, cmdstr.Length);
                                }
                                else
                                {
                                    // Without text, the device name alone keeps the command with
                                    // its device.
                                    tmp = System.Text.Encoding.ASCII.GetBytes(myXMLsettings.Devices[j]);
                                }
                                // Collated strings use the same packing as the device commands,
                                // each followed by a zero byte.
                                System.Array.Copy(tmp, 0, szRegCmdsStringBuffer, cmd_str_offset, tmp.GetLength(0));
                                cmd_str_offset += (UInt16)tmp.GetLength(0);
                                byte[] term = new byte[1];
                                // After each device, byNrOfRegCmds grows by that device's count,
                                // so the next device's collated commands are placed after these.
                                System.Array.Copy(term, 0, szRegCmdsStringBuffer, cmd_str_offset++, 1);
                                //
                                l2++;
                            }
                            //
                            // increase number of commands by device specific commands
                            byNrOfRegCmds += (byte)c_cmds.Length;
                        }

                        // datapoints configuration
                        //

                        UInt16 no_datapoints_of_all_devices = 0;
                        // field_idx and max_no_prg_fields track the program field slots claimed by
                        // the current device.
                        byte field_idx = 0;
                        byte max_no_prg_fields = 0;
                        // The devices are walked in the same order as the configuration loop, so i
                        // matches aRegCfg[i]. Devices without a datapoint table add no datapoints
                        // and no program fields.
                        for (int i = 0; i < myXMLsettings.Devices.Length; i++)
                        {
                            max_no_prg_fields = 0;
                            // if non deactivated
                            if (myXMLsettings.DevicesDatapoints == null)
                                continue;
                            // check if there are items to check
                            if ((Hashtable[])myXMLsettings.DevicesDatapoints[myXMLsettings.Devices[i] + i.ToString()] == null)
                                continue;
                            //
                            if (aRegCfg[i].poll_type == (byte)POLL_TYPES.INT_POLL_STANDARD)
                            {
                                // A standard device's block of program fields starts at
                                // prg_field_offset. Its first two slots are preset as INT16 with
                                // index 1 and INT8 with index 2.
                                aRegCfg[i].pPrgFields = prg_field_offset;
                                //
                                /* 2 init fields + the prgfields */
                                aRegPrgFields[prg_field_offset].byRegDataType = (byte)REG_DATATYPES.REG_DATATYPE_INT16;
                                aRegPrgFields[prg_field_offset].pDataPoint = 0;
                                aRegPrgFields[prg_field_offset].prg_idx_bin_32 = 0;
                                aRegPrgFields[prg_field_offset].p1_index = (byte)(1);
                                //
                                aRegPrgFields[prg_field_offset + 1].byRegDataType = (byte)REG_DATATYPES.REG_DATATYPE_INT8;
                                aRegPrgFields[prg_field_offset + 1].pDataPoint = 0;
                                aRegPrgFields[prg_field_offset + 1].prg_idx_bin_32 = 0;
                                aRegPrgFields[prg_field_offset + 1].p1_index = (byte)(2);
                            }
                            //
                            Hashtable[] pp = (Hashtable[])myXMLsettings.DevicesDatapoints[myXMLsettings.Devices[i] + i.ToString()];
                            // j is the global datapoint index across all devices, and k2 is the
                            // position within this device's table.
                            byte k2 = 0;
                            List<byte> p1 = new List<byte>();
                            for (int j = no_datapoints_of_all_devices; j < no_datapoints_of_all_devices + pp.Length; ++j)
                            {
                                aDataPoints[j].obj_type = Convert.ToByte(pp[k2]["obj_type"]);
                                aDataPoints[j].type = Convert.ToByte(pp[k2]["type"]);
                                //
                                string[] tmpErr = pp[k2]["ioa"].ToString().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                if (tmpErr.Length != 3)
                                {
                                    //
                                    string[] str = { "0", "0", "0" };
                                    int k = 2;
                                    for (int l = tmpErr.Length; l > 0; --l)
                                        str[k--] = tmpErr[l - 1];
                                    Array.Resize(ref tmpErr, 3);
                                    Array.Copy(str, tmpErr, 3);
                                }
                                //
                                byte l1 = 0;
                                foreach (string item in tmpErr)
                                {
                                    aDataPoints[j].ioa[l1++] = Convert.ToByte(item);
                                }
                                // converting deviat
                                string tmp = pp[k2]["deviat"].ToString();
                                // A decimal comma becomes a point before parsing, so "1,5" parses
                                // as 1.5.
                                if (tmp.Contains(","))
                                {
                                    tmp = tmp.Replace(",", ".");
                                }
                                // The text is shortened from its end until it parses. "12.5kV"
                                // ends as 12.5, and "1e3" ends as 1 because exponents are not
                                // allowed. An empty value makes Substring throw, which ends in a
                                // false return.
                                while (!float.TryParse(tmp, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out aDataPoints[j].deviat))
                                {
                                    tmp = tmp.Substring(0, tmp.Length - 1);
                                }
                                // converting scale
                                tmp = pp[k2]["scale"].ToString();
                                if (tmp.Contains(","))
                                {
                                    tmp = tmp.Replace(",", ".");
                                }
                                // scale is parsed the same way as deviat, with the same comma
                                // replacement and trailing trim.
                                while (!float.TryParse(tmp, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out aDataPoints[j].scale))
                                {
                                    tmp = tmp.Substring(0, tmp.Length - 1);
                                }
                                //
                                aDataPoints[j].offset = Convert.ToByte(pp[k2]["offset"]);
                                aDataPoints[j].bit = Convert.ToByte(pp[k2]["bit"]);
                                // The max value is stored times 10000, so 3 gives 30000.
                                aDataPoints[j].max_value = Convert.ToUInt32(pp[k2]["max"]) * 10000;
                                if (pp[k2]["descr"] != null)
                                    aDataPoints[j].description = pp[k2]["descr"].ToString();
                                else
                                    aDataPoints[j].description = "";
                                //
                                aDataPoints[j].p1_reg_data_type = Convert.ToByte(pp[k2]["p1_reg_data_type"]);
                                // p1_index is stored zero-based, so 1 becomes 0. A value of 0
                                // wraps to 255 in the byte cast, but such points are skipped by
                                // the check below.
                                aDataPoints[j].p1_index = (byte)(Convert.ToByte(pp[k2]["p1_index"]) - 1);
                                // Only the last decimal digit of idx_bin_32 is kept, so 23 gives
                                // 3.
                                aDataPoints[j].idx_bin_32 = Convert.ToByte(Convert.ToInt32(pp[k2]["idx_bin_32"]) % 10);
                                aDataPoints[j].idx_bit = Convert.ToByte(pp[k2]["idx_bit"]);
                                //
                                if (aRegCfg[i].poll_type == (byte)POLL_TYPES.INT_POLL_STANDARD && Convert.ToByte(pp[k2]["p1_index"]) != 0)
                                {
                                    //
                                    if (aDataPoints[j].p1_reg_data_type == (byte)REG_DATATYPES.REG_DATATYPE_BIT)
                                    {
                                        // aParBin32 records which datapoint occupies this device,
                                        // word and bit.
                                        aParBin32[i, aDataPoints[j].idx_bin_32, aDataPoints[j].idx_bit] = (UInt16)j;
                                        //
                                        if (!p1.Contains(Convert.ToByte(pp[k2]["p1_index"])))
                                        {
                                            //
                                            p1.Add(Convert.ToByte(pp[k2]["p1_index"]));
                                            //
                                            field_idx = (byte)(Convert.ToByte(pp[k2]["p1_index"]) - 1);
                                            // Only the first bit datapoint with a given p1_index
                                            // creates a program field. Later bits with the same
                                            // index only fill aParBin32.
                                            if (max_no_prg_fields < field_idx)
                                                max_no_prg_fields = field_idx;
                                            //
                                            aRegPrgFields[prg_field_offset + field_idx].p1_index = (byte)(Convert.ToByte(pp[k2]["p1_index"]) - 1);
                                            // prg_idx_bin_32 flattens device and word into one
                                            // index. Device 2, word 3 gives 3 + 2 × MaxIdxBin32.
                                            aRegPrgFields[prg_field_offset + field_idx].prg_idx_bin_32 = (byte)(aDataPoints[j].idx_bin_32 + (i * (int)Index.IdxBin32.MaxIdxBin32));
                                            aRegPrgFields[prg_field_offset + field_idx].pDataPoint = 0;
                                            aRegPrgFields[prg_field_offset + field_idx].byRegDataType = Convert.ToByte(pp[k2]["p1_reg_data_type"]);
                                        }
                                    }
                                    else
                                    {
                                        // A non-bit datapoint claims the slot for its p1_index
                                        // directly. A later point with the same index overwrites
                                        // it.
                                        field_idx = (byte)(Convert.ToByte(pp[k2]["p1_index"]) - 1);
                                        if (max_no_prg_fields < field_idx)
                                            max_no_prg_fields = field_idx;
                                        //
                                        aRegPrgFields[prg_field_offset + field_idx].prg_idx_bin_32 = 0;
                                        aRegPrgFields[prg_field_offset + field_idx].pDataPoint = (ushort)j;
                                        aRegPrgFields[prg_field_offset + field_idx].p1_index = (byte)(Convert.ToByte(pp[k2]["p1_index"]) - 1);
                                        aRegPrgFields[prg_field_offset + field_idx].byRegDataType = Convert.ToByte(pp[k2]["p1_reg_data_type"]);
                                    }
                                }
                                //
                                k2++;
                            }
                            //
                            no_datapoints_of_all_devices += (UInt16)pp.Length;
                            //
                            aRegCfg[i].no_prg_fld = (byte)(aRegCfg[i].poll_type == (byte)POLL_TYPES.INT_POLL_STANDARD ? max_no_prg_fields + 1 : 0);
                            // The field count is the highest zero-based index plus one, so a
                            // highest p1_index of 5 gives 5 fields and the next device starts five
                            // slots later. Devices that are not standard-poll claim no program
                            // fields.
                            prg_field_offset += aRegCfg[i].no_prg_fld;

                        }//for byNrOfRegDevices
                    }
                    //
                    return true;
                }
                catch (Exception expt)
                {
                    // The log entry holds the method name and the exception message.
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> " + expt.Message, Log.eCategory.Error);
                    // The user-facing status gets a fixed text entry rather than the exception
                    // message.
                    status.SetErrorStatus(Texts[329].Value);
                    return false;
                }
            }
        }
        #endregion
    }
}
