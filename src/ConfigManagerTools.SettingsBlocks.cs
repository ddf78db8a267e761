/*
 * Converts a controller configuration between its in-memory form and an XMLsettings object made of
 * hashtables. The in-memory form is fixed-size fields, struct arrays and a shared command string
 * buffer. For the DNP block, CreateXMLFromInternal writes board, serial and protocol parameters
 * first. It then walks the device configs, giving each device its slice of the shared data-point
 * array by a running offset. Each command string is attached to every device whose name it starts
 * with, and commands matching no device go into a separate list. The IEC block constructors
 * allocate every fixed-size buffer before any data is loaded and then, depending on the
 * constructor, fill from XML, fill from binary, or keep the defaults. Exceptions are caught and
 * logged instead of thrown, so a failure leaves a partly filled object behind.
 */
using System;
using System.Collections;
using System.IO.Compression;
using System.Globalization;
using System.Reflection;
using System.Text;
using C1.C1Excel;
using PRIDALIN.JalviRel;

namespace PRIDALIN.JalviRel
{
	using Convert = System.Convert;
    using System.Globalization;
    using System.IO.Compression;

    /// <summary>
    /// Summary description for ConfigManagerTools.
    /// </summary>
    public partial class ConfigManagerTools
    {
        private partial class DNPSettingsBlock
        {
            /// <summary>
            /// Per-device register configuration: dev_id and poll_string are read as ASCII, and
            /// byNrOfDataPoints says how many consecutive entries of aDataPoints belong to this
            /// device. Being a struct, its array fields start null until the owner allocates them.
            /// </summary>
            public struct TRegCfg
            {
                public byte[] dev_id;
                public ushort poll_type;
                public byte[] poll_string;
                public byte no_prg_fld;
                public ushort pPrgFields;
                public byte sim_bytes;
                public byte sec_offset;
                public byte msec_offset;
                public byte byNrOfDataPoints;
                public ushort pDataPointStart;
            };

            /// <summary>
            /// One register command; entry i pairs with the i-th zero-separated string in
            /// szRegCmdsStringBuffer. scale is signed, so it can be written out as a negative
            /// number.
            /// </summary>
            public struct TRegCmd
            {
                public ushort out_type;
                public byte obj_idx;
                public ushort ctrl_cod;
                public sbyte scale;
                public ushort command;
            };


            /// <summary>
            /// One data point. Points are stored back to back for all devices, in device order, and
            /// located by a running offset rather than by a stored index.
            /// </summary>
            public struct TDataPoint
            {
                public byte obj_type;
                public byte type;
                public ushort obj_idx;
                public byte st_obj_gr;
                public byte st_def_var;
                public byte ev_obj_gr;
                public byte ev_def_var;
                public byte ev_class;
                public float deviat;
                public float scale;
                public byte offset;
                public byte bit;
                public byte p1_reg_data_type;
                public byte p1_index;
            };

            /// <summary>
            /// Register programming field; p1_index is the key TRegPrgFieldComparer sorts on.
            /// </summary>
            public struct TRegPrgField
            {
                public byte byRegDataType;
                public ushort pDataPoint;
                public byte p1_index;
            };

            /// <summary>
            /// Orders TRegPrgField values by p1_index in descending order, for non-generic sorts
            /// such as Array.Sort(array, comparer).
            /// </summary>
            public class TRegPrgFieldComparer : IComparer
            {
                public int Compare(Object x, Object y)
                {
                    // The larger index comes first: x.p1_index 5 against y.p1_index 3 returns -1,
                    // so 5 sorts before 3. Both arguments must be boxed TRegPrgField values,
                    // otherwise the cast throws InvalidCastException.
                    if (((TRegPrgField)x).p1_index > ((TRegPrgField)y).p1_index) return -1;
                    else if (((TRegPrgField)x).p1_index == ((TRegPrgField)y).p1_index) return 0;
                    else if (((TRegPrgField)x).p1_index < ((TRegPrgField)y).p1_index) return 1;
                    return 0;
                }
            }

