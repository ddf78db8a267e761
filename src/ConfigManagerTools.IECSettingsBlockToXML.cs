/*
 * Converts the raw fields of an IEC settings block into string-valued Hashtables on the
 * XMLsettings object passed in. These fields include the ident bytes, flag bytes, baud codes,
 * network bytes, per-device records, data points and a zero-separated command buffer. The method
 * first settles the card type and the protocol name (IEC101, IEC103 or CSO) from ident and
 * iec_version. It then fills, in order, the info, board, protocol, network, timesync,
 * common-device, converter-error and per-device sections, and ends with the commands that no
 * device claims. The protocol name decides which keys appear, and CSO returns right after the
 * common-device section. Any exception is logged rather than thrown, so the object can be left
 * partly filled.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Text;
using System.Runtime;
using System.Reflection;
using System.Security.Cryptography;
using System.Globalization;

namespace PRIDALIN.JalviRel {
	public partial class ConfigManagerTools {

		#region internalBoardData_IEC
				private partial class IECSettingsBlock
		{
			/// <summary>
			/// Fills cXMLSettings in place, and the caller reads the result through its own
			/// reference. card_type may be overridden from the ident text. Every section is a new
			/// Hashtable, so a second call replaces the earlier sections instead of merging into
			/// them.
			/// </summary>
			public void CreateXMLFromInternal(e_cards card_type, XMLsettings cXMLSettings)
			{
				// XMLh is a scratch table that is re-created for each entry before being stored.
				// strBaud is shared by the protocol baud lookup and the common-device baud lookup
				// further down.
				Hashtable XMLh = null;
				Hashtable [] conv_err_nodes = null;
				string begin_val;
				string strBaud = "";

				try
				{
					// The ident bytes are decoded as ASCII. Only when both markers are present
					// does the caller's card_type get replaced by PQI_DA, which then drives every
					// later switch on card_type.
					if (Encoding.ASCII.GetString(ident).Contains("COM SERVER ONLY"))
					{	// String from memory >> "...COM SERVER ONLY|PQI-DA_08.08.2011"
						if (Encoding.ASCII.GetString(ident).Contains("PQI-DA"))
						{
							card_type = e_cards.PQI_DA;
						}
					}

					// The shared field is set first because every later section is attached to it.
					myXMLsettings = cXMLSettings;

					/* Info */
					myXMLsettings.Info = new Hashtable();
					Hashtable XMLInfo = myXMLsettings.Info;
					XMLInfo.Add("date", DateTime.Today.ToString("yyyyMMdd"));	// used for configuration directory (and file name)
					XMLInfo.Add("time", ""); // no avail. clock -> insert dat after config has been read
					XMLInfo.Add("descr", "untitled");

					/* Board */
					myXMLsettings.Board = new Hashtable();
					Hashtable XMLh_Board = myXMLsettings.Board;
					XMLh_Board.Add("version", "");

					myXMLsettings.BoardParams = new Hashtable();
					Hashtable XMLh_BoardParams = myXMLsettings.BoardParams;
					// clock
					XMLh_BoardParams.Add("frequency", "");

					// For TK5xx cards, "type" is added as the generic "TK5xx" and then possibly
					// overwritten through the indexer. A second Add of "type" would throw on the
					// duplicate key. NONE and any unlisted value give an empty type.
					switch (card_type)	// ECS Type from Hardware Configuration
					{
						case e_cards.PQI_DA:	XMLh_Board.Add("type", "PQI-DA");	break;
						case e_cards.TK400:		XMLh_Board.Add("type", "TK400");	break;
						case e_cards.TK5xx_11:
						case e_cards.TK5xx_18:	XMLh_Board.Add("type", "TK5xx");	// will later differentiate
							// Both timer reload values must match one clock's pair. 18 MHz reloads
							// give TK517 at "18.432". 11 MHz reloads give TK517 or TK509,
							// depending on which TK5xx variant was passed, at "11.0592". Any other
							// pair keeps "TK5xx" and leaves frequency empty.
							if (tmo_reload_1ms == (ushort)e_timer_reload.tk5xx_18mhz_reload_1ms && tmo_reload_10ms == (ushort)e_timer_reload.tk5xx_18mhz_reload_10ms)
							{ XMLh_Board["type"] = "TK517"; XMLh_BoardParams["frequency"] = "18.432"; }
							else
							{
								if (tmo_reload_1ms == (ushort)e_timer_reload.tk5xx_11mhz_reload_1ms && tmo_reload_10ms == (ushort)e_timer_reload.tk5xx_11mhz_reload_10ms)
								{
									if (card_type == e_cards.TK5xx_18)
										XMLh_Board["type"] = "TK517";
									else
										XMLh_Board["type"] = "TK509";
									XMLh_BoardParams["frequency"] = "11.0592";
								}
							}
							break;
						case e_cards.TK860:		XMLh_Board.Add("type", "TK860");	break;
						case e_cards.TK885:		XMLh_Board.Add("type", "TK885");	break;
						case e_cards.TK885_1:	XMLh_Board.Add("type", "TK885-1");	break;
						default:				XMLh_Board.Add("type", "");		break;
					}

					myXMLsettings.Software = new Hashtable();
					Hashtable XMLh_SW = myXMLsettings.Software;
					XMLh_SW.Add("ident", Encoding.ASCII.GetString(ident));


					// The order of checks matters: IEC103 replaces the IEC101 default, and the CSO
					// marker in ident replaces either of them.
					string protocol_app = "IEC101";	// default TELEfeeder ECS
					if (iec_version == (byte)Index.VersionType.iec103)
						protocol_app = "IEC103";
					if (Encoding.ASCII.GetString(ident).Contains("COM SERVER ONLY"))
						protocol_app = "CSO";
					XMLh_SW.Add("application", protocol_app);


					// jumperless is "0" for converter_type 0x03 or 0x00 and "1" for every other
					// value.
					XMLh_BoardParams.Add("jumperless", (converter_type == 0x03) ? "0" : (converter_type == 0x00) ? "0" : "1");
					if (protocol_app != "CSO")
					{
						// Each key takes one bit of flags6. Bits 0, 4 and 7 are copied directly.
						// Bits 3, 5 and 6 are inverted, so a set bit yields "0". For example,
						// flags6 = 0x48 has bits 3 and 6 set, which gives txd_inverted "0",
						// rs485_activated "0", fibre_optics_inverted "1", and "0" for the cts, rxd
						// and rts keys.
						byte flag = flags6;
						byte res = (byte)(flag & 0x01);
						XMLh_BoardParams.Add("com1__cts_inverted", (res).ToString());

						res = (byte)((flag & 0x08) >> 3);
						res = (byte)((~res) & 0x01);
						XMLh_BoardParams.Add("com1_rs232_txd_inverted", (res).ToString());

						res = (byte)((flag & 0x10) >> 4);
						XMLh_BoardParams.Add("com1_rs232_rxd_inverted", (res).ToString());

						res = (byte)((flag & 0x20) >> 5);
						res = (byte)((~res) & 0x01);
						XMLh_BoardParams.Add("com1_fibre_optics_inverted", (res).ToString());

						res = (byte)((flag & 0x40) >> 6);
						res = (byte)((~res) & 0x01);
						XMLh_BoardParams.Add("com1_rs485_activated", (res).ToString());

						res = (byte)((flag & 0x80) >> 7);
						XMLh_BoardParams.Add("com1__rts_inverted", (res).ToString());

						// The terminator flag is bit 3 of flags3, not of flags6, and is copied
						// uninverted.
						flag = flags3;
						res = (byte)((flag & 0x08) >> 3);
						XMLh_BoardParams.Add("com1_rs485_terminator_activated", (res).ToString());
					}
					// Protocol-Section(s)
					string[] strProtocolsTypes;
					// Only converter_type 0x03 outside CSO lists a second protocol, "comserver".
					// All other cases list just the application protocol.
					if (converter_type == 0x03)	// TK860
					{
						if (protocol_app == "CSO")	// CSO ECS
							myXMLsettings.Protocols = new string[] { protocol_app };
						else
							myXMLsettings.Protocols = new string[] { protocol_app, "comserver" };
					}

					else
					{
						myXMLsettings.Protocols = new string[] { protocol_app };
					}
					strProtocolsTypes = myXMLsettings.Protocols;

					myXMLsettings.ProtocolsParams = new Hashtable();
					Hashtable protocols = myXMLsettings.ProtocolsParams;
					// Only the first protocol gets a parameter table here. The second one is added
					// later, and only under the TK400/PQI-DA condition.
					protocols.Add(strProtocolsTypes[0], new Hashtable());


					#region Protocol Configurationszeilen
					if (protocol_app != "CSO")
					{
						switch (card_type)
						{
							case e_cards.TK400:
							case e_cards.PQI_DA:
								// baud_iec0 is a raw code cast to a card-specific enum, because
								// the same code means different rates on different cards and
								// clocks. A code with no matching case leaves strBaud empty.
								switch ((e_serial0_baud_iec_tk400)baud_iec0)
								{
									case e_serial0_baud_iec_tk400._1200: strBaud = "1200"; break;
									case e_serial0_baud_iec_tk400._2400: strBaud = "2400"; break;
									case e_serial0_baud_iec_tk400._4800: strBaud = "4800"; break;
									case e_serial0_baud_iec_tk400._9600: strBaud = "9600"; break;
									case e_serial0_baud_iec_tk400._19200: strBaud = "19200"; break;
								}
								break;
							case e_cards.TK5xx_11:
								switch ((e_serial0_baud_iec_tk5xx_11mhz)baud_iec0)
								{
									case e_serial0_baud_iec_tk5xx_11mhz._1200: strBaud = "1200"; break;
									case e_serial0_baud_iec_tk5xx_11mhz._2400: strBaud = "2400"; break;
									case e_serial0_baud_iec_tk5xx_11mhz._4800: strBaud = "4800"; break;
									case e_serial0_baud_iec_tk5xx_11mhz._9600: strBaud = "9600"; break;
									case e_serial0_baud_iec_tk5xx_11mhz._19200: strBaud = "19200"; break;
									case e_serial0_baud_iec_tk5xx_11mhz._38400: strBaud = "38400"; break;
									case e_serial0_baud_iec_tk5xx_11mhz._57600: strBaud = "57600"; break;
								}
								break;
							case e_cards.TK5xx_18:
								// This reads the frequency set by the board switch above. A
								// TK5xx_18 card whose reload values did not match the 18 MHz pair,
								// including an empty frequency, falls back to the 11 MHz table.
								if (XMLh_BoardParams["frequency"].ToString() == "18.432")
								{	// 18MHz
									switch ((e_serial0_baud_iec_tk5xx_18mhz)baud_iec0)
									{
										case e_serial0_baud_iec_tk5xx_18mhz._1200: strBaud = "1200"; break;
										case e_serial0_baud_iec_tk5xx_18mhz._2400: strBaud = "2400"; break;
										case e_serial0_baud_iec_tk5xx_18mhz._4800: strBaud = "4800"; break;
										case e_serial0_baud_iec_tk5xx_18mhz._9600: strBaud = "9600"; break;
										case e_serial0_baud_iec_tk5xx_18mhz._19200: strBaud = "19200"; break;
										case e_serial0_baud_iec_tk5xx_18mhz._38400: strBaud = "38400"; break;
										case e_serial0_baud_iec_tk5xx_18mhz._57600: strBaud = "57600"; break;
									}
								}
								else
								{	// 11MHz
									switch ((e_serial0_baud_iec_tk5xx_11mhz)baud_iec0)
									{
										case e_serial0_baud_iec_tk5xx_11mhz._1200: strBaud = "1200"; break;
										case e_serial0_baud_iec_tk5xx_11mhz._2400: strBaud = "2400"; break;
										case e_serial0_baud_iec_tk5xx_11mhz._4800: strBaud = "4800"; break;
										case e_serial0_baud_iec_tk5xx_11mhz._9600: strBaud = "9600"; break;
										case e_serial0_baud_iec_tk5xx_11mhz._19200: strBaud = "19200"; break;
										case e_serial0_baud_iec_tk5xx_11mhz._38400: strBaud = "38400"; break;
										case e_serial0_baud_iec_tk5xx_11mhz._57600: strBaud = "57600"; break;
									}
								}
								break;
							case e_cards.TK860:
								break;
							case e_cards.TK885:
								break;
							case e_cards.TK885_1:
								break;
							case e_cards.NONE:
								break;
						}


						((Hashtable)protocols[strProtocolsTypes[0]]).Add("baud", strBaud);
						((Hashtable)protocols[strProtocolsTypes[0]]).Add("led_time", led_time_0.ToString()); //led_time_0

						((Hashtable)protocols[strProtocolsTypes[0]]).Add("link", link.ToString());
						((Hashtable)protocols[strProtocolsTypes[0]]).Add("asdu", asdu.ToString());
							
						((Hashtable)protocols[strProtocolsTypes[0]]).Add("interchar", interchar_iec.ToString()); //interchar_iec
						((Hashtable)protocols[strProtocolsTypes[0]]).Add("tmout_after_interchar", tmout_after_interchar.ToString()); //tmout_after_interchar

						((Hashtable)protocols[strProtocolsTypes[0]]).Add("rts", rts.ToString());
						((Hashtable)protocols[strProtocolsTypes[0]]).Add("pre_rts", pre_rts.ToString());	// 05.29.30 -> 05.30.30
						((Hashtable)protocols[strProtocolsTypes[0]]).Add("post_rts", post_rts.ToString());	// 05.30.31 -> 05.30.32

						// IEC101 writes the link, modem and addressing keys. The else branch is
						// taken for IEC103, since CSO never reaches this block.
						if (protocol_app == "IEC101")
						{
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("link_adr_size", link_adr_size.ToString());
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("asdu_2byte", asdu_2byte.ToString());
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("ioa_size", ioa_size.ToString());
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("einzel_use", einzel_use.ToString());
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("einzel_for_ack", einzel_for_ack.ToString());
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("einzel", einzel.ToString("X"));
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("max_objects", max_objects.ToString());		// EC-32 Rev. 05.30.38 ++
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("balanced", balanced.ToString());				// EC-32 Rev. 05.30.39 ++
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("direction", direction.ToString()); //direction																// EC-32 Rev. 05.30.41 ++
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("primary_max_repeats", primary_max_repeats.ToString());//primary_max_repeats															// EC-32 Rev. 05.30.41 ++
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("secondary_ack_time", secondary_ack_time.ToString());	//secondary_ack_time															// EC-32 Rev. 05.30.41 ++
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("iawd", iawd.ToString()); 																											// EC-32 Rev. 05.30.53 ++
							// dial_string is read as a zero-terminated buffer: bytes are copied
							// one at a time until the first zero byte or the end of the array.
							string dial_string_text = ""; //dial_string
							for (int i = 0; i < dial_string.Length; i++)
							{
								if (dial_string[i] != 0)
									dial_string_text += Encoding.ASCII.GetString(dial_string, i, 1);
								else
									break;
							}
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("dial_string", dial_string_text);//dial_string_text
							// at_string uses the same zero-terminated read as dial_string.
							string at_string_text = "";
							for (int i = 0; i < at_string.Length; i++)
							{
								if (at_string[i] != 0)
									at_string_text += Encoding.ASCII.GetString(at_string, i, 1);
								else
									break;
							}
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("at_string", at_string_text);
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("dial_repeats", dial_repeats.ToString());//dial_repeats
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("dial_pause", (dial_pause / 100).ToString());//dial_pause
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("keep_conn_open", (keep_conn_open / 100).ToString());//keep_conn_open
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("wait_conn_time", (wait_conn_time / 100).ToString());//wait_conn_time
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("time_till_reset", time_till_reset.ToString());//time_till_reset
							// IEC101 joins three address parts with slashes, so ioa_multi {1, 2,
							// 3} becomes "1/2/3". The IEC103 branch below uses only the last two
							// parts, which gives "2/3".
							begin_val = ioa_multi[0].ToString() + "/" + ioa_multi[1].ToString() + "/" + ioa_multi[2].ToString();
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("ioa_multi", begin_val);//ioa_multi
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("err_type_iec", "TK" + err_type_iec.ToString());//err_type_iec
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("use_originator", use_orig.ToString());//use_orig
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("reject_unknown_addr", reject_unknown_addr.ToString());//reject_unknown_addr
						}
						else	// IEC-103
						{
							// IEC103 uses only parts 1 and 2, and the identification bytes are
							// written with trailing spaces trimmed.
							begin_val = ioa_multi[0].ToString() + "/" + ioa_multi[1].ToString();
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("ioa_multi", begin_val);//ioa_multi
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("compatibility", compatibility.ToString());//compatibility
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("identification", Encoding.ASCII.GetString(identification).TrimEnd(' '));
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("id_byte_0", id_bytes[0].ToString());
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("id_byte_1", id_bytes[1].ToString());
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("id_byte_2", id_bytes[2].ToString());
							((Hashtable)protocols[strProtocolsTypes[0]]).Add("id_byte_3", id_bytes[3].ToString());
						}
					} // End protocol_app != CSO

					// devindex selects which protocol table receives the network keys below. It
					// stays 0, the application protocol, unless the "comserver" table exists.
					int devindex = 0;
					if (card_type == e_cards.TK400 || card_type == e_cards.PQI_DA)
					{	// no COMM0 but modbus master on COM0
						// The second table is created only when Protocols really has two entries,
						// that is converter_type 0x03 outside CSO, and only for TK400/PQI-DA
						// cards.
						if ((protocol_app == "IEC101" || protocol_app == "IEC103") && converter_type == 0x03)
						{	// only for IEC the second has been added above
							devindex = 1;
							// Protocols holds two entries only from the converter_type 0x03
							// non-CSO branch above, hence the converter type in the condition.
							protocols.Add(strProtocolsTypes[devindex], new Hashtable());
						}
					}

					// Network settings are written only for converter_type 0x03.
					if (converter_type == 0x03)	// TK860
					{
						// generator_version is read as a 16-bit little-endian number. For example,
						// bytes [2, 0] give 2, which selects the six-address layout, while [1, 0]
						// give 1, which selects the single remote_ip.
						if (generator_version[0] + generator_version[1] * 256 >= 2)
						{
							myXMLsettings.ProtocolsRemoteIPs = new Hashtable();
							Hashtable remip = myXMLsettings.ProtocolsRemoteIPs;
							// In the six-address layout, remote_ip is read as six consecutive
							// groups of four bytes, bytes 0 to 23. Each group becomes one dotted
							// quad, and the six are stored as an array under the protocol name.
							string[] tmpRemIP = new string[6];
							for (int i = 0; i < 6; i++)
								tmpRemIP[i] = remote_ip[i * 4].ToString() + "." + remote_ip[i * 4 + 1].ToString() + "." + remote_ip[i * 4 + 2].ToString() + "." + remote_ip[i * 4 + 3].ToString();
							remip.Add(strProtocolsTypes[devindex], tmpRemIP);		//remote_ip
							((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("refuse_second_connection", master.ToString());//refuse_second_connection
						}
						else
						{	// cfg_dat_10_to_99
							// In the older layout, only the first four bytes are written, as a
							// single "remote_ip" key.
							begin_val = remote_ip[0].ToString() + "." + remote_ip[1].ToString() + "." + remote_ip[2].ToString() + "." + remote_ip[3].ToString();		// this is the server_ip in EC-32 lingo !!!
							((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("remote_ip", begin_val);
						}
						// Each address is its four bytes joined with dots, in array order.
						begin_val = local_ip[0].ToString() + "." + local_ip[1].ToString() + "." + local_ip[2].ToString() + "." + local_ip[3].ToString();
						((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("local_ip", begin_val);

						begin_val = subnet_mask[0].ToString() + "." + subnet_mask[1].ToString() + "." + subnet_mask[2].ToString() + "." + subnet_mask[3].ToString();
						((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("subnet_mask", begin_val);

						begin_val = gateway_ip[0].ToString() + "." + gateway_ip[1].ToString() + "." + gateway_ip[2].ToString() + "." + gateway_ip[3].ToString();
						((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("gateway_ip", begin_val);

						((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("tcp_led_time", tcp_led_time.ToString());
						// CSO writes separate TCP and UDP port keys. Other protocols write a
						// single "port" key plus a "disabled" flag.
						if (protocol_app == "CSO")
						{
							((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("tcp_port", port.ToString());
							((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("udp_port", udp_port.ToString());
						}
						else
						{
							((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("port", port.ToString());
							if (((Hashtable)protocols[strProtocolsTypes[devindex]])["subnet_mask"].ToString() == "0.0.0.0" && ((Hashtable)protocols[strProtocolsTypes[devindex]])["local_ip"].ToString() == "0.0.0.0")
								((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("disabled", "1");
							else
								((Hashtable)protocols[strProtocolsTypes[devindex]]).Add("disabled", "0");
						}
					}
					// Timesync parameters are created only for TK400/PQI-DA. For other cards
					// TimesyncParams is not assigned here.
					if (card_type == e_cards.TK400 || card_type == e_cards.PQI_DA)
					{
						// Common-Section
						myXMLsettings.TimesyncParams = new Hashtable();		// Common for TK400/PQI-DA
						Hashtable timesync = myXMLsettings.TimesyncParams;
						timesync.Add("synchronize", synchronize.ToString());
						timesync.Add("sync_all_devices", sync_all_devices.ToString());
					}
					myXMLsettings.CommonDevicesParams = new Hashtable();
					Hashtable devices = myXMLsettings.CommonDevicesParams;

					switch (card_type)
					{
						case e_cards.TK400:
						case e_cards.PQI_DA:
							// baud_dev1 is the second port's code, cast to its own card-specific
							// enums. These differ from the protocol port's enums, for example in
							// the 115200 entry for TK400/PQI-DA.
							switch ((e_serial1_baud_iec_tk400)baud_dev1)
							{
								case e_serial1_baud_iec_tk400._2400: strBaud = "2400"; break;
								case e_serial1_baud_iec_tk400._4800: strBaud = "4800"; break;
								case e_serial1_baud_iec_tk400._9600: strBaud = "9600"; break;
								case e_serial1_baud_iec_tk400._19200: strBaud = "19200"; break;
								case e_serial1_baud_iec_tk400._38400: strBaud = "38400"; break;
								case e_serial1_baud_iec_tk400._57600: strBaud = "57600"; break;
								case e_serial1_baud_iec_tk400._115200: strBaud = "115200"; break;
							}
							break;
						case e_cards.TK5xx_11:
							switch ((e_serial1_baud_iec_tk5xx_11mhz)baud_dev1)
							{
								case e_serial1_baud_iec_tk5xx_11mhz._1200: strBaud = "1200"; break;
								case e_serial1_baud_iec_tk5xx_11mhz._2400: strBaud = "2400"; break;
								case e_serial1_baud_iec_tk5xx_11mhz._4800: strBaud = "4800"; break;
								case e_serial1_baud_iec_tk5xx_11mhz._9600: strBaud = "9600"; break;
								case e_serial1_baud_iec_tk5xx_11mhz._19200: strBaud = "19200"; break;
								case e_serial1_baud_iec_tk5xx_11mhz._38400: strBaud = "38400"; break;
								case e_serial1_baud_iec_tk5xx_11mhz._57600: strBaud = "57600"; break;
							}
							break;
						case e_cards.TK5xx_18:
							// The same frequency test as the protocol port: anything other than
							// "18.432" uses the 11 MHz table.
							if (XMLh_BoardParams["frequency"].ToString() == "18.432")
							{
								switch ((e_serial1_baud_iec_tk5xx_18mhz)baud_dev1)
								{
									case e_serial1_baud_iec_tk5xx_18mhz._1200: strBaud = "1200"; break;
									case e_serial1_baud_iec_tk5xx_18mhz._2400: strBaud = "2400"; break;
									case e_serial1_baud_iec_tk5xx_18mhz._4800: strBaud = "4800"; break;
									case e_serial1_baud_iec_tk5xx_18mhz._9600: strBaud = "9600"; break;
									case e_serial1_baud_iec_tk5xx_18mhz._19200: strBaud = "19200"; break;
									case e_serial1_baud_iec_tk5xx_18mhz._38400: strBaud = "38400"; break;
									case e_serial1_baud_iec_tk5xx_18mhz._57600: strBaud = "57600"; break;
								}
							}
							else
							{
								switch ((e_serial1_baud_iec_tk5xx_11mhz)baud_dev1)
								{
									case e_serial1_baud_iec_tk5xx_11mhz._1200: strBaud = "1200"; break;
									case e_serial1_baud_iec_tk5xx_11mhz._2400: strBaud = "2400"; break;
									case e_serial1_baud_iec_tk5xx_11mhz._4800: strBaud = "4800"; break;
									case e_serial1_baud_iec_tk5xx_11mhz._9600: strBaud = "9600"; break;
									case e_serial1_baud_iec_tk5xx_11mhz._19200: strBaud = "19200"; break;
									case e_serial1_baud_iec_tk5xx_11mhz._38400: strBaud = "38400"; break;
									case e_serial1_baud_iec_tk5xx_11mhz._57600: strBaud = "57600"; break;
								}
							}
							break;
						case e_cards.TK860:
							break;
						case e_cards.TK885:
							break;
						case e_cards.TK885_1:
							break;
						case e_cards.NONE:
							break;
					}
					// These five keys are written for every protocol, CSO included.
					devices.Add("baud", strBaud);
					devices.Add("rx_tmo_10ms", (rx_tmo_10ms).ToString());
					devices.Add("interchar", interchar_dev.ToString()); //interchar_dev
					devices.Add("tx_block", tmout_after_answer.ToString()); //tmout_after_answer
					devices.Add("led_time", led_time_1.ToString()); //led_time_1

					// Sync, repeat and cycle timing keys are omitted for CSO.
					if (protocol_app != "CSO")
					{
						devices.Add("sync_cycle", sync_cycle.ToString()); //sync_cycle
						devices.Add("cmd_repeat", cmd_repeat.ToString()); //cmd_repeat
						devices.Add("msec_round_down", msec_round_down.ToString()); //msec_round_down	// new EC-32 Rev. 05.30.30 ++
						devices.Add("time_cyc_send", (time_cyc_send / 100).ToString());
						devices.Add("time_stop_enquire", (time_stop_enquire / 100).ToString());
					}

					// CSO stops here, so converter errors, devices and commands are never written
					// for it.
					if (protocol_app == "CSO") return;


					// Converter error entries come from fixed slots of conv_err. IEC103 takes slot
					// 15 only, plus slot 32 as "multipoint", which gives two nodes. IEC101 takes
					// slots 15 to 22 as ids 0 to 7, plus slot 32, which gives nine nodes.
					if (protocol_app == "IEC103")
					{
						conv_err_nodes = new Hashtable[2];
						for (int i = 0; i < (1); i++)
						{
							XMLh = new Hashtable();
							XMLh.Add("id", i.ToString());
							// IEC103 addresses use errIECIA parts 1 and 2, while IEC101 joins all
							// three parts.
							begin_val = conv_err[i + 15].errIECIA[1].ToString() + "/" + conv_err[i + 15].errIECIA[2].ToString();
							XMLh.Add("address", begin_val);
							XMLh.Add("descr", conv_err[i + 15].errTxt);
							conv_err_nodes[i] = XMLh;
						}

						XMLh = new Hashtable();
						XMLh.Add("id", "multipoint");
						begin_val = conv_err[32].errIECIA[1].ToString() + "/" + conv_err[32].errIECIA[2].ToString();
						XMLh.Add("address", begin_val);
						XMLh.Add("descr", conv_err[32].errTxt);
						conv_err_nodes[1] = XMLh;
					}
					else
					{
						conv_err_nodes = new Hashtable[9];
						for (int i = 0; i < (8); i++)
						{
							XMLh = new Hashtable();
							XMLh.Add("id", i.ToString());
							begin_val = conv_err[i + 15].errIECIA[0].ToString() + "/" + conv_err[i + 15].errIECIA[1].ToString() + "/" + conv_err[i + 15].errIECIA[2].ToString();
							XMLh.Add("address", begin_val);
							XMLh.Add("descr", conv_err[i + 15].errTxt);
							conv_err_nodes[i] = XMLh;
						}

						XMLh = new Hashtable();
						XMLh.Add("id", "multipoint");
						begin_val = conv_err[32].errIECIA[0].ToString() + "/" + conv_err[32].errIECIA[1].ToString() + "/" + conv_err[32].errIECIA[2].ToString();
						XMLh.Add("address", begin_val);
						XMLh.Add("descr", conv_err[32].errTxt);
						conv_err_nodes[8] = XMLh;
					}
					myXMLsettings.ConverterErrors = conv_err_nodes;
					#endregion





					#region Device Configurationszeilen
					// One entry per configured device. Its name is the raw ASCII dev_id, spaces
					// included.
					myXMLsettings.Devices = new string[byNrOfRegDevices];
					string[] strDevicesTypes = myXMLsettings.Devices;
					myXMLsettings.DevicesParams = new Hashtable();
					Hashtable reg_dev = myXMLsettings.DevicesParams;
					myXMLsettings.DevicesErrorsParams = new Hashtable();
					Hashtable regdev_stat = myXMLsettings.DevicesErrorsParams;
					myXMLsettings.DevicesErrors = new Hashtable();
					Hashtable reg_stat = myXMLsettings.DevicesErrors;
					myXMLsettings.DevicesDatapoints = new Hashtable();
					Hashtable datapoints = myXMLsettings.DevicesDatapoints;
					myXMLsettings.DevicesCollatedCommands = new Hashtable();
					Hashtable collated = myXMLsettings.DevicesCollatedCommands;

					// j is the start index of the current device's data points in aDataPoints. The
					// points are stored back to back, device after device.
					int j = 0;

					string[] messageMemoryRegCmds;
					string messageMemoryDevs;
					Hashtable[] collated_commands = new Hashtable[0];

					for (int i = 0; i < byNrOfRegDevices; i++)
					{
						// All per-device tables are keyed by dev_id plus the loop index, so dev_id
						// "ABC" at index 0 gives "ABC0". This keeps two devices with the same id
						// from colliding on Hashtable.Add.
						strDevicesTypes[i] = Encoding.ASCII.GetString(aRegCfg[i].dev_id);
						XMLh = new Hashtable();
						XMLh.Add("poll_type", aRegCfg[i].poll_type.ToString());
						string val_string = "";
						// poll_string is read up to its first zero byte, like the dial strings.
						for (int k = 0; k < aRegCfg[i].poll_string.Length; k++)
						{
							if (aRegCfg[i].poll_string[k] != 0)
								val_string += Encoding.ASCII.GetString(aRegCfg[i].poll_string, k, 1);
							else
								break;
						}
						XMLh.Add("poll_string", val_string);
						XMLh.Add("sim_bytes", aRegCfg[i].sim_bytes.ToString());
						XMLh.Add("sec_offset", aRegCfg[i].sec_offset.ToString());
						XMLh.Add("msec_offset", aRegCfg[i].msec_offset.ToString());
						// template is written only for IEC103.
						if (protocol_app == "IEC103")
							XMLh.Add("template", aRegCfg[i].template.ToString());
							
						reg_dev.Add(strDevicesTypes[i] + i, XMLh);


						// Datapoints_Section(s)
						Hashtable [] datapoints_collect = new Hashtable[aRegCfg[i].byNrOfDataPoints];
						int n = 0;
						// This device owns the slice from j up to j plus its point count. For
						// example, if device 0 has 3 points and device 1 has 2, device 0 reads
						// indices 0 to 2 and device 1 reads indices 3 to 4.
						for (int x = j; x < aRegCfg[i].byNrOfDataPoints + j; x++)
						{
							XMLh = new Hashtable();
							XMLh.Add("obj_type", aDataPoints[x].obj_type.ToString());
							XMLh.Add("type", aDataPoints[x].type.ToString());
							if (protocol_app == "IEC103")
								begin_val = aDataPoints[x].ioa[1].ToString() + "/" + aDataPoints[x].ioa[2].ToString();
							else
								begin_val = aDataPoints[x].ioa[0].ToString() + "/" + aDataPoints[x].ioa[1].ToString() + "/" + aDataPoints[x].ioa[2].ToString();
							XMLh.Add("ioa", begin_val);
							// deviat and scale are formatted with the invariant culture, so the
							// decimal separator is a dot whatever the machine's locale.
							XMLh.Add("deviat", aDataPoints[x].deviat.ToString((IFormatProvider)CultureInfo.InvariantCulture));
							XMLh.Add("scale", aDataPoints[x].scale.ToString((IFormatProvider)CultureInfo.InvariantCulture));
							XMLh.Add("max", aDataPoints[x].max_value.ToString());
							XMLh.Add("offset", aDataPoints[x].offset.ToString());
							XMLh.Add("bit", aDataPoints[x].bit.ToString());
							XMLh.Add("p1_reg_data_type", aDataPoints[x].p1_reg_data_type.ToString());
							XMLh.Add("p1_index", aDataPoints[x].p1_index.ToString());
							XMLh.Add("idx_bin_32", aDataPoints[x].idx_bin_32.ToString());
							XMLh.Add("idx_bit", aDataPoints[x].idx_bit.ToString());
							XMLh.Add("descr", aDataPoints[x].description.ToString());
							datapoints_collect[n++] = XMLh;
						}
						// j is advanced after the slice, so the next device starts right after
						// this one.
						j += aRegCfg[i].byNrOfDataPoints;
						datapoints[strDevicesTypes[i] + i] = datapoints_collect;

						// The device-errors-params table gets only a null placeholder under each
						// device key.
						regdev_stat.Add(strDevicesTypes[i] + i, null);

						// Register status entries 0 to 31 are numbered, and entry 32 is written as
						// "multipoint".
						Hashtable[] reg_dev_stat = new Hashtable[(int)DevReg.INDEX_DEV_NR_OF_REGS];
						for (int l = 0; l < 32; l++)
						{
							XMLh = new Hashtable();
							XMLh.Add("id", l.ToString());
							if (protocol_app == "IEC103")
								begin_val = aRegCfg[i].reg_stat[l].errIECIA[1].ToString() + "/" + aRegCfg[i].reg_stat[l].errIECIA[2].ToString();		// first two adress parts are empty for IEC-103
							else
								begin_val = aRegCfg[i].reg_stat[l].errIECIA[0].ToString() + "/" + aRegCfg[i].reg_stat[l].errIECIA[1].ToString() + "/" + aRegCfg[i].reg_stat[l].errIECIA[2].ToString();
							XMLh.Add("address", begin_val); //IOA
							XMLh.Add("descr", aRegCfg[i].reg_stat[l].errTxt);
							reg_dev_stat[l] = XMLh;
						}
						{
							XMLh = new Hashtable();
							XMLh.Add("id", "multipoint");
							if (protocol_app == "IEC103")
								begin_val = aRegCfg[i].reg_stat[32].errIECIA[1].ToString() + "/" + aRegCfg[i].reg_stat[32].errIECIA[2].ToString();
							else
								begin_val = aRegCfg[i].reg_stat[32].errIECIA[0].ToString() + "/" + aRegCfg[i].reg_stat[32].errIECIA[1].ToString() + "/" + aRegCfg[i].reg_stat[32].errIECIA[2].ToString();
							XMLh.Add("address", begin_val); //IOA
							XMLh.Add("descr", aRegCfg[i].reg_stat[32].errTxt);
							reg_dev_stat[32] = XMLh;
						}
						reg_stat[strDevicesTypes[i] + i] = reg_dev_stat;



						// Collated_Command_Section(s)
						collated_commands = new Hashtable[0];

						// The command strings are zero-separated, an empty command as an empty
						// piece, so aRegCmds[k] is paired with the k-th string.
						messageMemoryRegCmds = Encoding.ASCII.GetString(szRegCmdsStringBuffer).Split(new[] { '\0' }, StringSplitOptions.None); // Big_message_memory
						// aRegCmds[k] is paired with piece k of the split buffer. The loop reads
						// byNrOfRegCmds pieces.
						for (int k=0; k < byNrOfRegCmds; k++)
						{
							// The device id is trimmed of spaces before the prefix test. A command
							// can match more than one device; it is then attached to each of them.
							// An id that trims to empty matches every command, because
							// StartsWith("") is true.
							messageMemoryDevs = strDevicesTypes[i].TrimStart(' ').TrimEnd(' ');
							if (messageMemoryRegCmds[k].StartsWith(messageMemoryDevs))
							{
								// The array grows by one per match, and the new table goes into
								// the last slot.
								Array.Resize(ref collated_commands, collated_commands.Length + 1);
								XMLh = new Hashtable();
								if (protocol_app == "IEC103")
									begin_val = aRegCmds[k].ioa[1].ToString() + "/" + aRegCmds[k].ioa[2].ToString();		// first two adress parts are empty for IEC-103
								else
									begin_val = aRegCmds[k].ioa[0].ToString() + "/" + aRegCmds[k].ioa[1].ToString() + "/" + aRegCmds[k].ioa[2].ToString();
								XMLh.Add("ioa", begin_val);
								XMLh.Add("control_code", aRegCmds[k].out_type.ToString());
								XMLh.Add("scale_exp", aRegCmds[k].scale.ToString());
								if (protocol_app == "IEC101")
									XMLh.Add("value100", aRegCmds[k].max.ToString());
								// The matched device prefix is cut off, so device "ABC" with
								// command "ABCxyz" stores "xyz".
								XMLh.Add("command_str", messageMemoryRegCmds[k].Substring(messageMemoryDevs.Length));
								XMLh.Add("descr", aRegCmds[k].descr.ToString());
								collated_commands[collated_commands.Length - 1] = XMLh;
							}
						}
						// Assigning through the indexer stores the device's array even when it is
						// empty.
						collated[strDevicesTypes[i] + i] = collated_commands;
					}


					// Regular_Device_Configuration_Commands_Section -> Common_Devices_Command_Section
					messageMemoryRegCmds = Encoding.ASCII.GetString(szRegCmdsStringBuffer).Split(new[] { '\0' }, StringSplitOptions.None);
					// Array.Resize allocates a new array when the size changes. Arrays already
					// stored per device are therefore left untouched while the common list is
					// built.
					Array.Resize(ref collated_commands, 0);
					// A command goes to the common list only when no device's trimmed id is a
					// prefix of its string. It keeps the full command string.
					for (int k=0; k < byNrOfRegCmds; k++)
					{
						bool messageMemoryDevFound = false;
						for (int i = 0; i < byNrOfRegDevices; i++)
						{
							messageMemoryDevs = strDevicesTypes[i].TrimStart(' ').TrimEnd(' ');
							if (messageMemoryRegCmds[k].StartsWith(messageMemoryDevs))
							{
								messageMemoryDevFound = true;
								break;
							}
						}
						if (!messageMemoryDevFound)
						{
							Array.Resize(ref collated_commands, collated_commands.Length + 1);
							XMLh = new Hashtable();

							if (protocol_app == "IEC103")
								begin_val = aRegCmds[k].ioa[1].ToString() + "/" + aRegCmds[k].ioa[2].ToString();		// first two adress parts are empty for IEC-103
							else
								begin_val = aRegCmds[k].ioa[0].ToString() + "/" + aRegCmds[k].ioa[1].ToString() + "/" + aRegCmds[k].ioa[2].ToString();
							XMLh.Add("ioa", begin_val);
							XMLh.Add("control_code", aRegCmds[k].out_type.ToString());
							XMLh.Add("scale_exp", aRegCmds[k].scale.ToString());
							if (protocol_app == "IEC101")
								XMLh.Add("value100", aRegCmds[k].max.ToString());
							XMLh.Add("command_str", messageMemoryRegCmds[k]);
							XMLh.Add("descr", aRegCmds[k].descr.ToString());

							collated_commands[collated_commands.Length - 1] = XMLh;
						}
					}
					// DevicesCommands holds only the commands that no device claimed.
					myXMLsettings.DevicesCommands = collated_commands;
					#endregion
				}
				catch (Exception ex) { log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Exception); }
			}
		}
		#endregion
	}
}