            /// <summary>
            /// Rebuilds every section of cXMLSettings from this block's fields, creating a new
            /// hashtable or array for each section so earlier contents are dropped. All values are
            /// stored as strings.
            /// </summary>
            public void CreateXMLFromInternal(e_cards card_type, XMLsettings cXMLSettings)
            {
                // Any exception, such as an index past the end of aRegCfg, aDataPoints or the
                // split command strings, is caught and logged with this method's name. Sections
                // assigned before the failure stay in myXMLsettings.
                try
                {
                    Hashtable Node = null;
                    Hashtable[] Nodes = null;
                    // The object passed in is kept and filled in place, so the caller sees the
                    // result through its own reference.
                    myXMLsettings = cXMLSettings;

                    myXMLsettings.Info = new Hashtable();
                    Hashtable Info = myXMLsettings.Info;
                    // Only the date is filled in; the format gives eight digits, year first.
                    Info.Add("date", DateTime.Today.ToString("yyyyMMdd"));
                    Info.Add("time", "");
                    Info.Add("descr", "untitled");

                    myXMLsettings.Board = new Hashtable();
                    Hashtable BoardInfo = myXMLsettings.Board;
                    BoardInfo.Add("version", "");

                    myXMLsettings.BoardParams = new Hashtable();
                    Hashtable BoardParams = myXMLsettings.BoardParams;
                    switch (card_type)
                    {
                        // These two card types take a fixed frequency, with no check of the timer
                        // reload values.
                        case e_cards.tk400: BoardParams.Add("frequency", "18.432"); BoardInfo.Add("type", "TK400"); break;
                        case e_cards.tkdig: BoardParams.Add("frequency", "18.432"); BoardInfo.Add("type", "PQI-DA"); break;
                        // tk517 and tk509 share this branch. Both the board type and the frequency
                        // are chosen from the timer reload pair.
                        case e_cards.tk517:
                        case e_cards.tk509:
                            BoardInfo.Add("type", "TK5xx");
                            // The first Add uses a provisional type; a matching reload pair
                            // overwrites it through the indexer, because a second Add on "type"
                            // would throw. If neither pair matches, type stays "TK5xx" and no
                            // frequency key is written.
                            if ((tmo_reload_1ms == (ushort)e_timer_reload.tk5xx_18mhz_reload_1ms) && (tmo_reload_10ms == (ushort)e_timer_reload.tk5xx_18mhz_reload_10ms)) { BoardParams.Add("frequency", "18.432"); BoardInfo["type"] = "TK517"; }
                            else if ((tmo_reload_1ms == (ushort)e_timer_reload.tk5xx_11mhz_reload_1ms) && (tmo_reload_10ms == (ushort)e_timer_reload.tk5xx_11mhz_reload_10ms))
                            {
                                // With the 11 MHz reload pair, the card type decides the name.
                                // With the 18 MHz pair, both card types are reported as TK517.
                                if (card_type == e_cards.tk517) BoardInfo["type"] = "TK517"; else BoardInfo["type"] = "TK509";
                                BoardParams.Add("frequency", "11.0592");
                            }
                            break;
                        case e_cards.tk860: BoardInfo.Add("type", "TK860"); break;
                        case e_cards.tk885: BoardInfo.Add("type", "TK885"); break;
                        case e_cards.tko885: BoardInfo.Add("type", "TK885-1"); break;

                        // Unknown card types get an empty type and no frequency.
                        default: BoardInfo.Add("type", ""); break;
                    }

                    myXMLsettings.Software = new Hashtable();
                    Hashtable Software = myXMLsettings.Software;
                    // The whole ident array is decoded, so any zero bytes in it become '\0'
                    // characters in the string rather than ending it.
                    Software.Add("ident", Encoding.ASCII.GetString(ident));
                    Software.Add("application", "DNP3");

                    byte _hw_type = hw_type;
                    // hw_type 0 is written as 2 and 1 as 3. Any other value is written unchanged.
                    if (_hw_type == 0) _hw_type = 2;
                    else if (_hw_type == 1) _hw_type = 3;
                    BoardParams.Add("jumperless", _hw_type.ToString());

                    byte flags = flags6;
                    byte n = 0;
                    // Each line takes one bit of flags6 and shifts it to 0 or 1. Bit 0 is copied
                    // directly.
                    n = (byte)((flags & 0x01) >> 0); BoardParams.Add("com1__cts_inverted", n.ToString());
                    // Bits 3, 5 and 6 are stored inverted. For flags6 = 0x08, bit 3 is 1, ~1 & 1
                    // gives 0, and "0" is written.
                    n = (byte)((flags & 0x08) >> 3); n = (byte)(~n & 0x01); BoardParams.Add("com1_rs232_txd_inverted", n.ToString());
                    n = (byte)((flags & 0x10) >> 4); BoardParams.Add("com1_rs232_rxd_inverted", n.ToString());
                    n = (byte)((flags & 0x20) >> 5); n = (byte)(~n & 0x01); BoardParams.Add("com1_fibre_optics_inverted", n.ToString());
                    n = (byte)((flags & 0x40) >> 6); n = (byte)(~n & 0x01); BoardParams.Add("com1_rs485_activated", n.ToString());
                    // Bit 7 is copied directly.
                    n = (byte)((flags & 0x80) >> 7); BoardParams.Add("com1__rts_inverted", n.ToString());
                    // The terminator setting lives in bit 3 of the other flag byte, flags3.
                    flags = flags3;
                    n = (byte)((flags & 0x08) >> 3); BoardParams.Add("com1_rs485_terminator_activated", n.ToString());  
                
                    // Only one protocol is written, and its name is also the key of its parameter
                    // table below.
                    myXMLsettings.Protocols = new string[1] { "DNP3" };
                    string[] Types = myXMLsettings.Protocols;

                    myXMLsettings.ProtocolsParams = new Hashtable();
                    Hashtable ProtocolsParams = myXMLsettings.ProtocolsParams;
                    // The parameters go into a nested hashtable under the protocol name, which is
                    // why each line below casts ProtocolsParams[Types[0]] back to Hashtable.
                    ProtocolsParams.Add(Types[0], new Hashtable());

                    string baud = "";
                    // Several board-specific reload codes map to the same rate. If baud_dnp0
                    // matches no case, baud stays empty and is still written.
                    switch ((e_serial0_baud_dnp)baud_dnp0)
                    {
                        case e_serial0_baud_dnp.tk400_serial0_9600: baud = "9600"; break;
                        case e_serial0_baud_dnp.tk400_serial0_19200: baud = "19200"; break;
                        case e_serial0_baud_dnp.tk5xx_18mhz_serial0_9600: baud = "9600"; break;
                        case e_serial0_baud_dnp.tk5xx_18mhz_serial0_19200: baud = "19200"; break;
                        case e_serial0_baud_dnp.tk5xx_11mhz_serial0_9600: baud = "9600"; break;
                        case e_serial0_baud_dnp.tk5xx_11mhz_serial0_19200: baud = "19200"; break;
                    }
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("baud", baud);
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("led_time", led_time_0.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("link", link.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("permitted_source_addr", permitted_source_addr.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("interchar", interchar_dnp.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("tmout_after_interchar", tmout_after_interchar.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("time_till_reset", time_till_reset.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("rs485", rs485.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("max_al_fragment", max_al_fragment.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("max_al_rsp_size", max_al_rsp_size.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("req_cnf_master", req_cnf_master.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("al_cnf_tmo_10ms", al_cnf_tmo_10ms.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("al_rsp_repeat", al_rsp_repeat.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("select_tmo_10ms", select_tmo_10ms.ToString());
                    ((Hashtable)ProtocolsParams[Types[0]]).Add("ev_queue_size", ev_queue_size.ToString());

                    // A time sync section is produced only for tk400 and tkdig. For other cards
                    // TimesyncParams is not reassigned.
                    if ((card_type == e_cards.tk400) || (card_type == e_cards.tkdig))
                    {
                        myXMLsettings.TimesyncParams = new Hashtable();
                        Hashtable TimesyncParams = myXMLsettings.TimesyncParams;
                        TimesyncParams.Add("synchronize", synchronize.ToString());
                        TimesyncParams.Add("sync_all_devices", sync_all_devices.ToString());
                        TimesyncParams.Add("request_period", request_period.ToString());
                        // do_requests is derived, not stored: request_period 0 gives "0", and any
                        // other period, such as 60, gives "1".
                        if (request_period == 0) TimesyncParams.Add("do_requests", "0"); else TimesyncParams.Add("do_requests", "1");
                    }

                    myXMLsettings.CommonDevicesParams = new Hashtable();
                    Hashtable CommonDevicesParams = myXMLsettings.CommonDevicesParams;
                    baud = "";
                    // Same mapping as above for the device-side serial port, with the same
                    // fallback to empty for an unmatched code.
                    switch ((e_serial1_baud_dnp)baud_dev1)
                    {
                        case e_serial1_baud_dnp.tk400_serial1_38400: baud = "38400"; break;
                        case e_serial1_baud_dnp.tk400_serial1_57600: baud = "57600"; break;
                        case e_serial1_baud_dnp.tk5xx_18mhz_serial1_38400: baud = "38400"; break;
                        case e_serial1_baud_dnp.tk5xx_18mhz_serial1_57600: baud = "57600"; break;
                        case e_serial1_baud_dnp.tk5xx_11mhz_serial1_38400: baud = "38400"; break;
                        case e_serial1_baud_dnp.tk5xx_11mhz_serial1_57600: baud = "57600"; break;
                    }
                    CommonDevicesParams.Add("baud", baud);
                    CommonDevicesParams.Add("led_time", led_time_1.ToString());
                    CommonDevicesParams.Add("rx_tmo_10ms", rx_tmo_10ms.ToString());
                    CommonDevicesParams.Add("interchar", interchar_dev.ToString());
                    CommonDevicesParams.Add("sync_cycle", sync_cycle.ToString());
                    CommonDevicesParams.Add("cmd_repeat", cmd_repeat.ToString());
                    CommonDevicesParams.Add("tx_block", tx_block.ToString());

                    // One name per configured device. byNrOfRegDevices must not exceed
                    // aRegCfg.Length, or the loop below throws and the catch ends the export.
                    myXMLsettings.Devices = new string[byNrOfRegDevices];
                    string[] Names = myXMLsettings.Devices;

                    myXMLsettings.DevicesParams = new Hashtable();
                    Hashtable DevicesParams = myXMLsettings.DevicesParams;

                    myXMLsettings.DevicesDatapoints = new Hashtable();
                    Hashtable DevicesDatapoints = myXMLsettings.DevicesDatapoints;

                    myXMLsettings.DevicesCollatedCommands = new Hashtable();
                    Hashtable DevicesCollatedCommands = myXMLsettings.DevicesCollatedCommands;

                    // Running offset into aDataPoints. With 3 points on device 0 and 2 on device
                    // 1, device 0 reads entries 0 to 2 and device 1 reads entries 3 to 4.
                    int pDataPointStart = 0;
                    string cmdBufferText = "";
                    for (int regDevIdx = 0; regDevIdx < byNrOfRegDevices; regDevIdx++)
                    {
                        // dev_id is decoded whole, including any padding, so the raw name is used
                        // for the Names entry and the keys.
                        Names[regDevIdx] = Encoding.ASCII.GetString(aRegCfg[regDevIdx].dev_id);
                        Node = new Hashtable();
                        Node.Add("poll_type", aRegCfg[regDevIdx].poll_type.ToString());
                        string poll_string = "";
                        // Copies the poll string up to the first zero byte. The bytes
                        // 'A','B',0,'C' give "AB", and a buffer with no zero byte is copied whole.
                        for (int i = 0; i < aRegCfg[regDevIdx].poll_string.Length; i++)
                        {
                            if (aRegCfg[regDevIdx].poll_string[i] != 0) poll_string += Encoding.ASCII.GetString(aRegCfg[regDevIdx].poll_string, i, 1);
                            else
                            {
                                break;
                            }
                        }
                        Node.Add("poll_string", poll_string);
                        Node.Add("no_prg_fld", aRegCfg[regDevIdx].no_prg_fld.ToString());
                        Node.Add("sim_bytes", aRegCfg[regDevIdx].sim_bytes.ToString());
                        Node.Add("sec_offset", aRegCfg[regDevIdx].sec_offset.ToString());
                        Node.Add("msec_offset", aRegCfg[regDevIdx].msec_offset.ToString());
                        // The device index is appended to the key so that two devices with the
                        // same name cannot collide, since Hashtable.Add throws on a duplicate key.
                        // A device named "AB" at index 0 gets the key "AB0".
                        DevicesParams.Add(Names[regDevIdx] + regDevIdx, Node);

                        // Sized to the exact point count, so every slot is filled by the loop
                        // below.
                        Nodes = new Hashtable[aRegCfg[regDevIdx].byNrOfDataPoints];
                        int nr = 0;
                        // Reads the next byNrOfDataPoints entries from the running offset, while
                        // nr counts from 0 for this device's own array.
                        for (int point_ptr= pDataPointStart; point_ptr < aRegCfg[regDevIdx].byNrOfDataPoints + pDataPointStart; point_ptr++)
                        {
                            Node = new Hashtable();
                            Node.Add("obj_type", aDataPoints[point_ptr].obj_type.ToString());
                            Node.Add("type", aDataPoints[point_ptr].type.ToString());
                            Node.Add("obj_idx", aDataPoints[point_ptr].obj_idx.ToString());
                            Node.Add("st_obj_gr", aDataPoints[point_ptr].st_obj_gr.ToString());
                            Node.Add("st_def_var", aDataPoints[point_ptr].st_def_var.ToString());
                            Node.Add("ev_obj_gr", aDataPoints[point_ptr].ev_obj_gr.ToString());
                            Node.Add("ev_def_var", aDataPoints[point_ptr].ev_def_var.ToString());
                            Node.Add("ev_class", aDataPoints[point_ptr].ev_class.ToString());
                            Node.Add("offset", aDataPoints[point_ptr].offset.ToString());
                            Node.Add("bit", aDataPoints[point_ptr].bit.ToString());
                            // The float values are formatted with the invariant culture, so the
                            // decimal separator is '.' whatever the machine's regional settings.
                            Node.Add("deviat", aDataPoints[point_ptr].deviat.ToString(CultureInfo.InvariantCulture));
                            Node.Add("scale", aDataPoints[point_ptr].scale.ToString(CultureInfo.InvariantCulture));
                            Node.Add("p1_reg_data_type", aDataPoints[point_ptr].p1_reg_data_type.ToString());
                            Node.Add("p1_index", aDataPoints[point_ptr].p1_index.ToString());
                            Node.Add("descr", "");
                            Nodes[nr++] = Node;
                        }
                        // Advances the offset so the next device starts right after this device's
                        // points.
                        pDataPointStart += aRegCfg[regDevIdx].byNrOfDataPoints;
                        // The indexer is used here, so an existing key is replaced rather than
                        // causing an exception.
                        DevicesDatapoints[Names[regDevIdx] + regDevIdx] = Nodes;

                        Nodes = new Hashtable[0];
                        // Starts each device with a fresh empty array; the array stored for the
                        // previous device is left untouched.
                        cmdBufferText = Encoding.ASCII.GetString(szRegCmdsStringBuffer);
                        // The buffer holds zero-separated command strings, an empty command as an
                        // empty string, so string i is paired with aRegCmds[i].
                        string[] RegCmdStrings = cmdBufferText.Split(new char[] { '\0' }, StringSplitOptions.None);
                        // Only the first byNrOfRegCmds strings are examined. Any text after them
                        // in the buffer, such as trailing zero padding, is ignored.
                        for (int i = 0; i < byNrOfRegCmds; i++)
                        {
                            // Only spaces are trimmed. A dev_id of 'A','B',' ' becomes "AB" and
                            // matches commands that begin with "AB".
                            string devName = Names[regDevIdx].TrimStart(' ').TrimEnd(' ');
                            
                            // A command is attached to every device whose trimmed name it starts
                            // with, so one command can appear under more than one device.
                            if (RegCmdStrings[i].StartsWith(devName))
                            {
                                // Each match grows the array by one. Array.Resize allocates a new
                                // array and copies the old entries into it.
                                Array.Resize(ref Nodes, Nodes.Length + 1);
                                Node = new Hashtable();
                                Node.Add("out_type", aRegCmds[i].out_type.ToString());
                                Node.Add("obj_idx", aRegCmds[i].obj_idx.ToString());
                                Node.Add("ctrl_cod", aRegCmds[i].ctrl_cod.ToString());
                                Node.Add("scale", aRegCmds[i].scale.ToString());
                                // The device-name prefix is removed: with device "AB", the string
                                // "ABSET" is stored as command "SET".
                                Node.Add("command", RegCmdStrings[i].Substring(devName.Length));
                                Node.Add("descr", "");
                                Nodes[Nodes.Length - 1] = Node;
                            }
                        }
                        // Uses the same name-plus-index key as DevicesParams and
                        // DevicesDatapoints, so all three tables line up per device.
                        DevicesCollatedCommands[Names[regDevIdx] + regDevIdx] = Nodes;
                    }

                    // The buffer is split again for the pass that collects commands not owned by
                    // any device.
                    cmdBufferText = Encoding.ASCII.GetString(szRegCmdsStringBuffer);
                    string[] allRegCmdStrings = cmdBufferText.Split(new char[] { '\0' }, StringSplitOptions.None);
                    // Gives a fresh empty list without clearing the array already stored for the
                    // last device. If there were no devices, Nodes is still null here, and
                    // Array.Resize creates a new empty array.
                    Array.Resize(ref Nodes, 0);


                    // A command goes into the general list only if no device name is a prefix of
                    // it.
                    for (int i = 0; i < byNrOfRegCmds; i++)
                    {
                        bool found = false;
                        for (int regDevIdx = 0; regDevIdx < byNrOfRegDevices; regDevIdx++)
                        {
                            string devName = Names[regDevIdx].TrimStart(' ').TrimEnd(' ');

                            if (allRegCmdStrings[i].StartsWith(devName))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            Array.Resize(ref Nodes, Nodes.Length + 1);
                            Node = new Hashtable();
                            Node.Add("out_type", aRegCmds[i].out_type.ToString());
                            Node.Add("obj_idx", aRegCmds[i].obj_idx.ToString());
                            Node.Add("ctrl_cod", aRegCmds[i].ctrl_cod.ToString());
                            Node.Add("scale", aRegCmds[i].scale.ToString());
                            // Unlike the per-device lists, the command string is stored whole,
                            // since there is no device prefix to remove.
                            Node.Add("command", allRegCmdStrings[i]);
                            Node.Add("descr", "");
                            Nodes[Nodes.Length - 1] = Node;
                        }
                    }

                    // Leftover commands are stored once, for the whole board, instead of per
                    // device.
                    myXMLsettings.DevicesCommands = Nodes;
                }
                catch (Exception e) { log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error); }
            }
        }


        private partial class IECSettingsBlock
        {
            /// <summary>
            /// The XML settings object this block reads from or writes to. It is set only by the
            /// XML constructor.
            /// </summary>
            private XMLsettings myXMLsettings;
            /// <summary>
            /// Target for the error messages written by the constructors' catch blocks.
            /// </summary>
            private Log log;

            public byte[] ident;
            public byte blank;
            public byte[] date;
            public byte byEofChar;
            public ushort block_size;
            public byte iec_version;
            public byte[] generator_version;
            public ushort tmo_reload_1ms;
            public ushort tmo_reload_10ms;
            public ushort baud_iec0;
            public ushort baud_dev1;
            public byte led_time_0;
            public byte led_time_1;
            public byte rts;
            public byte pre_rts;
            public byte post_rts;
            public byte compatibility;
            public byte[] identification;
            public byte[] id_bytes;
            public byte link_adr_size;
            public ushort link;
            public byte asdu_2byte;
            public ushort asdu;
            public byte ioa_size;
            public byte einzel_use;
            public byte einzel_for_ack;
            public byte einzel;
            public ushort interchar_iec;
            public byte max_objects;
            public byte tmout_after_interchar;
            public byte direction;
            public byte secondary_ack_time;
            public byte primary_max_repeats;
            public byte iawd;
            public byte[] dial_string;
            public byte[] at_string;
            public byte dial_repeats;
            public ushort dial_pause;
            public ushort keep_conn_open;
            public ushort wait_conn_time;
            public byte balanced;
            public ushort time_till_tk70;
            public ushort time_till_reset;
            public byte rs485;
            public byte[] ioa_multi;
            public byte err_type_iec;
            public byte[] local_ip;
            public byte[] remote_ip;
            public byte[] gateway_ip;
            public byte[] subnet_mask;
            public ushort port;
            public ushort udp_port;
            public byte master;
            public byte tcp_led_time;
            public byte use_orig;
            public byte reject_unknown_addr;
            public byte synchronize;
            public byte sync_all_devices;
            public byte rx_tmo_10ms;
            public byte interchar_dev;
            public byte sync_cycle;
            public byte cmd_repeat;
            public byte tmout_after_answer;
            public byte msec_round_down;
            public ushort time_left_sel;
            public ushort time_cyc_send;
            public ushort time_stop_enquire;
            public byte converter_type;
            public byte flags6;
            public byte flags3;
            public byte byNrOfRegDevices;

            /// <summary>
            /// Fixed at eight device slots by every constructor; byNrOfRegDevices says how many of
            /// them are used.
            /// </summary>
            public TRegCfg[] aRegCfg;

            public byte byNrOfRegCmds;

            public TRegCmd[] aRegCmds;
            /// <summary>
            /// Field initializers run before any constructor body, so this bound already holds 128
            /// when the constructors size aRegCmds with it.
            /// </summary>
            public int MAX_REG_CMDS = 128; // maximale Anzahl von Registercommands

            public TErrorPack[] conv_err;
            public ushort wTotalNrOfDataPoints;
            public TDataPoint[] aDataPoints;
            /// <summary>
            /// Sizes aDataPoints; wTotalNrOfDataPoints counts how many entries are in use.
            /// </summary>
            public int MAX_DATA_POINTS = 256;

            public TRegPrgField[] aRegPrgFields;
            public int MAX_REG_PRG_FIELDS = 256; // maximale Anzahl von Register-Programmierfeldern

            public byte[] szRegCmdsStringBuffer;
            /// <summary>
            /// Sizes szRegCmdsStringBuffer, which holds all command strings back to back, separated
            /// by zero bytes.
            /// </summary>
            public int CMD_STRING_BUFFER_SIZE = 1536;
            /// <summary>
            /// Three-dimensional table sized by the Index.IdxBin32 bounds: one dimension per
            /// device, per index and per bit.
            /// </summary>
            public ushort[, , ] aParBin32;
            public string StringBuffer;


            /// <summary>
            /// Language texts for user-facing messages, kept from whichever constructor ran.
            /// </summary>
            private LangItems Texts = null;

            /// <summary>
            /// Builds the block from XML settings. Every array is allocated before
            /// FillInternalFromXML runs, since filling writes into these fixed-size buffers.
            /// </summary>
            public IECSettingsBlock(TaskStatus status, XMLsettings cXMLsettings, LangItems texts, bool isCSO, Log _log)
            {
                try
                {
                    log = _log;
					Texts = texts;
                    myXMLsettings = cXMLsettings;
                    // Allocating every buffer up front gives each field its fixed binary size even
                    // when the loaded data leaves parts of it untouched.
                    ident = new byte[30];
                    blank = 0;
                    // Today's date as eight ASCII bytes: two-digit day, month and year separated
                    // by dots.
                    date = System.Text.Encoding.ASCII.GetBytes(DateTime.Today.ToString("dd.MM.yy"));
                    byEofChar = 0x1A;
                    generator_version = new byte[2];
                    identification = new byte[8];
                    id_bytes = new byte[4];
                    dial_string = new byte[20];
                    at_string = new byte[80];
                    ioa_multi = new byte[3];
                    aRegCfg = new TRegCfg[8];
                    aRegCmds = new TRegCmd[MAX_REG_CMDS];
                    local_ip = new byte[4];
                    // isCSO changes two things: the generator version becomes 2.0 instead of 1.0,
                    // and remote_ip holds 24 bytes instead of 4.
                    if (isCSO)
                    {
                        generator_version[0] = 2;
                        generator_version[1] = 0;
                        remote_ip = new byte[24];
                    }
                    else
                    {
                        generator_version[0] = 1;
                        generator_version[1] = 0;
                        remote_ip = new byte[4];
                    }
                    gateway_ip = new byte[4];
                    subnet_mask = new byte[4];

                    // aRegCmds is an array of structs, so assigning through aRegCmds[i] changes
                    // the stored element itself rather than a copy.
                    for (int i = 0; i < MAX_REG_CMDS; i++)
                    {
                        aRegCmds[i].ioa = new byte[3];
                    }
                    aDataPoints = new TDataPoint[MAX_DATA_POINTS];
                    for (int i = 0; i < MAX_DATA_POINTS; i++)
                    {
                        aDataPoints[i].ioa = new byte[3];
                    }
                    

                    aRegPrgFields = new TRegPrgField[MAX_REG_PRG_FIELDS];

                    szRegCmdsStringBuffer = new byte[CMD_STRING_BUFFER_SIZE];

                    // All eight device slots get their nested buffers, including one error pack
                    // per register, each with its own 3-byte errIECIA.
                    for (int i = 0; i < 8; i++)
                    {
                        aRegCfg[i].dev_id = new byte[3];
                        aRegCfg[i].poll_string = new byte[24];
                        aRegCfg[i].reg_stat = new TErrorPack[(int)DevReg.INDEX_DEV_NR_OF_REGS];
                        for (int j = 0; j < (int)DevReg.INDEX_DEV_NR_OF_REGS; j++)
                        {
                            aRegCfg[i].reg_stat[j].errIECIA = new byte[3];
                        }
                    }
                    // conv_err has 33 entries, each given a 3-byte errIECIA buffer, the same as
                    // the per-register packs.
                    conv_err = new TErrorPack[33];
                    for (int i = 0; i < 33; i++)
                    {
                        conv_err[i].errIECIA = new byte[3];
                    }
                    // Allocated here so the fill methods can index it directly.
                    aParBin32 = new ushort[(int)Index.IdxBin32.MaxIdxBin32Dev, (int)Index.IdxBin32.MaxIdxBin32, (int)Index.IdxBin32.MaxIdxBit32];
                    wTotalNrOfDataPoints = 0;
                    // Defaults applied before filling; values read from XML or binary data can
                    // overwrite them.
                    time_till_tk70 = 1000;
                    rs485 = 1;
                    // Runs last, after all allocation and defaults. An exception from the fill is
                    // logged, and the block is left partly filled.
                    FillInternalFromXML(status);
                }
                catch (Exception e) { log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error); }
            }


            /// <summary>
            /// Builds the block from a binary image. It always uses generator version 1.0 and
            /// 4-byte IP buffers, whatever the image contains.
            /// </summary>
            public IECSettingsBlock(TaskStatus status, byte[] BinaryData, LangItems texts, Log _log)
            {
                try
                {
                    log = _log;
                    Texts = texts;
                    ident = new byte[30];
                    blank = 0;
                    date = System.Text.Encoding.ASCII.GetBytes(DateTime.Today.ToString("dd.MM.yy"));
                    byEofChar = 0x1A;
                    generator_version = new byte[2];
                    generator_version[0] = 1;
                    generator_version[1] = 0;
                    identification = new byte[8];
                    id_bytes = new byte[4];
                    dial_string = new byte[20];
                    at_string = new byte[80];
                    ioa_multi = new byte[3];
                    aRegCfg = new TRegCfg[8];
                    aRegCmds = new TRegCmd[MAX_REG_CMDS];
                    local_ip = new byte[4];
                    remote_ip = new byte[4];
                    gateway_ip = new byte[4];
                    subnet_mask = new byte[4];

                    for (int i = 0; i < MAX_REG_CMDS; i++)
                    {
                        aRegCmds[i].ioa = new byte[3];
                    }
                    aDataPoints = new TDataPoint[MAX_DATA_POINTS];
                    for (int i = 0; i < MAX_DATA_POINTS; i++)
                    {
                        aDataPoints[i].ioa = new byte[3];
                    }
                    aRegPrgFields = new TRegPrgField[MAX_REG_PRG_FIELDS];

                    szRegCmdsStringBuffer = new byte[CMD_STRING_BUFFER_SIZE];
                    for (int i = 0; i < 8; i++)
                    {
                        aRegCfg[i].dev_id = new byte[3];
                        aRegCfg[i].poll_string = new byte[24];
                        aRegCfg[i].reg_stat = new TErrorPack[(int)DevReg.INDEX_DEV_NR_OF_REGS];
                        for (int j = 0; j < (int)DevReg.INDEX_DEV_NR_OF_REGS; j++)
                        {
                            aRegCfg[i].reg_stat[j].errIECIA = new byte[3];
                        }
                    }
                    conv_err = new TErrorPack[33];
                    for (int i = 0; i < 33; i++)
                    {
                        conv_err[i].errIECIA = new byte[3];
                    }
                    
                    aParBin32 = new ushort[(int)Index.IdxBin32.MaxIdxBin32Dev, (int)Index.IdxBin32.MaxIdxBin32, (int)Index.IdxBin32.MaxIdxBit32];
                    
                    wTotalNrOfDataPoints = 0;
                    time_till_tk70 = 1000;
                    rs485 = 1;
                    // Loads the binary image into the preallocated fields. RemoveAutomaticPoints
                    // runs only after this, because it works on the loaded data.
                    FillInternalFromBinary(status, BinaryData);
                    RemoveAutomaticPoints();
                }
                catch (Exception e) { log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error); }
            }

            /// <summary>
            /// Creates a block with buffers and defaults only and loads nothing. myXMLsettings
            /// stays unset.
            /// </summary>
            public IECSettingsBlock(LangItems texts, Log _log)
            {
                try
                {
                    log = _log;
                    Texts = texts;
                    ident = new byte[30];
                    blank = 0;
                    date = System.Text.Encoding.ASCII.GetBytes(DateTime.Today.ToString("dd.MM.yy"));
                    byEofChar = 0x1A;
                    generator_version = new byte[2];
                    generator_version[0] = 1;
                    generator_version[1] = 0;
                    identification = new byte[8];
                    id_bytes = new byte[4];
                    dial_string = new byte[20];
                    at_string = new byte[80];
                    ioa_multi = new byte[3];
                    aRegCfg = new TRegCfg[8];
                    aRegCmds = new TRegCmd[MAX_REG_CMDS];
                    local_ip = new byte[4];
                    remote_ip = new byte[4];
                    gateway_ip = new byte[4];
                    subnet_mask = new byte[4];

                    for (int i = 0; i < MAX_REG_CMDS; i++)
                    {
                        aRegCmds[i].ioa = new byte[3];
                    }
                    aDataPoints = new TDataPoint[MAX_DATA_POINTS];
                    for (int i = 0; i < MAX_DATA_POINTS; i++)
                    {
                        aDataPoints[i].ioa = new byte[3];
                    }
                    aRegPrgFields = new TRegPrgField[MAX_REG_PRG_FIELDS];

                    szRegCmdsStringBuffer = new byte[CMD_STRING_BUFFER_SIZE];
                    for (int i = 0; i < 8; i++)
                    {
                        aRegCfg[i].dev_id = new byte[3];
                        aRegCfg[i].poll_string = new byte[24];
                        aRegCfg[i].reg_stat = new TErrorPack[(int)DevReg.INDEX_DEV_NR_OF_REGS];
                        for (int j = 0; j < (int)DevReg.INDEX_DEV_NR_OF_REGS; j++)
                        {
                            aRegCfg[i].reg_stat[j].errIECIA = new byte[3];
                        }
                    }
                    conv_err = new TErrorPack[33];
                    for (int i = 0; i < 33; i++)
                    {
                        conv_err[i].errIECIA = new byte[3];
                    }
                    aParBin32 = new ushort[(int)Index.IdxBin32.MaxIdxBin32Dev, (int)Index.IdxBin32.MaxIdxBin32, (int)Index.IdxBin32.MaxIdxBit32];
                    wTotalNrOfDataPoints = 0;
                    time_till_tk70 = 1000;
                    rs485 = 1;
                }
                catch (Exception e) { log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error); }
            }
        }
    }
}
