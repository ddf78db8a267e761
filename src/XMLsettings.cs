/*
 * Holds a device configuration as Hashtables and string arrays. It loads the configuration from a
 * winconfig XML file, writes it back to XML, and can also build it from three kinds of INI file.
 * The constructor loads the file through ReadXML and then fills every field with one Get method
 * per section. Each Get method walks the tree from xmlRoot with FindNode, FindNodeWithAttribute
 * and the ReadAttributesFromNode helpers, and returns null instead of throwing. CreateXML and
 * CreatePartialXML build a fresh document from the fields alone, never from the loaded tree. The
 * CreateXMLFromINI methods overwrite only the fields they build, so any field they leave alone
 * keeps what an earlier load put there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Xml;
using PRIDALIN.JalviRel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Reflection;
using C1.C1Excel;
using System.Drawing;
using System.IO;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Summary description for XMLsettings.
    /// </summary>
    public class XMLsettings
    {
        #region Types
        /// <summary>
        /// Reload values read as hex from wBaudrateSerial0Dnp in the DNP conversion, named by card
        /// and clock. The switch there turns each member into its baud text. A value that matches
        /// no member leaves the DNP3 baud entry empty rather than failing.
        /// </summary>
        enum e_serial0_baud 
        {
             tk400_serial0_9600 = 0xF6
            ,tk400_serial0_19200 = 0xFB

            ,tk5xx_18mhz_serial0_9600 = 0x3E2
            ,tk5xx_18mhz_serial0_19200 = 0x3F1

            ,tk5xx_11mhz_serial0_9600 = 0x3EE
            ,tk5xx_11mhz_serial0_19200 = 0x3F7
        };

        /// <summary>
        /// Reload values for serial port 0 in the IEC TK5xx/TK400 conversion.
        /// tk5xx_18mhz_serial0_57600 and tk5xx_11mhz_serial0_38400 have the same value, so a switch
        /// can hold only one case for it. The conversion uses the 18 MHz member and tells the two
        /// apart by the board frequency set from the card.
        /// </summary>
        enum e_serial0_baud_iec
        {
            tk400_serial0_1200 = 0x1B0
            ,tk400_serial0_2400 = 0x2D8
            ,tk400_serial0_4800 = 0x3ec
            ,tk400_serial0_9600 = 0x4F6
            ,tk400_serial0_19200 = 0x5FB

            ,tk5xx_18mhz_serial0_1200 = 0x310
            ,tk5xx_18mhz_serial0_2400 = 0x388
            ,tk5xx_18mhz_serial0_4800 = 0x3C4
            ,tk5xx_18mhz_serial0_9600 = 0x3E2
            ,tk5xx_18mhz_serial0_19200 = 0x3F1
            ,tk5xx_18mhz_serial0_38400 = 0x3F8
            ,tk5xx_18mhz_serial0_57600 = 0x3FB

            ,tk5xx_11mhz_serial0_1200 = 0x370
            ,tk5xx_11mhz_serial0_2400 = 0x3B8
            ,tk5xx_11mhz_serial0_4800 = 0x3DC
            ,tk5xx_11mhz_serial0_9600 = 0x3EE
            ,tk5xx_11mhz_serial0_19200 = 0x3F7
            ,tk5xx_11mhz_serial0_38400 = 0x3FB
            ,tk5xx_11mhz_serial0_57600 = 0x3FD
        };

        /// <summary>
        /// Reload values for serial port 1 in the DNP conversion, read from wBaudrateSerial1Reg.
        /// Only 38400 and 57600 are listed here. Any other value leaves the common devices baud
        /// entry empty.
        /// </summary>
        enum e_serial1_baud
        {
            tk400_serial1_38400 = 0xF1,
            tk400_serial1_57600 = 0xF6,
            tk5xx_18mhz_serial1_38400 = 0x3F1,
            tk5xx_18mhz_serial1_57600 = 0x3F6,
            tk5xx_11mhz_serial1_38400 = 0x3F7,
            tk5xx_11mhz_serial1_57600 = 0x3FA
        };

        /// <summary>
        /// Reload values for serial port 1 in the IEC TK5xx/TK400 conversion. tk400_serial1_4800
        /// and tk5xx_18mhz_serial1_4800 have the same value, so the switch there has one case for
        /// both, and that case gives 4800 for either.
        /// </summary>
        enum e_serial1_baud_iec
        {
            tk400_serial1_2400 = 0x210

            ,tk400_serial1_4800 = 0x388

            ,tk400_serial1_9600 = 0x4C4

            ,tk400_serial1_19200 = 0x5E2

            ,tk400_serial1_38400 = 0x6F1

            ,tk400_serial1_57600 = 0x7F6

            ,tk400_serial1_115200 = 0x8FB

            ,tk5xx_18mhz_serial1_1200 = 0x220
            ,tk5xx_18mhz_serial1_2400 = 0x310
            ,tk5xx_18mhz_serial1_4800 = 0x388
            ,tk5xx_18mhz_serial1_9600 = 0x3C4
            ,tk5xx_18mhz_serial1_19200 = 0x3E2
            ,tk5xx_18mhz_serial1_38400 = 0x3F1
            ,tk5xx_18mhz_serial1_57600 = 0x3F6

            ,tk5xx_11mhz_serial1_1200 = 0x2E0
            ,tk5xx_11mhz_serial1_2400 = 0x370
            ,tk5xx_11mhz_serial1_4800 = 0x3B8
            ,tk5xx_11mhz_serial1_9600 = 0x3DC
            ,tk5xx_11mhz_serial1_19200 = 0x3EE
            ,tk5xx_11mhz_serial1_38400 = 0x3F7
            ,tk5xx_11mhz_serial1_57600 = 0x3FA
        };

        /// <summary>
        /// Timer reload values that the DNP conversion compares with w1MsTimerReloadValue and
        /// w10MsTimerReloadValue to pick the board frequency. Only the tk400 1 ms member and the
        /// two tk5xx 1 ms/10 ms pairs are tested there.
        /// </summary>
        enum e_timer_reload
        {
            tk5xx_18mhz_reload_1ms = 0xFA00,
            tk5xx_18mhz_reload_10ms = 0xC400,

            tk5xx_11mhz_reload_1ms = 0xFC66,
            tk5xx_11mhz_reload_10ms = 0xDC00,

            tk400_reload_1ms = 0xF400
        };
        #endregion
        #region Constants
        /// <summary>
        /// Written as the software ident by the DNP conversion for TK400, PQI-DA, TK509 and TK517.
        /// For the TK8xx family that conversion overwrites it with IDENT_STR_DNP_TK8xx.
        /// </summary>
        private const string IDENT_STR_DNP = "REG-P DNP-REGsys(Fendevex) 1.1";
        /// <summary>
        /// Software ident of the DNP conversion for TK860, TK885, TK885-1 and TK8xx cards.
        /// </summary>
        private const string IDENT_STR_DNP_TK8xx = "DNPxREGSys@REG-PE";

        /// <summary>
        /// Software ident stored by the IEC TK5xx/TK400 conversion for an INI naming 101. Its 102
        /// case stores this same constant.
        /// </summary>
        private const string IDENT_STR_101 = "REG-P IEC101-REG(Fendevex) 1.0";
        /// <summary>
        /// Software ident stored by the IEC TK5xx/TK400 conversion when the INI names protocol 103.
        /// </summary>
        private const string IDENT_STR_103 = "REG-P IEC103-REG(Fendevex) 1.0";
        private const string IDENT_STR_102 = "REG-P IEC101-REG(Fendevex) 1.0";
        /// <summary>
        /// Software ident set by the IEC104 TK8xx conversion after it has checked that the INI
        /// names protocol 104.
        /// </summary>
        private const string IDENT_STR_104 = "REG-PE IEC104-REG(Fendevex)SW1.0";

        private const string IDENT_STR_PQIDA = "PQI-DA COM SERVER ONLY SW1.0  ";
        #endregion

        #region Fields
        /// <summary>
        /// Receives an error entry in every catch that rethrows. The constructor sets it before the
        /// empty-path return, so it is set even when no file is loaded.
        /// </summary>
        private Log log;

        /// <summary>
        /// The loaded document. ReadXML replaces it on each load, and it is set to null when
        /// loading or writing fails.
        /// </summary>
        private XmlDocument xml = null;
        /// <summary>
        /// The root element that ReadXML found. Every Get method starts from it, so while it is
        /// null each of them ends in its catch and returns null.
        /// </summary>
        private XmlNode xmlRoot = null;

        /// <summary>
        /// Message table looked up by number. Entries 100 to 107 give the texts of the
        /// ApplicationExceptions thrown in this class.
        /// </summary>
        private LangItems Texts = null;
        /// <summary>
        /// Name of the root element that ReadXML looks for, compared without regard to case.
        /// </summary>
        private string rootElement = "winconfig";
        /// <summary>
        /// Path of the loaded file. The constructor sets it just before ReadXML opens it.
        /// </summary>
        private string extPath = "";
        /// <summary>
        /// Protocol type attributes in document order. CreateXML writes one protocol element per
        /// entry and uses each entry as the key into the per-protocol tables.
        /// </summary>
        private string[] myProtocols = null;
        /// <summary>
        /// Enabled device ids. An entry joined with its index in this array forms the key that
        /// every per-device table and CreateXML use.
        /// </summary>
        private string[] myDevices = null;
        /// <summary>
        /// stat_idx values of the pmu elements. Each one is also the key into myPMUsParams, with no
        /// index added.
        /// </summary>
        private string[] myPMUs = null;
        /// <summary>
        /// Attributes of devices/params, shared by all devices. The INI conversions fill it with
        /// the serial 1 baud and the REG timing entries.
        /// </summary>
        private Hashtable myCommonDevicesParams = null;
        /// <summary>
        /// Attributes of board. Its type entry decides the error section names, and in the INI
        /// conversions it decides which entries are produced.
        /// </summary>
        private Hashtable myBoard = null;
        /// <summary>
        /// Attributes of software: ident, application and, for some sources, version. The
        /// application entry is compared against IEC103 when the error section is chosen.
        /// </summary>
        private Hashtable mySoftware = null;
        /// <summary>
        /// Attributes of software/debug. The DNP conversion fills it with zero levels for TK8xx
        /// cards only.
        /// </summary>
        private Hashtable mySoftwareDebug = null;
        /// <summary>
        /// Attributes of converter_errors/params.
        /// </summary>
        private Hashtable myConverterErrorsParams = null;
        /// <summary>
        /// One attribute table per ep row of converter_errors, in document order.
        /// </summary>
        private System.Collections.Hashtable[] myConverterErrors = null;
        /// <summary>
        /// Global command rows from devices.commands. An empty array makes CreateXML write the
        /// commands element with disabled set to 1.
        /// </summary>
        private Hashtable[] myDevicesCommands = null;

        /// <summary>
        /// Maps a protocol type to the attributes of its params child. The tcp and keepalive tables
        /// below follow the same pattern.
        /// </summary>
        private Hashtable myProtocolsParams = null;
        private Hashtable myProtocolsTCPParams = null;
        private Hashtable myProtocolsKeepAlive = null;

        /// <summary>
        /// Maps a device key, the trimmed dev_id plus its position, to that device's array of dp
        /// attribute tables.
        /// </summary>
        private Hashtable myDevicesDatapoints = null;
        /// <summary>
        /// Maps a device key to its error rows. The rows are read from errors/ep or from
        /// faults/fault, depending on board type and application.
        /// </summary>
        private Hashtable myDevicesErrors = null;
        /// <summary>
        /// Maps a device key to the params inside that device's errors child.
        /// </summary>
        private Hashtable myDevicesErrorsParams = null;
        /// <summary>
        /// Maps a device key to the attributes of that device's params child.
        /// </summary>
        private Hashtable myDevicesParams = null;
        /// <summary>
        /// Attributes set on the devices element itself.
        /// </summary>
        private Hashtable myDevicesAttribs = null;
        /// <summary>
        /// Maps a stat_idx to the attributes of that pmu's params child.
        /// </summary>
        private Hashtable myPMUsParams = null;

        /// <summary>
        /// Attributes of info. The INI conversions store today's date, an empty time and the given
        /// file name.
        /// </summary>
        private Hashtable myInfo = null;
        /// <summary>
        /// Maps a protocol type to a string array of its remote_ip texts.
        /// </summary>
        private Hashtable myProtocolsRemoteIPs = null;
        private Hashtable myBoardParams = null;
        private Hashtable myTimesyncParams = null;
        /// <summary>
        /// Maps a device key to the cmd rows from that device's own commands child.
        /// </summary>
        private Hashtable myDevicesCollatedCommands = null;

        /// <summary>
        /// Channel rows of the comserver or CSO protocol.
        /// </summary>
        private System.Collections.Hashtable[] myCSChannels = null;
        /// <summary>
        /// Channel rows of the IEC104 protocol.
        /// </summary>
        private System.Collections.Hashtable[] myIEC104Channels;

        /// <summary>
        /// Attributes of the root's cse element. Its logging, device and listenport children are
        /// kept in the three fields below.
        /// </summary>
        private Hashtable myCSE = null;
        private Hashtable myCSElogging = null;
        private Hashtable myCSEdevice = null;
        private Hashtable myCSElistenport = null;
        /// <summary>
        /// One attribute table per server element under cse/sendports.
        /// </summary>
        private Hashtable[] myCSEsendports = null;

        /// <summary>
        /// Attributes of the dcf77 element and of its logging and device children.
        /// </summary>
        private Hashtable myDCF77 = null;
        private Hashtable myDCF77logging = null;
        private Hashtable myDCF77device = null;

        /// <summary>
        /// Attributes of the logging and controller children of the comserver or CSO protocol.
        /// </summary>
        private Hashtable myCSlogging = null;
        private Hashtable myCScontroller = null;

        /// <summary>
        /// Attributes of the trigger element and of its logging, timing, device and goose children.
        /// </summary>
        private Hashtable myTrg = null;
        private Hashtable myTrglogging = null;
        private Hashtable myTrgtiming = null;
        private Hashtable myTrgdevice = null;
        private Hashtable myTrggoose = null;

        /// <summary>
        /// Attributes of the FileTransfer child of the IEC61850 protocol.
        /// </summary>
        private Hashtable myFileTransfer = null;
        /// <summary>
        /// Attributes of the ReciFiles and EorDFiles children inside FileTransfer. CreateXML writes
        /// them only while FileTransfer is set.
        /// </summary>
        private Hashtable myReciFiles = null;
        private Hashtable myEorDFiles = null;
        /// <summary>
        /// Maps each Adapter's type attribute to its text, under Communication/SubNetwork/PhysConn
        /// of the IEC61850 protocol.
        /// </summary>
        private Hashtable myAdapters = null;

        /// <summary>
        /// Attributes of ComBeh/Commands/Origin under the IEC61850 protocol.
        /// </summary>
        private Hashtable myCmdOrigin = null;
        /// <summary>
        /// When true, per-device dp, cmd and error rows are read even when they carry disabled set
        /// to 1. The global devices.commands rows are filtered either way.
        /// </summary>
        private bool ReadDisabledRows = false;
        #endregion
        #region APIs
        /// <summary>
        /// Windows API call that reads one key from an INI file. GetIniFileString is its only
        /// caller and ignores the count it returns.
        /// </summary>
        [DllImport("KERNEL32.DLL",CharSet=CharSet.Unicode, SetLastError=true)]
        static extern int GetPrivateProfileString(string lpAppName, 
            string lpKeyName, string lpDefault, string lpReturnString, 
            int nSize, string lpFilename);
        #endregion
        #region Menthods for reading

        /// <summary>
        /// Loads extPath into a new XmlDocument and picks the root element named by rootElement.
        /// Any failure clears xml, is logged, and is rethrown as an ApplicationException with
        /// Texts[100], with the load error as its inner exception. The reader is closed in every
        /// case.
        /// </summary>
        private void ReadXML()
        {
            XmlTextReader xmlFile = null;

            try
            {
                xml = new XmlDocument();
                xmlFile = new XmlTextReader(extPath);
                // With no resolver set, the reader does not fetch external DTDs or entities that
                // the file refers to.
                xmlFile.XmlResolver = null;
                xml.Load(xmlFile);
                // Only top-level nodes are checked, so the declaration and comments are passed
                // over. If no element matches, xmlRoot keeps its previous value, which is null on
                // a first load, and every later Get returns null.
                foreach (XmlNode nod in xml.ChildNodes)
                {
                    // Both sides are upper-cased, so a root named WINCONFIG or WinConfig is
                    // accepted.
                    if (nod.Name.ToUpper() == rootElement.ToUpper())
                    {
                        xmlRoot = nod;
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                xml = null;

                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + exc.Message, Log.eCategory.error);
                throw new ApplicationException(Texts[100].Value, exc);
            }
            finally
            {
                if (xmlFile != null)
                    xmlFile.Close();
            }
        }

        /// <summary>
        /// Returns the channel rows of the first channels child found under a protocol whose type,
        /// lower-cased, is comserver or cso. The search ends at that channels element, so any later
        /// one is not read. A channels element without channel children gives an empty array,
        /// because Array.Resize on a null array creates a new one. No such protocol gives null, and
        /// so does any exception.
        /// </summary>
        private System.Collections.Hashtable[] GetCSChannels()
        {
            try
            {
                XmlNode xmlRoot = this.xmlRoot;
                for (int i = 0; i < xmlRoot.ChildNodes.Count; i++)
                {
                    if (xmlRoot.ChildNodes[i].Name == "protocol")
                    {
                        // Here the type is lower-cased, while GetCSlogging and GetCScontroller
                        // match comserver and CSO exactly. A type spelled Comserver is therefore
                        // found here but not there.
                        if (xmlRoot.ChildNodes[i].Attributes["type"] != null &&
                            (xmlRoot.ChildNodes[i].Attributes["type"].Value.ToLower() == "comserver" ||
                            xmlRoot.ChildNodes[i].Attributes["type"].Value.ToLower() == "cso"))
                        {
                            XmlNode nodProt = xmlRoot.ChildNodes[i];

                            for (int j = 0; j < nodProt.ChildNodes.Count; j++)
                            {
                                if (nodProt.ChildNodes[j].Name == "channels")
                                {
                                    System.Collections.Hashtable[] channels = null;
                                    int count_c = 0;
                                    for (int k = 0; k < nodProt.ChildNodes[j].ChildNodes.Count; k++)
                                    {
                                        if (nodProt.ChildNodes[j].ChildNodes[k].Name == "channel")
                                        {
                                            // The array is sized to all children, including
                                            // comments and other element names, and then trimmed
                                            // to the channel count. Example: five children of
                                            // which three are channel give an array of three.
                                            if (channels == null) channels = new System.Collections.Hashtable[nodProt.ChildNodes[j].ChildNodes.Count];
                                            // A channel element with no attributes gives a null
                                            // entry, because ReadAttributesFromNode returns null
                                            // for an empty attribute list.
                                            channels[count_c++] = ReadAttributesFromNode(nodProt.ChildNodes[j].ChildNodes[k]);
                                        }
                                    }
                                    Array.Resize<Hashtable>(ref channels, count_c);
                                    // Returns from inside the loops, so no later protocol is
                                    // looked at.
                                    return channels;
                                }
                            }
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Works like GetCSChannels, but for protocols whose type is exactly IEC104, compared with
        /// case. The first channels child found under such a protocol decides the result. An empty
        /// channels element gives an empty array and no match gives null.
        /// </summary>
        private System.Collections.Hashtable[] GetIEC104Channels()
        {
            try
            {
                XmlNode xmlRoot = this.xmlRoot;
                for (int i = 0; i < xmlRoot.ChildNodes.Count; i++)
                {
                    if (xmlRoot.ChildNodes[i].Name == "protocol")
                    {
                        if (xmlRoot.ChildNodes[i].Attributes["type"] != null &&
                            xmlRoot.ChildNodes[i].Attributes["type"].Value == "IEC104")
                        {
                            XmlNode nodProt = xmlRoot.ChildNodes[i];

                            for (int j = 0; j < nodProt.ChildNodes.Count; j++)
                            {
                                if (nodProt.ChildNodes[j].Name == "channels")
                                {
                                    System.Collections.Hashtable[] channels = null;
                                    int count_c = 0;
                                    for (int k = 0; k < nodProt.ChildNodes[j].ChildNodes.Count; k++)
                                    {
                                        if (nodProt.ChildNodes[j].ChildNodes[k].Name == "channel")
                                        {
                                            if (channels == null) channels = new System.Collections.Hashtable[nodProt.ChildNodes[j].ChildNodes.Count];
                                            channels[count_c++] = ReadAttributesFromNode(nodProt.ChildNodes[j].ChildNodes[k]);
                                        }
                                    }
                                    Array.Resize<Hashtable>(ref channels, count_c);
                                    return channels;
                                }
                            }
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the ep rows under the first converter_errors element, in order. No such element
        /// gives null. An element without ep children gives an empty array, which still makes
        /// CreateXML write the converter_errors section.
        /// </summary>
        private System.Collections.Hashtable[] GetConverterErrors()
        {
            try
            {
                XmlNode node = FindNode("converter_errors");

                if (node == null) return null;

                Hashtable[] res = null;

                int j = 0;
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "ep")
                    {
                        if (res == null)
                            res = new Hashtable[node.ChildNodes.Count];

                        res[j++] = ReadAttributesFromNode(node.ChildNodes[i]);
                    }
                }
                Array.Resize<Hashtable>(ref res, j);

                return res;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of converter_errors/params. Null when the path is missing or the element has
        /// no attributes.
        /// </summary>
        private Hashtable GetConverterErrorsParams()
        {
            try
            {
                return ReadAttributesFromNode("converter_errors.params");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the type attribute of each root-level protocol element in document order and skips
        /// protocols without a type. The types are joined with dots and split again, so a type that
        /// contains a dot comes back as several entries. With no typed protocol the result is null,
        /// not an empty array.
        /// </summary>
        private string[] GetProtocols()
        {
            try
            {
                string[] protocols = null;
                string strprotocols = "";

                XmlNode node = xmlRoot;

                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "protocol")
                    {
                        if (node.ChildNodes[i].Attributes["type"] != null)
                            strprotocols += "." + node.ChildNodes[i].Attributes["type"].Value;
                    }
                }

                // Example: types DNP3 and NTP build ".DNP3.NTP". Dropping the first dot and
                // splitting gives DNP3 and NTP.
                if (strprotocols.Length > 1)
                {
                    strprotocols = strprotocols.Substring(1);

                    protocols = strprotocols.Split('.');
                }

                return protocols;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each protocol's type to the attributes of its first params child. A protocol with
        /// params but no type attribute, or two such protocols with the same type, raise an
        /// exception that makes the whole result null. Protocols without params get no entry.
        /// </summary>
        private Hashtable GetProtocolsParams()
        {
            try
            {
                Hashtable param_protocols = null;

                XmlNode node = this.xmlRoot;

                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "protocol")
                    {
                        for (int j = 0; j < node.ChildNodes[i].ChildNodes.Count; j++)
                        {
                            if (node.ChildNodes[i].ChildNodes[j].Name == "params")
                            {
                                if (param_protocols == null)
                                    param_protocols = new Hashtable();

                                param_protocols.Add(node.ChildNodes[i].Attributes["type"].Value, ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[j]));
                                // The break stops at the first params child, so a second one under
                                // the same protocol is not read.
                                break;
                            }
                        }
                    }
                }
                return param_protocols;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same walk as GetProtocolsParams, keyed by type, over the first keepalive child of each
        /// protocol. The same failure rules apply: a missing or repeated type makes the result
        /// null.
        /// </summary>
        private Hashtable GetProtocolsKeepAlive()
        {
            try
            {
                Hashtable keepalive_protocol = null;

                XmlNode node = this.xmlRoot;

                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "protocol")
                    {
                        for (int j = 0; j < node.ChildNodes[i].ChildNodes.Count; j++)
                        {
                            if (node.ChildNodes[i].ChildNodes[j].Name == "keepalive")
                            {
                                if (keepalive_protocol == null) keepalive_protocol = new Hashtable();

                                keepalive_protocol.Add(node.ChildNodes[i].Attributes["type"].Value, ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[j]));
                                break;
                            }
                        }
                    }
                }
                return keepalive_protocol;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same walk as GetProtocolsParams over the first tcp child of each protocol. Protocols
        /// without tcp get no entry.
        /// </summary>
        private Hashtable GetProtocolsTCPParams()
        {
            try
            {
                Hashtable tcp_protocols = null;

                XmlNode node = this.xmlRoot;

                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "protocol")
                    {
                        for (int j = 0; j < node.ChildNodes[i].ChildNodes.Count; j++)
                        {
                            if (node.ChildNodes[i].ChildNodes[j].Name == "tcp")
                            {
                                if (tcp_protocols == null) tcp_protocols = new Hashtable();

                                tcp_protocols.Add(node.ChildNodes[i].Attributes["type"].Value, ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[j]));
                                break;
                            }
                        }
                    }
                }
                return tcp_protocols;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each protocol type to the inner texts of all its remote_ip children, in order.
        /// Protocols without remote_ip get no entry. A missing or repeated type makes the whole
        /// result null.
        /// </summary>
        private Hashtable GetProtocolsRemoteIPs()
        {
            try
            {
                Hashtable ips_protocols = null;
                string[] ips_str = null;

                XmlNode node = this.xmlRoot;

                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "protocol")
                    {
                        int j = 0;
                        // Allocated for each protocol with room for every child, then trimmed to
                        // the number of remote_ip texts found.
                        ips_str = new string[node.ChildNodes[i].ChildNodes.Count];

                        for (int k = 0; k < node.ChildNodes[i].ChildNodes.Count; k++)
                        {
                            if (node.ChildNodes[i].ChildNodes[k].Name == "remote_ip")
                            {
                                ips_str[j++] = node.ChildNodes[i].ChildNodes[k].InnerText;
                            }
                        }
                        if (j > 0)
                        {
                            if (ips_protocols == null) ips_protocols = new Hashtable();
                            Array.Resize(ref ips_str, j);
                            ips_protocols.Add(node.ChildNodes[i].Attributes["type"].Value, ips_str);
                        }
                    }
                }
                return ips_protocols;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the trimmed dev_id of every device element under the first devices element that
        /// has a dev_id and is not marked disabled="1". It uses the same dot join and split as
        /// GetProtocols, so an id with a dot splits in two. An id's position in this array is the
        /// number that the per-device Get methods append to it, as long as they count the same
        /// devices.
        /// </summary>
        private string[] GetDevices()
        {
            try
            {
                string[] devices_str = null;
                string devices_str_tmp = "";

                XmlNode node = this.FindNode("devices");

                if (node == null) return null;

                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "device")
                    {
                        // A missing disabled attribute, or any value other than "1", counts as
                        // enabled.
                        if (node.ChildNodes[i].Attributes["dev_id"] != null &&
                            (node.ChildNodes[i].Attributes["disabled"] == null || node.ChildNodes[i].Attributes["disabled"].Value != "1"))
                            devices_str_tmp += "." + node.ChildNodes[i].Attributes["dev_id"].Value.Trim();
                    }
                }

                if (devices_str_tmp.Length > 1)
                {
                    devices_str_tmp = devices_str_tmp.Substring(1);

                    devices_str = devices_str_tmp.Split('.');
                }
                return devices_str;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the trimmed stat_idx values of pmu elements under protocol/pmus. FindNode takes
        /// the first protocol element of the root. If that element has no pmus, the result is null,
        /// even when a later protocol element has one.
        /// </summary>
        private string[] GetPMUs()
        {
            try
            {
                string[] pmus_str = null;
                string pmus_str_tmp = "";

                XmlNode node = this.FindNode("protocol.pmus");

                if (node == null) return null;

                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "pmu")
                    {
                        if (node.ChildNodes[i].Attributes["stat_idx"] != null)
                            pmus_str_tmp += "." + node.ChildNodes[i].Attributes["stat_idx"].Value.Trim();
                    }
                }

                if (pmus_str_tmp.Length > 1)
                {
                    pmus_str_tmp = pmus_str_tmp.Substring(1);

                    pmus_str = pmus_str_tmp.Split('.');
                }
                return pmus_str;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of devices/params. CreateXML writes them back as the devices section's own
        /// params child.
        /// </summary>
        private Hashtable GetCommonDevicesParams()
        {
            try
            {
                return ReadAttributesFromNode("devices.params");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of software/debug. CreateXML always writes a debug child, empty when this is
        /// null.
        /// </summary>
        private Hashtable GetSoftwareDebug()
        {
            try
            {
                return ReadAttributesFromNode("software.debug");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of board/params. CreateXML always writes them back under board.
        /// </summary>
        private Hashtable GetBoardParams()
        {
            try
            {
                return ReadAttributesFromNode("board.params");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of time_sync/params.
        /// </summary>
        private Hashtable GetTimesyncParams()
        {
            try
            {
                return ReadAttributesFromNode("time_sync.params");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes set on the devices element itself.
        /// </summary>
        private Hashtable GetDevicesAttribs()
        {
            try
            {
                return ReadAttributesFromNode("devices");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each enabled device's key to the attributes of its first params child. The key is
        /// the trimmed dev_id plus j, and j counts only devices that had a params child. Example:
        /// enabled devices A, B and A, all with params, give A0, B1 and A2. If B had no params, the
        /// second A would get A1 instead.
        /// </summary>
        private Hashtable GetDevicesParams()
        {
            try
            {
                Hashtable param_devices = null;

                XmlNode node = this.FindNode("devices");

                if (node == null) return null;

                for (int i = 0, j = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "device")
                    {
                        // Disabled devices are skipped before any counting, so they take no
                        // number.
                        if(node.ChildNodes[i].Attributes["disabled"] != null &&
                            node.ChildNodes[i].Attributes["disabled"].Value=="1")
                            continue;

                        for (int k = 0; k < node.ChildNodes[i].ChildNodes.Count; k++)
                        {
                            if (node.ChildNodes[i].ChildNodes[k].Name == "params")
                            {
                                if (param_devices == null)
                                    param_devices = new Hashtable();

                                // A device without a dev_id throws here, and the whole result
                                // becomes null.
                                param_devices.Add(node.ChildNodes[i].Attributes["dev_id"].Value.Trim() + j.ToString(), ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k]));
                                j++;
                                break;
                            }
                        }
                    }
                }
                return param_devices;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each pmu's trimmed stat_idx to the attributes of its first params child, with no
        /// position added. Two pmus with the same stat_idx make Add throw, and the whole result
        /// becomes null.
        /// </summary>
        private Hashtable GetPMUsParams()
        {
            try
            {
                Hashtable param_pmus = null;

                XmlNode node = this.FindNode("protocol.pmus");

                if (node == null) return null;

                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "pmu")
                    {
                        for (int k = 0; k < node.ChildNodes[i].ChildNodes.Count; k++)
                        {
                            if (node.ChildNodes[i].ChildNodes[k].Name == "params")
                            {
                                if (param_pmus == null)
                                    param_pmus = new Hashtable();

                                param_pmus.Add(node.ChildNodes[i].Attributes["stat_idx"].Value.Trim(), ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k]));
                                break;
                            }
                        }
                    }
                }
                return param_pmus;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keys each enabled device's dp rows by dev_id plus its position among the enabled
        /// devices, as in Devices. A device without a datapoints child has no entry.
        /// </summary>
        private Hashtable GetDevicesDatapoints()
        {
            try
            {
                Hashtable datapoints_devices = null;
                Hashtable[] datapoints = null;

                XmlNode node = this.FindNode("devices");

                if (node == null) return null;

                int j = 0;
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "device")
                    {
                        if (node.ChildNodes[i].Attributes["disabled"] != null &&
                            node.ChildNodes[i].Attributes["disabled"].Value == "1")
                            continue;

                        for (int k = 0; k < node.ChildNodes[i].ChildNodes.Count; k++)
                        {
                            if (node.ChildNodes[i].ChildNodes[k].Name == "datapoints")
                            {
                                int datapoints_count = 0;
                                // Sized to all children of datapoints and later trimmed to the dp
                                // rows kept. A datapoints element with no rows kept still adds an
                                // empty array for the device.
                                datapoints = new Hashtable[node.ChildNodes[i].ChildNodes[k].ChildNodes.Count];

                                for (int m = 0; m < node.ChildNodes[i].ChildNodes[k].ChildNodes.Count; m++)
                                {
                                    // ReadDisabledRows decides whether dp rows marked disabled="1"
                                    // are kept. Children not named dp are dropped either way.
                                    if (!ReadDisabledRows)
                                    {
                                        if (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Name == "dp" &&
                                            (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Attributes["disabled"] == null || node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Attributes["disabled"].Value != "1"))
                                        {
                                            datapoints[datapoints_count++] = ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k].ChildNodes[m]);
                                        }
                                    }
                                    else
                                    {
                                        if (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Name == "dp")
                                        {
                                            datapoints[datapoints_count++] = ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k].ChildNodes[m]);
                                        }
                                    }
                                }
                                Array.Resize(ref datapoints, datapoints_count);

                                if (datapoints_devices == null)
                                    datapoints_devices = new Hashtable();

                                // Keys are plain joins, so id A1 at position 0 and id A at
                                // position 10 would both give A10. Add would then throw and leave
                                // the whole table null.
                                datapoints_devices.Add(node.ChildNodes[i].Attributes["dev_id"].Value.Trim() + j.ToString(), datapoints);
                                break;
                            }
                        }
                        // j advances for every enabled device, whether or not it has datapoints,
                        // so the appended number matches the device's position in Devices.
                        j++;
                    }
                }
                return datapoints_devices;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each enabled device's key to the cmd rows from that device's own commands child. It
        /// uses the same key and counting rule as GetDevicesDatapoints and the same
        /// ReadDisabledRows filter. A device without a commands child gets no entry but still
        /// advances j.
        /// </summary>
        private Hashtable GetDevicesCollatedCommands()
        {
            try
            {
                Hashtable collated_commands_devices = null;
                Hashtable[] collated_commands = null;

                XmlNode node = this.FindNode("devices");

                if (node == null) return null;

                int j = 0;
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "device")
                    {
                        if (node.ChildNodes[i].Attributes["disabled"] != null &&
                            node.ChildNodes[i].Attributes["disabled"].Value == "1")
                            continue;

                        for (int k = 0; k < node.ChildNodes[i].ChildNodes.Count; k++)
                        {
                            if (node.ChildNodes[i].ChildNodes[k].Name == "commands")
                            {
                                int collated_commands_count = 0;
                                collated_commands = new Hashtable[node.ChildNodes[i].ChildNodes[k].ChildNodes.Count];

                                for (int m = 0; m < node.ChildNodes[i].ChildNodes[k].ChildNodes.Count; m++)
                                {
                                    if (!ReadDisabledRows)
                                    {
                                        if (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Name == "cmd" &&
                                            (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Attributes["disabled"] == null || node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Attributes["disabled"].Value != "1"))
                                        {
                                            collated_commands[collated_commands_count++] = ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k].ChildNodes[m]);
                                        }
                                    }
                                    else
                                    {
                                        if (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Name == "cmd")
                                        {
                                            collated_commands[collated_commands_count++] = ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k].ChildNodes[m]);
                                        }
                                    }
                                }

                                Array.Resize(ref collated_commands, collated_commands_count);
                                if (collated_commands_devices == null)
                                    collated_commands_devices = new Hashtable();

                                collated_commands_devices.Add(node.ChildNodes[i].Attributes["dev_id"].Value.Trim() + j.ToString(), collated_commands);
                                break;
                            }
                        }
                        j++;
                    }
                }
                return collated_commands_devices;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each enabled device's key to the row_name rows found in its section_name child. The
        /// constructor passes faults and fault, or errors and ep. Here j advances only when a
        /// device has that section, so the numbers match positions in Devices only while every
        /// enabled device has one.
        /// </summary>
        private Hashtable GetDevicesErrors(string section_name, string row_name)
        {
            try
            {
                Hashtable errors_devices = null;
                Hashtable[] error_rows = null;

                XmlNode node = this.FindNode("devices");

                if (node == null) return null;

                int j = 0;
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "device")
                    {
                        if (node.ChildNodes[i].Attributes["disabled"] != null &&
                            node.ChildNodes[i].Attributes["disabled"].Value == "1")
                            continue;

                        for (int k = 0; k < node.ChildNodes[i].ChildNodes.Count; k++)
                        {
                            if (node.ChildNodes[i].ChildNodes[k].Name == section_name)
                            {
                                int error_count = 0;
                                error_rows = new Hashtable[node.ChildNodes[i].ChildNodes[k].ChildNodes.Count];

                                for (int m = 0; m < node.ChildNodes[i].ChildNodes[k].ChildNodes.Count; m++)
                                {
                                    if (!ReadDisabledRows)
                                    {
                                        if (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Name == row_name &&
                                            (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Attributes["disabled"] == null || node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Attributes["disabled"].Value != "1"))
                                        {
                                            error_rows[error_count++] = ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k].ChildNodes[m]);
                                        }
                                    }
                                    else
                                    {
                                        if (node.ChildNodes[i].ChildNodes[k].ChildNodes[m].Name == row_name)
                                        {
                                            error_rows[error_count++] = ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k].ChildNodes[m]);
                                        }
                                    }
                                }

                                Array.Resize(ref error_rows, error_count);
                                if (errors_devices == null)
                                    errors_devices = new Hashtable();

                                errors_devices.Add(node.ChildNodes[i].Attributes["dev_id"].Value.Trim() + j.ToString(), error_rows);
                                j++;
                                break;
                            }
                        }
                    }
                }
                return errors_devices;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each enabled device's key to the attributes of the first params element inside its
        /// errors child. It always looks under errors, even for boards whose rows the constructor
        /// reads from faults. j advances only when such params are found.
        /// </summary>
        private Hashtable GetDevicesErrorsParams()
        {
            try
            {
                Hashtable errors_devices_params = null;

                XmlNode node = this.FindNode("devices");

                if (node == null) return null;

                for (int i = 0, j = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "device")
                    {
                        if (node.ChildNodes[i].Attributes["disabled"] != null &&
                            node.ChildNodes[i].Attributes["disabled"].Value == "1")
                            continue;

                        for (int k = 0; k < node.ChildNodes[i].ChildNodes.Count; k++)
                        {
                            if (node.ChildNodes[i].ChildNodes[k].Name == "errors")
                            {
                                for (int l = 0; l < node.ChildNodes[i].ChildNodes[k].ChildNodes.Count; l++)
                                {
                                    if (node.ChildNodes[i].ChildNodes[k].ChildNodes[l].Name == "params")
                                    {
                                        if (errors_devices_params == null)
                                            errors_devices_params = new Hashtable();

                                        errors_devices_params.Add(node.ChildNodes[i].Attributes["dev_id"].Value.Trim() + j.ToString(), ReadAttributesFromNode(node.ChildNodes[i].ChildNodes[k].ChildNodes[l]));
                                        j++;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                return errors_devices_params;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the cmd rows directly under devices/commands and always leaves out those marked
        /// disabled="1", whatever ReadDisabledRows says. No commands element gives null. A commands
        /// element with no enabled cmd gives an empty array.
        /// </summary>
        private Hashtable[] GetDevicesCommands()
        {
            try
            {
                XmlNode node = this.FindNode("devices.commands");

                if (node == null) return null;

                Hashtable[] devices_commands = null;

                int j = 0;
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    if (node.ChildNodes[i].Name == "cmd" && 
                        (node.ChildNodes[i].Attributes["disabled"]==null || 
                        node.ChildNodes[i].Attributes["disabled"].Value!="1"))
                    {
                        if (devices_commands == null)
                            devices_commands = new Hashtable[node.ChildNodes.Count];

                        devices_commands[j++] = ReadAttributesFromNode(node.ChildNodes[i]);
                    }
                }
                Array.Resize(ref devices_commands, j);

                return devices_commands;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of the board element. The constructor reads its type entry straight
        /// afterwards, so a file without a board type ends in the constructor's catch.
        /// </summary>
        private Hashtable GetBoard()
        {
            try
            {
                return ReadAttributesFromNode("board");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of the software element. When the board type is TK860, TK885, TK885-1 or
        /// TK8xx, the constructor and CreateXML read its application entry, so it must be present
        /// then.
        /// </summary>
        private Hashtable GetSoftware()
        {
            try
            {
                return ReadAttributesFromNode("software");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of the info element.
        /// </summary>
        private Hashtable GetInfo()
        {
            try
            {
                return ReadAttributesFromNode("info");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of the root's dcf77 element. Its logging and device children are read by the
        /// two methods below.
        /// </summary>
        private Hashtable GetDCF77()
        {
            try
            {
                return ReadAttributesFromNode("dcf77");
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetDCF77logging()
        {
            try
            {
                return ReadAttributesFromNode("dcf77.logging");
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetDCF77device()
        {
            try
            {
                return ReadAttributesFromNode("dcf77.device");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of the cse element. Its logging, device and listenport children are read the
        /// same way below.
        /// </summary>
        private Hashtable GetCSE()
        {
            try
            {
                return ReadAttributesFromNode("cse");
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetCSElogging()
        {
            try
            {
                return ReadAttributesFromNode("cse.logging");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the first logging child of the protocol typed comserver, and falls back to one
        /// typed CSO. FindNodeWithAttribute compares the type with case, so other spellings are not
        /// found.
        /// </summary>
        private Hashtable GetCSlogging()
        {
            try
            {
                XmlNode nodProt = this.FindNodeWithAttribute("protocol", "type", "comserver");
                if (nodProt == null)
                    nodProt = this.FindNodeWithAttribute("protocol", "type", "CSO");
                // Null when neither type is present.
                if (nodProt == null) return null;

                for (int i = 0; i < nodProt.ChildNodes.Count; i++)
                {
                    if (nodProt.ChildNodes[i].Name == "logging")
                    {
                        return ReadAttributesFromNode(nodProt.ChildNodes[i]);
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup as GetCSlogging, for the first controller child of the comserver or CSO
        /// protocol.
        /// </summary>
        private Hashtable GetCScontroller()
        {
            try
            {
                XmlNode nodProt = this.FindNodeWithAttribute("protocol", "type", "comserver");

                if (nodProt == null)
                    nodProt = this.FindNodeWithAttribute("protocol", "type", "CSO");
                if (nodProt == null) return null;

                for (int i = 0; i < nodProt.ChildNodes.Count; i++)
                {
                    if (nodProt.ChildNodes[i].Name == "controller")
                    {
                        return ReadAttributesFromNode(nodProt.ChildNodes[i]);
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetCSEdevice()
        {
            try
            {
                return ReadAttributesFromNode("cse.device");
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetCSElistenport()
        {
            try
            {
                return ReadAttributesFromNode("cse.listenport");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the server rows under the first sendports child found inside a cse element. As
        /// in GetCSChannels, sendports without servers gives an empty array and no sendports gives
        /// null.
        /// </summary>
        private System.Collections.Hashtable[] GetCSEsendports()
        {
            try
            {
                XmlNode root = this.xmlRoot;
                for (int i = 0; i < root.ChildNodes.Count; i++)
                {
                    if (root.ChildNodes[i].Name == "cse")
                    {
                        XmlNode node_cse = root.ChildNodes[i];
                        for (int j = 0; j < node_cse.ChildNodes.Count; j++)
                        {
                            if (node_cse.ChildNodes[j].Name == "sendports")
                            {
                                Hashtable[] send_ports = null;
                                int count = 0;
                                for (int k = 0; k < node_cse.ChildNodes[j].ChildNodes.Count; k++)
                                {
                                    if (node_cse.ChildNodes[j].ChildNodes[k].Name == "server")
                                    {
                                        if (send_ports == null) send_ports = new Hashtable[node_cse.ChildNodes[j].ChildNodes.Count];
                                        send_ports[count++] = ReadAttributesFromNode(node_cse.ChildNodes[j].ChildNodes[k]);
                                    }
                                }
                                Array.Resize<Hashtable>(ref send_ports, count);
                                return send_ports;
                            }
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of the trigger element. Its logging, device, goose and timing children are
        /// read by the methods that follow.
        /// </summary>
        private Hashtable GetTrg()
        {
            try
            {
                return ReadAttributesFromNode("trigger");
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetTrglogging()
        {
            try
            {
                return ReadAttributesFromNode("trigger.logging");
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetTrgdevice()
        {
            try
            {
                return ReadAttributesFromNode("trigger.device");
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetTrggoose()
        {
            try
            {
                return ReadAttributesFromNode("trigger.goose");
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetTrgtiming()
        {
            try
            {
                return ReadAttributesFromNode("trigger.timing");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of the first FileTransfer child of the protocol typed IEC61850, matched with
        /// case.
        /// </summary>
        private Hashtable GetFileTransfer()
        {
            try
            {
                XmlNode nodProt = this.FindNodeWithAttribute("protocol", "type", "IEC61850");
                if (nodProt == null) return null;

                for (int i = 0; i < nodProt.ChildNodes.Count; i++)
                {
                    if (nodProt.ChildNodes[i].Name == "FileTransfer")
                    {
                        return ReadAttributesFromNode(nodProt.ChildNodes[i]);
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of the first ReciFiles child inside a FileTransfer of the IEC61850 protocol.
        /// GetEorDFiles does the same for EorDFiles.
        /// </summary>
        private Hashtable GetReciFiles()
        {
            try
            {
                XmlNode nodProt = this.FindNodeWithAttribute("protocol", "type", "IEC61850");
                if (nodProt == null) return null;

                for (int i = 0; i < nodProt.ChildNodes.Count; i++)
                {
                    if (nodProt.ChildNodes[i].Name == "FileTransfer")
                    {
                        for (int j = 0; j < nodProt.ChildNodes[i].ChildNodes.Count; j++)
                        {
                            if (nodProt.ChildNodes[i].ChildNodes[j].Name == "ReciFiles")
                                return ReadAttributesFromNode(nodProt.ChildNodes[i].ChildNodes[j]);
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private Hashtable GetEorDFiles()
        {
            try
            {
                XmlNode nodProt = this.FindNodeWithAttribute("protocol", "type", "IEC61850");
                if (nodProt == null) return null;

                for (int i = 0; i < nodProt.ChildNodes.Count; i++)
                {
                    if (nodProt.ChildNodes[i].Name == "FileTransfer")
                    {
                        for (int j = 0; j < nodProt.ChildNodes[i].ChildNodes.Count; j++)
                        {
                            if (nodProt.ChildNodes[i].ChildNodes[j].Name == "EorDFiles")
                                return ReadAttributesFromNode(nodProt.ChildNodes[i].ChildNodes[j]);
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attributes of ComBeh/Commands/Origin under the IEC61850 protocol. Null when the
        /// protocol, the path or the attributes are missing.
        /// </summary>
        private Hashtable GetCmdOrigin()
        {
            try
            {
                XmlNode nodProt = this.FindNodeWithAttribute("protocol", "type", "IEC61850");
                if (nodProt == null) return null;
                // Here FindNode starts from the IEC61850 protocol node instead of the root.
                nodProt = FindNode("ComBeh.Commands.Origin", nodProt);
                if (nodProt == null) return null;
                return ReadAttributesFromNode(nodProt);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each Adapter's type attribute to its text under Communication/SubNetwork/PhysConn
        /// of the IEC61850 protocol. A PhysConn with no adapters gives an empty table. An Adapter
        /// without a type uses an empty key. An Adapter with no text, or two with the same type,
        /// make the whole result null.
        /// </summary>
        private Hashtable GetAdapters()
        {
            try
            {
                Hashtable adpt = null;

                XmlNode nodProt = this.FindNodeWithAttribute("protocol", "type", "IEC61850");
                if (nodProt == null) return null;
                nodProt = FindNode("Communication.SubNetwork.PhysConn", nodProt);
                if (nodProt == null) return null;

                adpt = new Hashtable();

                for (int i = 0; i < nodProt.ChildNodes.Count; i++)
                {
                    if (nodProt.ChildNodes[i].Name == "Adapter")
                    {
                        string k = ReadAttributeFromNode(nodProt.ChildNodes[i], "type");
                        // FirstChild is the adapter's text node, so its Value is the text. An
                        // empty Adapter has no FirstChild, and this line throws.
                        string v = nodProt.ChildNodes[i].FirstChild.Value;
                        adpt.Add(k, v);
                    }
                }
                return adpt;
            }
            catch
            {
                return null;
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Setting this changes which protocol elements CreateXML writes. The per-protocol tables
        /// are looked up by these same strings.
        /// </summary>
        public string[] Protocols
        {
            get { return myProtocols; }
            set { myProtocols = value; }
        }

        /// <summary>
        /// Must stay in step with the keys of the per-device tables, because CreateXML looks up
        /// each entry as its text plus its index.
        /// </summary>
        public string[] Devices
        {
            get { return myDevices; }
            set { myDevices = value; }
        }

        /// <summary>
        /// CreateXML writes these as pmu elements only under a protocol typed C37118.
        /// </summary>
        public string[] PMUs
        {
            get { return myPMUs; }
            set { myPMUs = value; }
        }

        public Hashtable CommonDevicesParams
        {
            get { return myCommonDevicesParams; }
            set { myCommonDevicesParams = value; }
        }

        /// <summary>
        /// CreateXML reads its type entry whenever a device is written, so it needs one then.
        /// </summary>
        public Hashtable Board
        {
            get { return myBoard; }
            set { myBoard = value; }
        }

        /// <summary>
        /// Its application entry is read together with the board type when the error section is
        /// chosen.
        /// </summary>
        public Hashtable Software
        {
            get { return mySoftware; }
            set { mySoftware = value; }
        }

        public Hashtable SoftwareDebug
        {
            get { return mySoftwareDebug; }
            set { mySoftwareDebug = value; }
        }

        public Hashtable ConverterErrorsParams
        {
            get { return myConverterErrorsParams; }
            set { myConverterErrorsParams = value; }
        }

        /// <summary>
        /// Written back as ep rows under converter_errors, in array order.
        /// </summary>
        public Hashtable[] ConverterErrors
        {
            get { return myConverterErrors; }
            set { myConverterErrors = value; }
        }

        /// <summary>
        /// A null value leaves out the commands element. An empty array writes it with
        /// disabled="1".
        /// </summary>
        public Hashtable[] DevicesCommands
        {
            get { return myDevicesCommands; }
            set { myDevicesCommands = value; }
        }

        /// <summary>
        /// Values are Hashtable arrays keyed by device key. CreatePartialXML also looks them up by
        /// that key.
        /// </summary>
        public Hashtable DevicesDatapoints
        {
            get { return myDevicesDatapoints; }
            set { myDevicesDatapoints = value; }
        }

        /// <summary>
        /// Values are Hashtable arrays keyed by device key, written as each device's own cmd rows.
        /// </summary>
        public Hashtable DevicesCollatedCommands
        {
            get { return myDevicesCollatedCommands; }
            set { myDevicesCollatedCommands = value; }
        }

        /// <summary>
        /// Values are Hashtable arrays written as ep rows, or as fault rows for TK8xx boards
        /// running IEC103.
        /// </summary>
        public Hashtable DevicesErrors
        {
            get { return myDevicesErrors; }
            set { myDevicesErrors = value; }
        }

        /// <summary>
        /// Values are Hashtables keyed by device key. A missing entry writes an empty params
        /// element.
        /// </summary>
        public Hashtable DevicesParams
        {
            get { return myDevicesParams; }
            set { myDevicesParams = value; }
        }

        public Hashtable DevicesAttribs
        {
            get { return myDevicesAttribs; }
            set { myDevicesAttribs = value; }
        }

        /// <summary>
        /// Keyed by the stat_idx text exactly as it appears in PMUs.
        /// </summary>
        public Hashtable PMUsParams
        {
            get { return myPMUsParams; }
            set { myPMUsParams = value; }
        }

        /// <summary>
        /// Values are Hashtables keyed by protocol type.
        /// </summary>
        public Hashtable ProtocolsParams
        {
            get { return myProtocolsParams; }
            set { myProtocolsParams = value; }
        }

        public Hashtable ProtocolsTCPParams
        {
            get { return myProtocolsTCPParams; }
            set { myProtocolsTCPParams = value; }
        }

        public Hashtable ProtocolsKeepAlive
        {
            get { return myProtocolsKeepAlive; }
            set { myProtocolsKeepAlive = value; }
        }

        public Hashtable DevicesErrorsParams
        {
            get { return myDevicesErrorsParams; }
            set { myDevicesErrorsParams = value; }
        }

        public Hashtable Info
        {
            get { return myInfo; }
            set { myInfo = value; }
        }

        /// <summary>
        /// Values are string arrays. Each entry becomes one remote_ip element, empty texts
        /// included.
        /// </summary>
        public Hashtable ProtocolsRemoteIPs
        {
            get { return myProtocolsRemoteIPs; }
            set { myProtocolsRemoteIPs = value; }
        }

        public Hashtable[] IEC104Channels
        {
            get { return myIEC104Channels; }
            set { myIEC104Channels = value; }
        }

        public Hashtable[] CSChannels
        {
            get { return myCSChannels; }
            set { myCSChannels = value; }
        }

        /// <summary>
        /// Written as the params child of board, empty when null.
        /// </summary>
        public Hashtable BoardParams
        {
            get { return myBoardParams; }
            set { myBoardParams = value; }
        }

        /// <summary>
        /// CreateXML always writes time_sync/params, empty when this is null.
        /// </summary>
        public Hashtable TimesyncParams
        {
            get { return myTimesyncParams; }
            set { myTimesyncParams = value; }
        }

        /// <summary>
        /// The logging, device, listenport and sendports tables are written only while this one is
        /// set.
        /// </summary>
        public Hashtable CSE
        {
            get { return myCSE; }
            set { myCSE = value; }
        }
        public Hashtable CSElogging
        {
            get { return myCSElogging; }
            set { myCSElogging = value; }
        }
        public Hashtable CSEdevice
        {
            get { return myCSEdevice; }
            set { myCSEdevice = value; }
        }
        public Hashtable CSElistenport
        {
            get { return myCSElistenport; }
            set { myCSElistenport = value; }
        }
        public Hashtable[] CSEsendports
        {
            get { return myCSEsendports; }
            set { myCSEsendports = value; }
        }

        /// <summary>
        /// DCF77logging and DCF77device are written only while this one is set.
        /// </summary>
        public Hashtable DCF77
        {
            get { return myDCF77; }
            set { myDCF77 = value; }
        }
        public Hashtable DCF77logging
        {
            get { return myDCF77logging; }
            set { myDCF77logging = value; }
        }
        public Hashtable DCF77device
        {
            get { return myDCF77device; }
            set { myDCF77device = value; }
        }

        public Hashtable CSlogging
        {
            get { return myCSlogging; }
            set { myCSlogging = value; }
        }
        public Hashtable CScontroller
        {
            get { return myCScontroller; }
            set { myCScontroller = value; }
        }

        /// <summary>
        /// The trigger children are written only while this one is set.
        /// </summary>
        public Hashtable Trg
        {
            get { return myTrg; }
            set { myTrg = value; }
        }
        public Hashtable Trglogging
        {
            get { return myTrglogging; }
            set { myTrglogging = value; }
        }
        public Hashtable Trgdevice
        {
            get { return myTrgdevice; }
            set { myTrgdevice = value; }
        }
        public Hashtable Trgtiming
        {
            get { return myTrgtiming; }
            set { myTrgtiming = value; }
        }
        public Hashtable Trggoose
        {
            get { return myTrggoose; }
            set { myTrggoose = value; }
        }

        /// <summary>
        /// ReciFiles and EorDFiles are written only inside FileTransfer, so they are left out while
        /// this is null.
        /// </summary>
        public Hashtable FileTransfer
        {
            get { return myFileTransfer; }
            set { myFileTransfer = value; }
        }
        public Hashtable ReciFiles
        {
            get { return myReciFiles; }
            set { myReciFiles = value; }
        }
        public Hashtable EorDFiles
        {
            get { return myEorDFiles; }
            set { myEorDFiles = value; }
        }
        public Hashtable CmdOrigin
        {
            get { return myCmdOrigin; }
            set { myCmdOrigin = value; }
        }
        /// <summary>
        /// Keys become Adapter type attributes and values become their text.
        /// </summary>
        public Hashtable Adapters
        {
            get { return myAdapters; }
            set { myAdapters = value; }
        }
        #endregion
        #region Other
        /// <summary>
        /// Returns FileName unchanged when no file of that name exists. Otherwise it appends 1, 2
        /// and so on before the extension until a free name is found. Example: with report.xml and
        /// report1.xml present, the result is report2.xml under the full path. Once a number is
        /// added, the name is built from the full path, so a relative input comes back absolute.
        /// </summary>
        public static string GetUniqueFilename(string FileName)
        {


            int j = 0;
            string basename = "";
            // Check whether the Temp File Already exists or Not

            if (File.Exists(FileName))
            {
                // The base name is cut at the last dot only when there is an extension, so a dot
                // in a folder name is never taken as one.
                FileInfo fInfo = new FileInfo(FileName);

                // Finding the Filename without Extension
                if (!string.IsNullOrEmpty(fInfo.Extension))
                    basename = fInfo.FullName.Substring(0, fInfo.FullName.LastIndexOf('.'));
                else
                    basename = fInfo.FullName;

                // Each try starts again from basename, so the numbers replace each other rather
                // than add up: report1.xml, then report2.xml.
                while (File.Exists(FileName))    // Do Until TempFileName doesn't already exist
                {
                    j++;
                    FileName = basename + j.ToString() + fInfo.Extension;
                }
            }
            return FileName;
        }
        #endregion

        #region Writing Environment
        /// <summary>
        /// Writes a winconfig file holding only one device's commands or datapoints, taken from
        /// DevicesCollatedCommands or DevicesDatapoints under key sdn. The modes full and
        /// part_referenced_datapoints, and any other mode, return before a file is written. A
        /// missing key still writes an empty commands or datapoints element. Failures are logged
        /// and rethrown with Texts[101].
        /// </summary>
        public void CreatePartialXML(string fileName, e_export_modes emode, string sdn)
        {
            XmlTextWriter xtwWriter = null;

            try
            {
                XmlDocument newXMLDoc = new XmlDocument();
                // Starts a new document in memory. The loaded tree is not used, only the fields.
                newXMLDoc.LoadXml("<winconfig version='1.0'></winconfig>");

                // The declaration is inserted before root rather than appended, so it leads the
                // file and root stays the only element.
                XmlDeclaration xmldecl = newXMLDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");

                // Add the new node to the document.
                XmlElement root = newXMLDoc.DocumentElement;
                newXMLDoc.InsertBefore(xmldecl, root);

                XmlElement newNode = null;
                string prefix = "";

                // Only the two part modes build a node. Every other branch returns before the
                // writer is created.
                switch (emode)
                {
                    case e_export_modes.full:
                        return;
                    case e_export_modes.part_commands:
                        // commands
                        newNode = newXMLDoc.CreateElement("commands");
                        prefix = "cmd";
                        // sdn must be the full device key, dev_id plus position, as in the
                        // per-device tables, not the bare id.
                        if (myDevicesCollatedCommands != null)
                        {
                            if (((Hashtable[])myDevicesCollatedCommands[sdn]) != null)
                            {
                                foreach (Hashtable row in ((Hashtable[])myDevicesCollatedCommands[sdn]))
                                {
                                    XmlElement childNode = newXMLDoc.CreateElement(prefix);

                                    foreach (DictionaryEntry row1 in row)
                                    {
                                        childNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                    }
                                    newNode.AppendChild(childNode);
                                }
                            }
                        }
                        break;
                    case e_export_modes.part_datapoints:
                        // datapoints
                        newNode = newXMLDoc.CreateElement("datapoints");
                        prefix = "dp";
                        if (myDevicesDatapoints != null)
                        {
                            if (((Hashtable[])myDevicesDatapoints[sdn]) != null)
                            {
                                foreach (Hashtable row in ((Hashtable[])myDevicesDatapoints[sdn]))
                                {
                                    XmlElement childNode = newXMLDoc.CreateElement(prefix);

                                    foreach (DictionaryEntry row1 in row)
                                    {
                                        childNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                    }
                                    newNode.AppendChild(childNode);
                                }
                            }
                        }
                        break;
                    case e_export_modes.part_referenced_datapoints:
                        return;
                    default:
                        return;
                }

                root.AppendChild(newNode);

                // The file is created only after the document is complete, so an exception while
                // building leaves no new file.
                xtwWriter = new XmlTextWriter(fileName, Encoding.UTF8);
                xtwWriter.Formatting = Formatting.Indented;

                newXMLDoc.Save(xtwWriter);
                xtwWriter.Flush();
            }
            catch (Exception exc)
            {
                // Drops the loaded document before rethrowing. FindNode works from xmlRoot, which
                // is left as it was.
                xml = null;

                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + exc.Message, Log.eCategory.error);
                throw new ApplicationException(Texts[101].Value, exc);
            }
            finally
            {
                if (xtwWriter != null)
                {
                    xtwWriter.Close();
                    xtwWriter = null;
                }
            }
        }

        /// <summary>
        /// Builds a full winconfig document from the fields and writes it indented, as UTF-8, to
        /// fileName. Sections come in a fixed order: board with params, cse, trigger, dcf77,
        /// software with debug, info, converter_errors, one element per protocol, time_sync and
        /// devices. board, software, info, time_sync and devices are always written, empty when
        /// their tables are null. The other sections are written only when their tables exist.
        /// </summary>
        public void CreateXML(string fileName)
        {
            XmlTextWriter xtwWriter = null;

            try
            {
                XmlDocument newXMLDoc = new XmlDocument();
                newXMLDoc.LoadXml("<winconfig version='1.0'></winconfig>");

                XmlDeclaration xmldecl = newXMLDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");

                // Add the new node to the document.
                XmlElement root = newXMLDoc.DocumentElement;
                newXMLDoc.InsertBefore(xmldecl, root);

                // board is always the first child of root, with no attributes when Board is null.
                XmlElement newNode = newXMLDoc.CreateElement("board");
                if (myBoard != null)
                    foreach (DictionaryEntry row in myBoard)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                root.AppendChild(newNode);

                newNode = newXMLDoc.CreateElement("params");
                if (myBoardParams != null)
                    foreach (DictionaryEntry row in myBoardParams)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                // root.ChildNodes[0] is the board element just appended, since the declaration
                // sits beside root, not inside it. Moving any section before board would put these
                // params in the wrong place.
                root.ChildNodes[0].AppendChild(newNode);
                // TK60
                if (myCSE != null)
                {
                    newNode = newXMLDoc.CreateElement("cse");
                    foreach (DictionaryEntry row in myCSE)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                    XmlNode nodeCSE = root.AppendChild(newNode);
                    if (myCSElogging != null)
                    {
                        newNode = newXMLDoc.CreateElement("logging");
                        foreach (DictionaryEntry row in myCSElogging)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeCSE.AppendChild(newNode);
                    }
                    if (myCSEdevice != null)
                    {
                        newNode = newXMLDoc.CreateElement("device");
                        foreach (DictionaryEntry row in myCSEdevice)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeCSE.AppendChild(newNode);
                    }
                    if (myCSElistenport != null)
                    {
                        newNode = newXMLDoc.CreateElement("listenport");
                        foreach (DictionaryEntry row in myCSElistenport)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeCSE.AppendChild(newNode);
                    }
                    if (myCSEsendports != null)
                    {
                        newNode = newXMLDoc.CreateElement("sendports");
                        XmlNode nodeSEP = nodeCSE.AppendChild(newNode);
                        foreach (Hashtable row in myCSEsendports)
                        {
                            newNode = newXMLDoc.CreateElement("server");
                            foreach (DictionaryEntry row1 in row)
                                newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                            nodeSEP.AppendChild(newNode);
                        }
                    }
                }
                // TK62
                if (myTrg != null)
                {
                    newNode = newXMLDoc.CreateElement("trigger");
                    foreach (DictionaryEntry row in myTrg)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                    XmlNode nodeTrg = root.AppendChild(newNode);
                    if (myTrglogging != null)
                    {
                        newNode = newXMLDoc.CreateElement("logging");
                        foreach (DictionaryEntry row in myTrglogging)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeTrg.AppendChild(newNode);
                    }
                    if (myTrgdevice != null)
                    {
                        newNode = newXMLDoc.CreateElement("device");
                        foreach (DictionaryEntry row in myTrgdevice)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeTrg.AppendChild(newNode);
                    }
                    if (myTrgtiming != null)
                    {
                        newNode = newXMLDoc.CreateElement("timing");
                        foreach (DictionaryEntry row in myTrgtiming)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeTrg.AppendChild(newNode);
                    }
                    if (myTrggoose != null)
                    {
                        newNode = newXMLDoc.CreateElement("goose");
                        foreach (DictionaryEntry row in myTrggoose)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeTrg.AppendChild(newNode);
                    }
                }
                // TK65
                if (myDCF77 != null)
                {
                    newNode = newXMLDoc.CreateElement("dcf77");
                    foreach (DictionaryEntry row in myDCF77)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                    XmlNode nodeDCF77 = root.AppendChild(newNode);
                    if (myDCF77logging != null)
                    {
                        newNode = newXMLDoc.CreateElement("logging");
                        foreach (DictionaryEntry row in myDCF77logging)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeDCF77.AppendChild(newNode);
                    }
                    if (myDCF77device != null)
                    {
                        newNode = newXMLDoc.CreateElement("device");
                        foreach (DictionaryEntry row in myDCF77device)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        nodeDCF77.AppendChild(newNode);
                    }
                }

                // software and its debug child are always written, debug empty when SoftwareDebug
                // is null.
                newNode = newXMLDoc.CreateElement("software");
                if (mySoftware != null)
                    foreach (DictionaryEntry row in mySoftware)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                XmlNode root_software_node = root.AppendChild(newNode);

                newNode = newXMLDoc.CreateElement("debug");
                if (mySoftwareDebug != null)
                    foreach (DictionaryEntry row in mySoftwareDebug)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                root_software_node.AppendChild(newNode);

                // info is always written, with no attributes when Info is null.
                newNode = newXMLDoc.CreateElement("info");
                if (myInfo != null)
                    foreach (DictionaryEntry row in myInfo)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                root.AppendChild(newNode);

                // converter_errors is written when either table exists, and its params child is
                // written even when empty.
                if (myConverterErrors != null || myConverterErrorsParams != null)
                {
                    XmlNode converter_errors = root.AppendChild(newXMLDoc.CreateElement("converter_errors"));

                    newNode = newXMLDoc.CreateElement("params");
                    if (myConverterErrorsParams != null)
                        foreach (DictionaryEntry row in myConverterErrorsParams)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                    converter_errors.AppendChild(newNode);

                    if (myConverterErrors != null)
                        foreach (Hashtable row in myConverterErrors)
                        {
                            newNode = newXMLDoc.CreateElement("ep");
                            foreach (DictionaryEntry row1 in row)
                                newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                            converter_errors.AppendChild(newNode);
                        }
                    
                }

                // protocols
                XmlElement node_protocol = null;

                // Each protocol element gets params, tcp and keepalive from the tables keyed by
                // its type, then remote_ip elements, then children that depend on the exact type.
                if (myProtocols != null)
                    foreach (string protocol in myProtocols)
                    {
                        node_protocol = newXMLDoc.CreateElement("protocol");
                        node_protocol.SetAttribute("type", protocol);

                        if (myProtocolsParams != null)
                            if (((Hashtable)myProtocolsParams[protocol]) != null)
                            {
                                newNode = newXMLDoc.CreateElement("params");
                                foreach (DictionaryEntry row1 in ((Hashtable)myProtocolsParams[protocol]))
                                    newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                node_protocol.AppendChild(newNode);
                            }
                        // The appends of the same element further down only move it to where it
                        // already is, the end of root, so each protocol appears once.
                        root.AppendChild(node_protocol);

                        if (myProtocolsTCPParams != null)
                            if (((Hashtable)myProtocolsTCPParams[protocol]) != null)
                            {
                                newNode = newXMLDoc.CreateElement("tcp");
                                foreach (DictionaryEntry row1 in ((Hashtable)myProtocolsTCPParams[protocol]))
                                    newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                node_protocol.AppendChild(newNode);
                            }
                        root.AppendChild(node_protocol);

                        if (myProtocolsKeepAlive != null)
                            if (((Hashtable)myProtocolsKeepAlive[protocol]) != null)
                            {
                                newNode = newXMLDoc.CreateElement("keepalive");
                                foreach (DictionaryEntry row1 in ((Hashtable)myProtocolsKeepAlive[protocol]))
                                    newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                node_protocol.AppendChild(newNode);
                            }
                        root.AppendChild(node_protocol);

                        // One remote_ip element is written per array entry, empty texts included.
                        if (myProtocolsRemoteIPs != null)
                            if (((string[])myProtocolsRemoteIPs[protocol]) != null)
                                foreach (string ip in ((string[])myProtocolsRemoteIPs[protocol]))
                                {
                                    newNode = newXMLDoc.CreateElement("remote_ip");
                                    newNode.InnerText = ip;
                                    node_protocol.AppendChild(newNode);
                                }
                        // The type tests here compare exactly and with case: IEC104 gets channels;
                        // comserver or CSO get logging, controller and channels; C37118 gets pmus;
                        // IEC61850 gets file transfer, origin and adapters.
                        if (protocol == "IEC104")
                        {
                            if (myIEC104Channels != null)
                            {
                                XmlNode node_channels = node_protocol.AppendChild(newXMLDoc.CreateElement("channels"));
                                foreach (Hashtable row in myIEC104Channels)
                                {
                                    newNode = newXMLDoc.CreateElement("channel");
                                    foreach (DictionaryEntry row1 in row)
                                        newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                    node_channels.AppendChild(newNode);
                                }
                            }
                        }
                        // The CS tables are written under every protocol named comserver or CSO,
                        // so a list holding both would repeat them.
                        if (protocol == "comserver" || protocol == "CSO")
                        {
                            if (myCSlogging != null)
                            {
                                newNode = newXMLDoc.CreateElement("logging");
                                foreach (DictionaryEntry row1 in myCSlogging)
                                    newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                node_protocol.AppendChild(newNode);
                            }
                            if (myCScontroller != null)
                            {
                                newNode = newXMLDoc.CreateElement("controller");
                                foreach (DictionaryEntry row1 in myCScontroller)
                                    newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                node_protocol.AppendChild(newNode);
                            }
                            if (myCSChannels != null)
                            {
                                XmlNode node_channels = node_protocol.AppendChild(newXMLDoc.CreateElement("channels"));
                                foreach (Hashtable row in myCSChannels)
                                {
                                    newNode = newXMLDoc.CreateElement("channel");
                                    foreach (DictionaryEntry row1 in row)
                                        newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                    node_channels.AppendChild(newNode);
                                }
                            }
                        }
                        // pmus is written only under a protocol typed C37118, and only while PMUs
                        // is set.
                        if (protocol == "C37118")
                            if (myPMUs != null)
                            {
                                XmlElement node_pmus = null;
                                node_pmus = newXMLDoc.CreateElement("pmus");
                                
                                // Each pmu element gets its stat_idx and a params child, empty
                                // when PMUsParams has no entry for that stat_idx.
                                foreach (string pmu in myPMUs)
                                {
                                    XmlElement node_pmu = newXMLDoc.CreateElement("pmu");
                                    node_pmu.SetAttribute("stat_idx", pmu.Trim());
                                    XmlElement node_pmu_params = newXMLDoc.CreateElement("params");
                                    if (myPMUsParams != null)
                                        if (((Hashtable)myPMUsParams[pmu]) != null)
                                            foreach (DictionaryEntry row in ((Hashtable)myPMUsParams[pmu]))
                                                node_pmu_params.SetAttribute(row.Key.ToString(), row.Value.ToString());
                                    node_pmu.AppendChild(node_pmu_params);
                                    node_pmus.AppendChild(node_pmu);
                                }
                                node_protocol.AppendChild(node_pmus);
                            }

                        // IEC-61850
                        if (protocol == "IEC61850")
                        {
                            if (myFileTransfer != null)
                            {
                                newNode = newXMLDoc.CreateElement("FileTransfer");
                                foreach (DictionaryEntry row in myFileTransfer)
                                    newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                                XmlNode node_fts = node_protocol.AppendChild(newNode);
                                if (myReciFiles != null)
                                {
                                    newNode = newXMLDoc.CreateElement("ReciFiles");
                                    foreach (DictionaryEntry row in myReciFiles)
                                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                                    node_fts.AppendChild(newNode);
                                }
                                if (myEorDFiles != null)
                                {
                                    newNode = newXMLDoc.CreateElement("EorDFiles");
                                    foreach (DictionaryEntry row in myEorDFiles)
                                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                                    node_fts.AppendChild(newNode);
                                }
                            }
                            if (myCmdOrigin != null)
                            {
                                newNode = newXMLDoc.CreateElement("Origin");
                                foreach (DictionaryEntry row in myCmdOrigin)
                                    newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                                // ComBeh and Commands are created as new, otherwise empty elements
                                // to hold Origin, giving the path that GetCmdOrigin reads.
                                node_protocol.AppendChild(newXMLDoc.CreateElement("ComBeh")).AppendChild(newXMLDoc.CreateElement("Commands")).AppendChild(newNode);
                            }
                            // PhysConn and its parents are created only when Adapters is set. Each
                            // entry becomes an Adapter with its key as type and its value as text.
                            if (myAdapters != null)
                            {
                                XmlNode nodPhysC = node_protocol.AppendChild(newXMLDoc.CreateElement("Communication")).AppendChild(newXMLDoc.CreateElement("SubNetwork"));
                                newNode = newXMLDoc.CreateElement("PhysConn");
                                // PhysConn always gets type Ethernet. No type read from a file is
                                // kept for it.
                                newNode.SetAttribute("type", "Ethernet");
                                nodPhysC.AppendChild(newNode);
                                foreach (DictionaryEntry row in myAdapters)
                                {
                                    newNode = newXMLDoc.CreateElement("Adapter");
                                    newNode.SetAttribute("type", row.Key.ToString());
                                    newNode.InnerText = row.Value.ToString();
                                    nodPhysC.AppendChild(newNode);
                                }
                            }
                        }
                        // IEC-61850
                    }

                // time sync section
                XmlElement newSubNode = null;
                // time_sync with a params child is always written, empty when TimesyncParams is
                // null.
                newSubNode = newXMLDoc.CreateElement("time_sync");
                newNode = newXMLDoc.CreateElement("params");
                if (myTimesyncParams != null)
                    foreach (DictionaryEntry row in myTimesyncParams)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                newSubNode.AppendChild(newNode);
                root.AppendChild(newSubNode);

                // devices section
                newNode = newXMLDoc.CreateElement("devices");
                // devices is always written. Its attributes come from DevicesAttribs when that is
                // set.
                XmlNode node_devices = root.AppendChild(newNode);
                if (myDevicesAttribs != null)
                {
                    if (myDevicesAttribs != null)
                        foreach (DictionaryEntry row in myDevicesAttribs)
                            newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                }

                // The shared params child of devices is always written, empty when
                // CommonDevicesParams is null.
                newNode = newXMLDoc.CreateElement("params");
                if (myCommonDevicesParams != null)
                    foreach (DictionaryEntry row in myCommonDevicesParams)
                        newNode.SetAttribute(row.Key.ToString(), row.Value.ToString());
                node_devices.AppendChild(newNode);

                // A null DevicesCommands leaves out the commands element entirely.
                if (myDevicesCommands != null)
                {
                    XmlElement node_devices_commands = newXMLDoc.CreateElement("commands");
                    node_devices.AppendChild(node_devices_commands);
                    // An empty array keeps the commands element but marks it disabled="1" with no
                    // rows. Reading it back gives an empty array again, so the marking survives a
                    // round trip.
                    if (myDevicesCommands.Length > 0)
                        foreach (Hashtable row in myDevicesCommands)
                        {
                            newNode = newXMLDoc.CreateElement("cmd");
                            foreach (DictionaryEntry row1 in row)
                                newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                            node_devices_commands.AppendChild(newNode);
                        }
                    else
                    {
                        node_devices_commands.SetAttribute("disabled", "1");
                    }
                }

                XmlNode node_devices_errors = null;
                // Each Devices entry becomes a device element written with disabled="0". Its
                // tables are found under the entry text plus devices_count.
                if (myDevices != null)
                {
                    int devices_count = 0;
                    foreach (string str_device in myDevices)
                    {
                        XmlElement node_devices_dp_err = newXMLDoc.CreateElement("device");
                        // Only the dev_id attribute is trimmed. The lookup keys use the entry as
                        // it stands.
                        node_devices_dp_err.SetAttribute("dev_id", str_device.Trim());
                        node_devices_dp_err.SetAttribute("disabled", "0");

                        // Every device gets a params element, empty when DevicesParams has no
                        // entry for its key.
                        XmlElement node_devices_params = newXMLDoc.CreateElement("params");
                        if (myDevicesParams != null)
                            if (((Hashtable)myDevicesParams[str_device + devices_count.ToString()]) != null)
                                foreach (DictionaryEntry row in ((Hashtable)myDevicesParams[str_device + devices_count.ToString()]))
                                    node_devices_params.SetAttribute(row.Key.ToString(), row.Value.ToString());
                        node_devices_dp_err.AppendChild(node_devices_params);

                        // While DevicesDatapoints is set, every device gets a datapoints element,
                        // empty when it has no entry. Commands below follow the same rule.
                        if (myDevicesDatapoints != null)
                        {
                            XmlNode node_devices_datapoints = node_devices_dp_err.AppendChild(newXMLDoc.CreateElement("datapoints"));
                            if (((Hashtable[])myDevicesDatapoints[str_device + devices_count.ToString()]) != null)
                                foreach (Hashtable row in ((Hashtable[])myDevicesDatapoints[str_device + devices_count.ToString()]))
                                {
                                    newNode = newXMLDoc.CreateElement("dp");
                                    foreach (DictionaryEntry row1 in row)
                                        newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                    node_devices_datapoints.AppendChild(newNode);
                                }
                        }
                        if (myDevicesCollatedCommands != null)
                        {
                            XmlNode node_devices_commands = node_devices_dp_err.AppendChild(newXMLDoc.CreateElement("commands"));
                            if (((Hashtable[])myDevicesCollatedCommands[str_device + devices_count.ToString()]) != null)
                                foreach (Hashtable row in ((Hashtable[])myDevicesCollatedCommands[str_device + devices_count.ToString()]))
                                {
                                    newNode = newXMLDoc.CreateElement("cmd");
                                    foreach (DictionaryEntry row1 in row)
                                        newNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                    node_devices_commands.AppendChild(newNode);
                                }
                        }

                        // TK860, TK885, TK885-1 and TK8xx boards running IEC103 keep their error
                        // rows under faults, and all others under errors. This needs a type entry
                        // in Board whenever a device is written, and an application entry in
                        // Software when the type is one of those four; otherwise the write fails.
                        if ((myBoard["type"].ToString() == "TK860" || myBoard["type"].ToString() == "TK885" || myBoard["type"].ToString() == "TK885-1" || myBoard["type"].ToString() == "TK8xx") && mySoftware["application"].ToString() == "IEC103")
                        {
                            node_devices_errors = node_devices_dp_err.AppendChild(newXMLDoc.CreateElement("faults"));
                        }
                        else
                        {
                            node_devices_errors = node_devices_dp_err.AppendChild(newXMLDoc.CreateElement("errors"));
                        }

                        // The same params element is appended twice. The second AppendChild only
                        // moves it to where it already is, and the error rows follow it.
                        XmlElement node_err_params = newSubNode = newXMLDoc.CreateElement("params");
                        // Errors params are written only while DevicesErrorsParams is set.
                        if (myDevicesErrorsParams != null)
                        {
                            XmlNode node_devices_errors_params = node_devices_errors.AppendChild(node_err_params);
                            if (((Hashtable)myDevicesErrorsParams[str_device + devices_count.ToString()]) != null)
                                foreach (DictionaryEntry row in ((Hashtable)myDevicesErrorsParams[str_device + devices_count.ToString()]))
                                    node_err_params.SetAttribute(row.Key.ToString(), row.Value.ToString());
                            node_devices_errors.AppendChild(node_devices_errors_params);
                        }
                        // Rows come from DevicesErrors under the same device key.
                        if (myDevicesErrors != null)
                        {
                            if (((Hashtable[])myDevicesErrors[str_device + devices_count.ToString()]) != null)
                                foreach (Hashtable row in ((Hashtable[])myDevicesErrors[str_device + devices_count.ToString()]))
                                {
                                    // The row element name follows the same board and application
                                    // test as the section name above.
                                    if ((myBoard["type"].ToString() == "TK860" || myBoard["type"].ToString() == "TK885" || myBoard["type"].ToString() == "TK885-1" || myBoard["type"].ToString() == "TK8xx") && mySoftware["application"].ToString() == "IEC103")
                                    {
                                        newSubNode = newXMLDoc.CreateElement("fault");
                                    }
                                    else
                                    {
                                        newSubNode = newXMLDoc.CreateElement("ep");
                                    }

                                    foreach (DictionaryEntry row1 in row)
                                        newSubNode.SetAttribute(row1.Key.ToString(), row1.Value.ToString());
                                    node_devices_errors.AppendChild(newSubNode);
                                }
                        }

                        // The device element is appended to devices only after all its children
                        // are built.
                        node_devices.AppendChild(node_devices_dp_err);

                        // devices_count advances for every entry, matching the index in Devices
                        // that the keys carry.
                        devices_count++;
                    }
                }




                // The file is opened only after the whole document is built.
                xtwWriter = new XmlTextWriter(fileName, Encoding.UTF8);
                xtwWriter.Formatting = Formatting.Indented;

                newXMLDoc.Save(xtwWriter);
                xtwWriter.Flush();
            }
            catch (Exception exc)
            {
                // Drops the loaded document reference before logging and rethrowing with
                // Texts[101].
                xml = null;

                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + exc.Message, Log.eCategory.error);
                throw new ApplicationException(Texts[101].Value, exc);
            }
            finally
            {
                if (xtwWriter != null)
                {
                    xtwWriter.Close();
                    xtwWriter = null;
                }
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Loads path and fills every table from it. An empty path returns at once with no tables
        /// set. A path that is not empty but missing throws with Texts[102]. Every
        /// other failure is logged and rethrown with Texts[103].
        /// </summary>
        public XMLsettings(string path, LangItems texts, bool read_disabled_rows, Log _log)
        {
            try
            {
                Texts = texts;
                log = _log;

                // With an empty path only Texts and log are set, and every table stays null until
                // it is set through the properties or a CreateXMLFromINI method.
                if (path == "")
                {
                    return;
                }

                // Set only when a path is given, and before any Get method that reads it.
                ReadDisabledRows = read_disabled_rows;

                // This throw happens inside the try, so the caller receives the
                // ApplicationException with Texts[103], with this ArgumentException as its inner
                // exception.
                if (!File.Exists(path))
                    throw new ArgumentException(Texts[102].Value, path);

                extPath = path;
                // Every Get below reads the tree that ReadXML has just loaded, so this call must
                // come first.
                ReadXML();

                myProtocols = GetProtocols();
                myDevices = GetDevices();

                myCommonDevicesParams = GetCommonDevicesParams();
                // Board and software must be read before the error branch below, which reads their
                // type and application entries.
                myBoard = GetBoard();
                mySoftware = GetSoftware();
                mySoftwareDebug = GetSoftwareDebug();

                myConverterErrorsParams = GetConverterErrorsParams();
                myConverterErrors = GetConverterErrors();

                myDevicesCommands = GetDevicesCommands();
                myDevicesDatapoints = GetDevicesDatapoints();

                // Picks the error section with the same test CreateXML uses when writing, so a
                // file round-trips under the same element names. A missing board, board type or,
                // for those four boards, application throws here, and the load fails with
                // Texts[103].
                if ((myBoard["type"].ToString() == "TK860" || myBoard["type"].ToString() == "TK885" || myBoard["type"].ToString() == "TK885-1" || myBoard["type"].ToString() == "TK8xx") && mySoftware["application"].ToString() == "IEC103")
                {
                    myDevicesErrors = GetDevicesErrors("faults", "fault");
                }
                else
                {
                    myDevicesErrors = GetDevicesErrors("errors", "ep");
                }

                myDevicesParams = GetDevicesParams();
                myDevicesAttribs = GetDevicesAttribs();

                myIEC104Channels = GetIEC104Channels();
                myCSChannels = GetCSChannels();

                myCScontroller = GetCScontroller();
                myCSlogging = GetCSlogging();
                myProtocolsParams = GetProtocolsParams();
                myProtocolsTCPParams = GetProtocolsTCPParams();
                myProtocolsKeepAlive = GetProtocolsKeepAlive();
                
                myDevicesErrorsParams = GetDevicesErrorsParams();
                myInfo = GetInfo();
                myProtocolsRemoteIPs = GetProtocolsRemoteIPs();
                myBoardParams = GetBoardParams();
                myTimesyncParams = GetTimesyncParams();

                myDevicesCollatedCommands = GetDevicesCollatedCommands();

                myCSE = GetCSE();
                myCSElogging = GetCSElogging();
                myCSEdevice = GetCSEdevice();
                myCSElistenport = GetCSElistenport();
                myCSEsendports = GetCSEsendports();

                myDCF77 = GetDCF77();
                myDCF77logging = GetDCF77logging();
                myDCF77device = GetDCF77device();

                myTrg = GetTrg();
                myTrglogging = GetTrglogging();
                myTrgdevice = GetTrgdevice();
                myTrgtiming = GetTrgtiming();
                myTrggoose = GetTrggoose();

                myPMUs = GetPMUs();
                myPMUsParams = GetPMUsParams();

                myFileTransfer = GetFileTransfer();
                myReciFiles = GetReciFiles();
                myEorDFiles = GetEorDFiles();

                myCmdOrigin = GetCmdOrigin();
                myAdapters = GetAdapters();
            }
            catch (Exception exc)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + exc.Message, Log.eCategory.error);
                throw new ApplicationException(Texts[103].Value,exc);
            }
        }

        /// <summary>
        /// Same as the main constructor with ReadDisabledRows false, so disabled dp, cmd and error
        /// rows are dropped.
        /// </summary>
        public XMLsettings(string path, LangItems texts, Log _log):this(path,texts,false,_log)
        {
        }
        #endregion
        #region Basics
        /// <summary>
        /// Sets the tables, the document and xmlRoot to null. Texts, log, ReadDisabledRows, myPMUs
        /// and myPMUsParams keep their values. The properties can still be set and CreateXML called
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            try
            {
                myProtocols = null;
                myDevices = null;
                myCommonDevicesParams = null;
                myBoard = null;
                mySoftware = null;
                mySoftwareDebug = null;
                myConverterErrorsParams = null;
                myConverterErrors = null;
                myDevicesCommands = null;

                myProtocolsParams = null;
                myProtocolsTCPParams = null;
                myProtocolsKeepAlive = null;

                myDevicesDatapoints = null;
                myDevicesErrors = null;
                myDevicesErrorsParams = null;
                myDevicesParams = null;
                myDevicesAttribs = null;
                myInfo = null;
                myProtocolsRemoteIPs = null;
                myBoardParams = null;
                myTimesyncParams = null;
                myDevicesCollatedCommands = null;
                myIEC104Channels = null;

                myCSChannels = null;

                myCSE = null;
                myCSElogging = null;
                myCSEdevice = null;
                myCSElistenport = null;
                myCSEsendports = null;

                myDCF77 = null;
                myDCF77logging = null;
                myDCF77device = null;

                myCSlogging = null;
                myCScontroller = null;

                myTrg = null;
                myTrglogging = null;
                myTrgdevice = null;
                myTrgtiming = null;
                myTrggoose = null;

                myFileTransfer = null;
                myReciFiles = null;
                myEorDFiles = null;
                myCmdOrigin = null;
                myAdapters = null;

                xml = null;
                xmlRoot = null;
            }
            catch { }
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Resolves a dot-separated path starting from xmlRoot.
        /// </summary>
        public XmlNode FindNode(string node)
        {
            return FindNode(node, xmlRoot);
        }

        /// <summary>
        /// Walks a dot-separated path from strat_node, taking at each step the first child whose
        /// name matches without regard to case. Example: "devices.commands" gives the first
        /// commands child of the first devices child. Only the last step decides success: an
        /// unmatched earlier step leaves the walk at the node reached so far, and the next name is
        /// searched there. A null start node or path ends in the catch and gives null.
        /// </summary>
        public XmlNode FindNode(string node, XmlNode strat_node)
        {
            bool success = false;

            try
            {
                XmlNode target = strat_node;
                string[] segments = node.Split('.');

                foreach (string str in segments)
                {
                    // success is reset for each step, so it reflects only the match of the last
                    // one.
                    success = false;
                    foreach (XmlNode sub_node in target.ChildNodes)
                    {
                        if (sub_node.Name.ToUpper() == str.ToUpper())
                        {
                            target = sub_node;
                            success = true;
                            break;
                        }
                    }
                }

                return success ? target : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks all path steps but the last as FindNode does. Among that node's children it then
        /// looks for elements named exactly like the last step whose attr_name equals attr_value,
        /// compared with case. When several match, the last one is returned, because the break
        /// leaves only the attribute loop. Every call here passes the single step protocol, so the
        /// result is null unless some child matches.
        /// </summary>
        private XmlNode FindNodeWithAttribute(string node, string attr_name, string attr_value)
        {
            bool success = false;

            try
            {
                XmlNode target = xmlRoot;
                string[] segments = node.Split('.');

                for (int i = 0; i < segments.Length - 1; i++)
                {
                    success = false;
                    foreach (XmlNode sub_node in target.ChildNodes)
                    {
                        if (sub_node.Name.ToUpper() == segments[i].ToUpper())
                        {
                            target = sub_node;
                            success = true;
                            break;
                        }
                    }
                }

                foreach (XmlNode sub_node in target.ChildNodes)
                {
                    if (sub_node.Name == segments[segments.Length - 1])
                    {
                        foreach (XmlAttribute attr in sub_node.Attributes)
                        {
                            if (attr.Name == attr_name && attr.Value == attr_value)
                            {
                                target = sub_node;
                                success = true;
                                break;
                            }
                        }
                    }
                }

                return success ? target : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves nodename with FindNode and returns that node's attributes, or null when the
        /// path is missing.
        /// </summary>
        private Hashtable ReadAttributesFromNode(string nodename)
        {
            try
            {
                XmlNode nod = FindNode(nodename);

                if (nod == null)
                    return null;

                return ReadAttributesFromNode(nod);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies every attribute of nod into a new table keyed by name. An element with no
        /// attributes gives null, not an empty table, so callers and CreateXML treat it as missing.
        /// A null nod ends in the catch and also gives null.
        /// </summary>
        private Hashtable ReadAttributesFromNode(XmlNode nod)
        {
            try
            {
                Hashtable res = null;

                for (int i = 0; i < nod.Attributes.Count; i++)
                {
                    if (res == null) res = new Hashtable();
                    res.Add(nod.Attributes[i].Name, nod.Attributes[i].Value);
                }

                return res;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the value of the first attribute named name. Gives an empty string when there is
        /// none, and null when nod is null or has no attribute collection.
        /// </summary>
        private string ReadAttributeFromNode(XmlNode nod, string name)
        {
            try
            {
                for (int i = 0; i < nod.Attributes.Count; i++)
                {
                    if (nod.Attributes[i].Name == name)
                        return nod.Attributes[i].Value;
                }

                return "";
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Swaps the text before the first slash with the text after it. Example: "12/34" gives
        /// "34/12", and "1/2/3" gives "2/3/1". Text without a slash makes Substring throw, and the
        /// input is returned unchanged.
        /// </summary>
        public static string SwapHiLo(string ioa)
        {
            try
            {
                int slashindex = ioa.IndexOf("/");
                return ioa.Substring(slashindex + 1, ioa.Length - 1 - slashindex) + "/" + ioa.Substring(0, slashindex);
            }
            catch (Exception)
            {
                //original ioa format might be wrong
                return ioa;
            }
        }

        /// <summary>
        /// Sets each column of sheet to the widest text among its non-null cells, measured in the
        /// cell's font or the book's default font and padded by the width of "XX". Columns whose
        /// cells are all null keep their width, since wid stays -1. Widths are measured in pixels
        /// on a screen Graphics and converted to twips for the sheet.
        /// </summary>
        public static void AutoSizeColumns(XLSheet sheet, C1XLBook book)
        {
            // get graphics object for measuring text size
            // (not a big deal to calculate the sizes yourself, but this is much easier)
            using (Graphics gr = Graphics.FromHwnd(IntPtr.Zero))
                // iterate over columns
                for (int c = 0; c < sheet.Columns.Count; c++)
                {
                    int wid = -1; // (in pixels) accumulate width needed

                    // iterate over rows
                    for (int r = 0; r < sheet.Rows.Count; r++)
                    {
                        // get cell content
                        object value = sheet[r, c].Value;
                        if (value != null)
                        {
                            string txt = value.ToString(); // get string

                            // format cell as text, using its style's number format
                            XLStyle style = sheet[r, c].Style;
                            // The text is formatted with the style's format, converted by
                            // FormatXLToDotNet, in the current culture. The measured text is then
                            // the formatted value rather than the raw ToString.
                            if (style != null && style.Format.Length > 0 && value is IFormattable)
                            {
                                string f = XLStyle.FormatXLToDotNet(style.Format);
                                txt = ((IFormattable)value).ToString(f, System.Globalization.CultureInfo.CurrentCulture);
                            }

                            // get font info, measure string
                            Font font = book.DefaultFont; // start with default font
                            if (style != null && style.Font != null) // use actual cell font if specified
                            {
                                font = style.Font;
                            }
                            Size sz = Size.Ceiling(gr.MeasureString(txt + "XX", font));
                            if (sz.Width > wid) wid = sz.Width;
                        }
                    }

                    // set width of current column(s)
                    if (wid > -1) sheet.Columns[c].Width = C1XLBook.PixelsToTwips(wid);
                }
        }

        /// <summary>
        /// Reads section/key from iniFile through GetPrivateProfileString into a 256-character
        /// buffer and keeps the text before the first NUL. defaultValue is passed to the API for a
        /// missing key. Any exception gives an empty string.
        /// </summary>
        private string GetIniFileString(string iniFile, string section, string key, string defaultValue)
        {
            try
            {
                string returnString = new string(' ', 256);
                GetPrivateProfileString(section, key, defaultValue, returnString, 256, iniFile);

                // The buffer starts as spaces, so only the text before the first NUL is the value.
                return returnString.Split('\0')[0];
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Works like GetIniFileString, but a value starting with 0x is parsed as hex into a 16-bit
        /// number and returned in decimal. Example: "0x1F" becomes "31", while "12" is returned as
        /// it is. A hex value that is out of range or cannot be parsed gives an empty string.
        /// </summary>
        private string GetIniFileStringNoHex(string iniFile, string section, string key, string defaultValue)
        {
            try
            {
                string buf = GetIniFileString(iniFile, section, key, defaultValue);

                // some values of TKxx have represented in hex for some reason:
                if (buf.StartsWith("0x"))
                {
                    buf = Convert.ToInt16(buf, 16).ToString();
                }

                return buf;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Replaces the software, info, board, protocol and device tables with values read from a
        /// DNP INI file for the given card. When XMLfileName is not null it then writes them
        /// through CreateXML. TK400, PQI-DA, TK509 and TK517 take one set of board and protocol
        /// entries, and the TK8xx family takes another. Devices, their datapoints and their own
        /// commands come from numbered INI keys; commands that match no device id become global
        /// commands.
        /// </summary>
        public void CreateXMLFromINI_DNPTK5xxTK400(e_cards card, string INIfileName, string XMLfileName, string OrginalFileName)
        {
            // The existence check is outside the try, so this ArgumentException reaches the caller
            // unwrapped.
            if (!File.Exists(INIfileName))
                throw new ArgumentException(Texts[102].Value, INIfileName);

            Hashtable[] res1 = null;
            Hashtable res2 = null;

            try
            {
                mySoftware = new Hashtable();
                mySoftware.Add("ident", IDENT_STR_DNP);
                // With application DNP3, the IEC103 test in CreateXML is false, so DNP devices
                // always get an errors section.
                mySoftware.Add("application", "DNP3");

                myInfo = new Hashtable();
                // The info date is today in yyyyMMdd form, and time stays empty.
                myInfo.Add("date", DateTime.Today.ToString("yyyyMMdd"));
                myInfo.Add("time", "");
                myInfo.Add("descr", OrginalFileName);

                //!BOARD
                myBoard = new Hashtable();
                myBoardParams = new Hashtable();

                // Both reload values are parsed as hex. A missing key gives an empty string that
                // cannot be parsed, so the conversion fails before the board type is set.
                ushort w1MsReload = Convert.ToUInt16(GetIniFileString(INIfileName, "Timer", "w1MsTimerReloadValue", ""), 16);
                ushort w10MsReload = Convert.ToUInt16(GetIniFileString(INIfileName, "Timer", "w10MsTimerReloadValue", ""), 16);

                myBoard.Add("type", "");
                myBoard.Add("version", "");
                // 18.432 is only the starting frequency: TK400 clears it, the reload test below
                // may replace it, and TK8xx cards remove it.
                myBoardParams.Add("frequency", "18.432");

                switch (card)
                {
                    case e_cards.TK400:
                        myBoard["type"] = "TK400";
                        myBoardParams["frequency"] = "";
                        break;
                    case e_cards.PQIDA:
                        myBoard["type"] = "PQI-DA";
                        break;
                    case e_cards.TK517:
                        myBoard["type"] = "TK517";
                        break;
                    case e_cards.TK509:
                        myBoard["type"] = "TK509";
                        break;
                    case e_cards.TK860:
                        myBoard["type"] = "TK860";
                        break;
                    case e_cards.TK885:
                        myBoard["type"] = "TK885";
                        break;
                    case e_cards.TK8861:
                        myBoard["type"] = "TK885-1";
                        break;
                    case e_cards.TK8xx:
                        myBoard["type"] = "TK8xx";
                        break;
                    default:
                        // Any other card throws Texts[104], which the catch wraps with Texts[106].
                        throw new ApplicationException(Texts[104].Value);
                }

                if (card == e_cards.PQIDA || card == e_cards.TK400 || card == e_cards.TK509 || card == e_cards.TK517)
                {//TK400 - PQI-DA - TK509 - 517
                    // The frequency changes only when the 1 ms value is not the tk400 one and both
                    // values match one of the tk5xx pairs; otherwise the value set above stays.
                    // Example: a TK400 whose values match the tk5xx 11 MHz pair gets 11.0592
                    // instead of an empty frequency.
                    if (w1MsReload != (ushort)e_timer_reload.tk400_reload_1ms)
                    {
                        if (w1MsReload == (ushort)e_timer_reload.tk5xx_18mhz_reload_1ms &&
                            w10MsReload == (ushort)e_timer_reload.tk5xx_18mhz_reload_10ms)
                        {
                            myBoardParams["frequency"] = "18.432";
                        }
                        else if (w1MsReload == (ushort)e_timer_reload.tk5xx_11mhz_reload_1ms &&
                            w10MsReload == (ushort)e_timer_reload.tk5xx_11mhz_reload_10ms)
                        {
                            myBoardParams["frequency"] = "11.0592";
                        }
                    }

                    // jumperless takes byConverterType as text, and defaults to 0.
                    myBoardParams.Add("jumperless", GetIniFileString(INIfileName, "Serial", "byConverterType", "0"));

                    // The flag byte is read as hex. Bits 0, 4 and 7 are stored as they are, and
                    // bits 3, 5 and 6 are stored inverted. Example: 0x09 has bits 0 and 3 set,
                    // giving cts_inverted 1, txd_inverted 0, rxd_inverted 0, fibre_optics_inverted
                    // 1, rs485_activated 1 and rts_inverted 0.
                    byte jmpls_flags_p6 = Convert.ToByte(GetIniFileString(INIfileName, "Serial", "byJumperlessFlags6", "0x68"), 16);
                    byte jmpls_flags_p6_part;

                    jmpls_flags_p6_part = (byte)(jmpls_flags_p6 & (byte)0x1);
                    myBoardParams.Add("com1__cts_inverted", jmpls_flags_p6_part.ToString());

                    jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 3))) >> 3);
                    // ~ on the 0 or 1 flips all eight bits, and & 0x1 keeps only the flipped
                    // lowest bit.
                    jmpls_flags_p6_part = (byte)((byte)(~jmpls_flags_p6_part) & (byte)0x1);
                    myBoardParams.Add("com1_rs232_txd_inverted", jmpls_flags_p6_part.ToString());

                    jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 4))) >> 4);
                    myBoardParams.Add("com1_rs232_rxd_inverted", jmpls_flags_p6_part.ToString());

                    jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 5))) >> 5);
                    jmpls_flags_p6_part = (byte)((byte)(~jmpls_flags_p6_part) & (byte)0x1);
                    myBoardParams.Add("com1_fibre_optics_inverted", jmpls_flags_p6_part.ToString());

                    jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 6))) >> 6);
                    jmpls_flags_p6_part = (byte)((byte)(~jmpls_flags_p6_part) & (byte)0x1);
                    myBoardParams.Add("com1_rs485_activated", jmpls_flags_p6_part.ToString());

                    jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 7))) >> 7);
                    myBoardParams.Add("com1__rts_inverted", jmpls_flags_p6_part.ToString());

                    // Only bit 3 of the second flag byte is used, and it is stored as it is.
                    byte jmpls_flags_p3 = Convert.ToByte(GetIniFileString(INIfileName, "Serial", "byJumperlessFlags3", "0"), 16);
                    jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p3 & (byte)(0x1 << 3))) >> 3);
                    myBoardParams.Add("com1_rs485_terminator_activated", jmpls_flags_p6_part.ToString());
                }
                else
                {
                    // TK8xx cards carry no frequency entry. They get toggle_wdg_led 0, the TK8xx
                    // ident, an empty version and a debug table with every level at 0.
                    myBoardParams.Remove("frequency");

                    myBoardParams.Add("toggle_wdg_led", "0");

                    mySoftware["ident"] = IDENT_STR_DNP_TK8xx;
                    mySoftware.Add("version", "");

                    mySoftwareDebug = new Hashtable();
                    mySoftwareDebug.Add("og_max_level", "0");
                    mySoftwareDebug.Add("base_func", "0");
                    mySoftwareDebug.Add("dev_lnk_lay", "0");
                    mySoftwareDebug.Add("dev_lnk_sm", "0");
                    mySoftwareDebug.Add("dev_app_lay", "0");
                    mySoftwareDebug.Add("dnp_lnk_lay", "0");
                    mySoftwareDebug.Add("dnp_lnk_sm", "0");
                    mySoftwareDebug.Add("dnp_app_lay", "0");
                    mySoftwareDebug.Add("param", "0");
                    mySoftwareDebug.Add("assert", "0");

                    mySoftwareDebug.Add("event", "0");
                    mySoftwareDebug.Add("time", "0");
                    mySoftwareDebug.Add("image", "0");
                    mySoftwareDebug.Add("commands", "0");
                }

                //!BOARD

                //! device info
                if (
                    ((string)myBoard["type"]) == "TK400" ||
                    ((string)myBoard["type"]) == "PQI-DA" ||

                    ((string)myBoard["type"]) == "TK860" ||
                    ((string)myBoard["type"]) == "TK885" ||
                    ((string)myBoard["type"]) == "TK885-1" ||
                    ((string)myBoard["type"]) == "TK8xx")
                {
                    // TK8xx get an empty time_sync params table; TK400 and PQI-DA, whose download
                    // reads it, get time sync off. The others leave it null, and CreateXML still
                    // writes an empty params element for it.
                    myTimesyncParams = new Hashtable();
                    if (card == e_cards.TK400 || card == e_cards.PQIDA)
                        foreach (string key in new string[] { "synchronize", "sync_all_devices", "do_requests", "request_period" })
                            myTimesyncParams.Add(key, "0");
                }

                //!PROTOCOL(DNP)
                myProtocols = new string[] { "DNP3" };
                // One params table for DNP3, filled entry by entry through the protocol name as
                // key.
                myProtocolsParams = new Hashtable();
                myProtocolsParams.Add(myProtocols[0], new Hashtable());

                // Parsed as hex into a 16-bit value and matched against e_serial0_baud. A value
                // that matches no member leaves the baud entry empty.
                int serial0_baudrate_tmp = Convert.ToInt16(GetIniFileString(INIfileName, "Serial", "wBaudrateSerial0Dnp", ""), 16);
                string baudrate_serial0 = "";

                switch ((e_serial0_baud)serial0_baudrate_tmp)
                {
                    case e_serial0_baud.tk400_serial0_9600:
                        baudrate_serial0 = "9600";
                        break;
                    case e_serial0_baud.tk400_serial0_19200:
                        baudrate_serial0 = "19200";
                        break;

                    case e_serial0_baud.tk5xx_18mhz_serial0_9600:
                        baudrate_serial0 = "9600";
                        break;
                    case e_serial0_baud.tk5xx_18mhz_serial0_19200:
                        baudrate_serial0 = "19200";
                        break;

                    case e_serial0_baud.tk5xx_11mhz_serial0_9600:
                        baudrate_serial0 = "9600";
                        break;
                    case e_serial0_baud.tk5xx_11mhz_serial0_19200:
                        baudrate_serial0 = "19200";
                        break;
                }

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("baud", baudrate_serial0);
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("led_time", GetIniFileString(INIfileName, "Serial", "bySerial0LedTime", "2"));

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("link", GetIniFileString(INIfileName, "DNP", "wLinkAddress", "4660"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("interchar", GetIniFileString(INIfileName, "DNP", "wDnpInterCharTimeout", "18000"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("time_till_reset", GetIniFileString(INIfileName, "DNP", "wTimeTillResetIn10MsAfterColdRestartConfirmation", "100"));

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("rs485", "1");

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("max_al_fragment", GetIniFileString(INIfileName, "DNP", "byDnpMaxAlFragments", "4"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("max_al_rsp_size", GetIniFileString(INIfileName, "DNP", "wDnpMaxAlResponseSize", "249"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("req_cnf_master", GetIniFileString(INIfileName, "DNP", "bRequestConfirmFromMaster", "1"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("al_rsp_repeat", GetIniFileString(INIfileName, "DNP", "byDnpAlResponseRetries", "1"));

                //TK5xx + TK400
                if (card == e_cards.PQIDA || card == e_cards.TK400 || card == e_cards.TK509 || card == e_cards.TK517)
                {
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("permitted_source_addr", GetIniFileString(INIfileName, "DNP", "wDnpPermittedSourceAddr", "123"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("tmout_after_interchar", GetIniFileString(INIfileName, "DNP", "byDnpWaitAfterInterCharacterTimeoutInMs", "0"));

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("al_cnf_tmo_10ms", GetIniFileString(INIfileName, "DNP", "wDnpAlConfirmTimeoutIn10Ms", "50"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("select_tmo_10ms", GetIniFileString(INIfileName, "DNP", "wSelectTimeoutIn10Ms", "500"));

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("ev_queue_size", GetIniFileString(INIfileName, "General", "wEventQueueSize", "256"));
                }
                //TK8xx
                else
                {
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("port", "2");
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("parity", "1");

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("master", "1");

                    // TK8xx cards take these timeouts in milliseconds, so the 10 ms counts are
                    // multiplied by 10: 50 gives 500. The default here is 0, not the 50 and 500
                    // that the other cards use.
                    int tmp = 10 * Convert.ToInt32(GetIniFileString(INIfileName, "DNP", "wDnpAlConfirmTimeoutIn10Ms", "0"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("al_cnf_tmo_ms", tmp.ToString());

                    tmp = 10 * Convert.ToInt32(GetIniFileString(INIfileName, "DNP", "wSelectTimeoutIn10Ms", "0"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("select_tmo_ms", tmp.ToString());
                }
                //!PROTOCOL DNP

                // common device params
                myCommonDevicesParams = new Hashtable();

                // Same hex read as for serial 0, matched against e_serial1_baud.
                int serial1_baudrate_tmp = Convert.ToInt16(GetIniFileString(INIfileName, "Serial", "wBaudrateSerial1Reg", ""), 16);
                string baudrate_serial1 = "";

                switch ((e_serial1_baud)serial1_baudrate_tmp)
                {
                    case e_serial1_baud.tk400_serial1_38400:
                        baudrate_serial1 = "38400";
                        break;
                    case e_serial1_baud.tk400_serial1_57600:
                        baudrate_serial1 = "57600";
                        break;

                    case e_serial1_baud.tk5xx_18mhz_serial1_38400:
                        baudrate_serial1 = "38400";
                        break;
                    case e_serial1_baud.tk5xx_18mhz_serial1_57600:
                        baudrate_serial1 = "57600";
                        break;

                    case e_serial1_baud.tk5xx_11mhz_serial1_38400:
                        baudrate_serial1 = "38400";
                        break;
                    case e_serial1_baud.tk5xx_11mhz_serial1_57600:
                        baudrate_serial1 = "57600";
                        break;
                }

                // baud is empty when the serial 1 value matched no member.
                myCommonDevicesParams.Add("baud", baudrate_serial1);
                myCommonDevicesParams.Add("led_time", GetIniFileString(INIfileName, "Serial", "bySerial1LedTime", "2"));

                // The REG timing values are stored as read from the INI, with the given defaults.
                myCommonDevicesParams.Add("interchar", GetIniFileString(INIfileName, "REG", "byRegInterCharTimeoutIn10Ms", "50"));
                myCommonDevicesParams.Add("tx_block", GetIniFileString(INIfileName, "REG", "byRegWaitAfterAnswerReceivedInMs", "0"));
                myCommonDevicesParams.Add("sync_cycle", GetIniFileString(INIfileName, "REG", "byRegSyncCycleRepeats", "2"));
                myCommonDevicesParams.Add("cmd_repeat", GetIniFileString(INIfileName, "REG", "byRegPollCmdRepeats", "2"));

                //TK5xx + TK400
                if (card == e_cards.PQIDA || card == e_cards.TK400 || card == e_cards.TK509 || card == e_cards.TK517)
                    myCommonDevicesParams.Add("rx_tmo_10ms", GetIniFileString(INIfileName, "REG", "byRegRxTimeoutIn10Ms", "100"));
                //TK8xx
                else
                {
                    // TK8xx cards get fixed port, parity, first_char and repeat entries instead of
                    // rx_tmo_10ms.
                    myCommonDevicesParams.Add("port", "3");
                    myCommonDevicesParams.Add("parity", "1");
                    myCommonDevicesParams.Add("first_char", "90");

                    myCommonDevicesParams.Add("repeat", "1");
                }
                // common device params

                int nr_of_cmds = Convert.ToInt16(GetIniFileStringNoHex(INIfileName, "REG Cmds", "byNrOfRegCmds", ""));
                // The device count is parsed as decimal, while the command count above also
                // accepts 0x hex. A missing device count throws and stops the conversion.
                int nr_of_devices = Convert.ToInt16(GetIniFileString(INIfileName, "REG Devices", "byNrOfRegDevices", ""));
                
                // Devices gets one entry per INI device, in INI order, so position i is also the
                // number appended to the keys below.
                myDevices = new string[nr_of_devices];

                int nr_of_datapoints = 0;

                // The devices attributes are reset to an empty table, so the devices element is
                // written without attributes.
                myDevicesAttribs = new Hashtable();
                myDevicesParams = new Hashtable();
                myDevicesDatapoints = new Hashtable();
                myDevicesCollatedCommands = new Hashtable();

                string[] device_ids = new string[nr_of_devices];
                string[] device_prefixes = new string[nr_of_devices];

                // global_index is where the current device's datapoints start in the DataPoints
                // section, whose keys run on across devices. Example: device 0 with 3 points reads
                // indices 0 to 2, and device 1 then starts at 3.
                int global_index = 0;
                for (int i = 0; i < nr_of_devices; i++)
                {
                    myDevices[i] = GetIniFileString(INIfileName, "REG Devices", "acDeviceId" + i.ToString(), "");
                    // Ids are stored without the surrounding '>' and '<'. Inner spaces are kept in
                    // myDevices, while device_ids and device_prefixes are also space-trimmed for prefix
                    // matching.
                    myDevices[i] = myDevices[i].TrimStart('>');
                    myDevices[i] = myDevices[i].TrimEnd('<');
                    device_ids[i] = myDevices[i];
                    device_ids[i] = device_ids[i].TrimStart(' ');
                    device_ids[i] = device_ids[i].TrimEnd(' ');
                    device_prefixes[i] = device_ids[i];

                    res2 = new Hashtable();
                    // An explicit poll type 0 aborts the whole conversion with Texts[105]. A
                    // missing key passes this test, since the empty default is not 0, and the
                    // stored entry then gets the default 1.
                    if (GetIniFileString(INIfileName, "REG Devices", "ePollType" + i.ToString(), "") == "0")
                        throw new ApplicationException(Texts[105].Value);
                    res2.Add("poll_type", GetIniFileString(INIfileName, "REG Devices", "ePollType" + i.ToString(), "1"));
                    res2.Add("sim_bytes", GetIniFileString(INIfileName, "REG Devices", "bySimBytes" + i.ToString(), "244"));
                    res2.Add("sec_offset", GetIniFileString(INIfileName, "REG Devices", "byRegSimSecOffset" + i.ToString(), "18"));
                    res2.Add("msec_offset", GetIniFileString(INIfileName, "REG Devices", "byRegSimMsOffset" + i.ToString(), "22"));

                    res2.Add("no_prg_fld", GetIniFileString(INIfileName, "REG Devices", "byNrOfRegPrgFieldElements" + i.ToString(), "0"));

					//TK8xx
                    if (card == e_cards.TK860 || card == e_cards.TK885 || card == e_cards.TK8861 || card == e_cards.TK8xx)
                    {
                        // TK8xx devices get a fixed poll_string, fixed time types,
                        // prg_fld_start_idx 0 and an empty description.
                        res2.Add("poll_string", "fread RPS 3");
                        res2.Add("sec_type", "45");
                        res2.Add("msec_type", "43");

                        res2.Add("prg_fld_start_idx", "0");
                        res2.Add("descr", "");
                    }

                    // The key is the id with inner spaces kept, plus i. CreateXML rebuilds the
                    // same key from Devices.
                    myDevicesParams.Add(myDevices[i] + i.ToString(), res2);

                    // byNrOfDataPoints must be present, since its empty default throws when
                    // parsed.
                    nr_of_datapoints = Convert.ToInt16(GetIniFileString(INIfileName, "REG Devices", "byNrOfDataPoints" + i.ToString(), ""));
                    // Sized by the declared count. Every point is kept, so the array is filled
                    // completely.
                    res1 = new Hashtable[nr_of_datapoints];
                    int res1_counter = 0;
                    for (int dp_index = global_index; dp_index < nr_of_datapoints + global_index; dp_index++)
                    {
                        res2 = new Hashtable();

                        res2.Add("descr", "");

                        res2.Add("obj_type", GetIniFileString(INIfileName, "DataPoints", "eObjType" + dp_index.ToString(), ""));
                        res2.Add("type", GetIniFileString(INIfileName, "DataPoints", "byDataType" + dp_index.ToString(), ""));
                        res2.Add("obj_idx", GetIniFileString(INIfileName, "DataPoints", "wObjIndex" + dp_index.ToString(), ""));
                        res2.Add("st_obj_gr", GetIniFileString(INIfileName, "DataPoints", "byStaticObjGroup" + dp_index.ToString(), ""));
                        res2.Add("st_def_var", GetIniFileString(INIfileName, "DataPoints", "byStaticDefVariation" + dp_index.ToString(), ""));
                        res2.Add("ev_obj_gr", GetIniFileString(INIfileName, "DataPoints", "byEventObjGroup" + dp_index.ToString(), ""));
                        res2.Add("ev_def_var", GetIniFileString(INIfileName, "DataPoints", "byEventDefVariation" + dp_index.ToString(), ""));
                        res2.Add("ev_class", GetIniFileString(INIfileName, "DataPoints", "byEventClass" + dp_index.ToString(), ""));
                        res2.Add("offset", GetIniFileString(INIfileName, "DataPoints", "sim.byOffset" + dp_index.ToString(), ""));

                        // The mask is read as decimal and halved until it reaches 1, and the
                        // number of halvings is the bit number. Example: 8 becomes 4, 2, 1, so bit
                        // is 3. For a mask that is not a power of two the highest set bit wins: 6
                        // gives 2. A mask of 0, or of 256 or more, adds no bit entry.
                        int t = Convert.ToInt16(GetIniFileString(INIfileName, "DataPoints", "sim.byBitMask" + dp_index.ToString(), "0"));
                        for (int i1 = 0; i1 < 8; i1++)
                        {
                            if (t == 0x1) { res2.Add("bit", i1.ToString()); break; }
                            t = t / 2;
                        }

                        res2.Add("deviat", GetIniFileString(INIfileName, "DataPoints", "absDeviation" + dp_index.ToString(), ""));
                        res2.Add("scale", GetIniFileString(INIfileName, "DataPoints", "fScaleFloatVal" + dp_index.ToString(), ""));

                        // The PrgFields keys use the same running index as the DataPoints keys.
                        res2.Add("p1_reg_data_type", GetIniFileString(INIfileName, "PrgFields", "byRegDataType" + dp_index.ToString(), ""));
                        res2.Add("p1_index", GetIniFileString(INIfileName, "PrgFields", "pDataPoint" + dp_index.ToString(), ""));

                        res1[res1_counter++] = res2;
                    }
                    // Moves past this device's points, so the next device reads the following
                    // indices.
                    global_index += nr_of_datapoints;
                    myDevicesDatapoints[myDevices[i] + i.ToString()] = res1;

                    // Command rows start as an empty array, so a device with no matching command
                    // gets an empty commands element.
                    res1 = new Hashtable[0];
                    int device_cmd_count = 0;

                    // Scans every INI command for this device. A command belongs to the device
                    // when its text starts with the trimmed id.
                    for (int a = 0; a < nr_of_cmds; a++)
                    {
                        string cmd_text = GetIniFileString(INIfileName, "REG Cmds", "pszRegCmd" + a.ToString(), "");
                        bool cmd_break = false;
                        if (cmd_text.StartsWith(device_prefixes[i]))
                        {
                            // If an earlier device has the same trimmed id, the command is left to
                            // that earlier device, so a repeated id gets no commands of its own.
                            if (i != 0)
                            {
                                for (int ii = 0; ii < i; ii++)
                                {
                                    if (device_ids[ii] == device_ids[i])
                                    {
                                        cmd_break = true;
                                        break;
                                    }
                                }
                            }

                            if (!cmd_break)
                            {
                                res2 = new Hashtable();

                                device_cmd_count++;
                                // The array grows by one for each command through Array.Resize.
                                Array.Resize<Hashtable>(ref res1, device_cmd_count);

                                // Cuts the id from the front of the command. Example: for device
                                // id ABC, "ABC RESET" becomes " RESET", with its leading space
                                // kept.
                                cmd_text = cmd_text.Substring(myDevices[i].Trim().Length, cmd_text.Length - myDevices[i].Trim().Length);
                                res2.Add("command", cmd_text);

                                res2.Add("descr", "");

                                res2.Add("out_type", GetIniFileString(INIfileName, "REG Cmds", "eSelOpType" + a.ToString(), ""));// SetOpType
                                res2.Add("obj_idx", GetIniFileString(INIfileName, "REG Cmds", "byObjectIndex" + a.ToString(), ""));
                                res2.Add("ctrl_cod", GetIniFileString(INIfileName, "REG Cmds", "eCtrlCode" + a.ToString(), ""));
                                res2.Add("scale", GetIniFileString(INIfileName, "REG Cmds", "cScale" + a.ToString(), ""));

                                //TK8xx
                                if (card == e_cards.TK860 || card == e_cards.TK885 || card == e_cards.TK8861 || card == e_cards.TK8xx)
                                {
                                    // TK8xx command rows get an explicit disabled entry of 0.
                                    res2.Add("disabled", "0");
                                }

                                res1[device_cmd_count - 1] = res2;
                            }
                        }
                    }
                    myDevicesCollatedCommands[myDevices[i] + i.ToString()] = res1;
                }// I
                // devices globals
                res1 = new Hashtable[0];

                int global_cmd_count = 0;

                // A second pass collects the commands whose text starts with no device id; these
                // become the global devices commands.
                for (int i = 0; i < nr_of_cmds; i++)
                {
                    bool include_cmd = false;

                    for (int ii = 0; ii < device_ids.Length; ii++)
                    {
                        string cmd_text = GetIniFileString(INIfileName, "REG Cmds", "pszRegCmd" + i.ToString(), "");
                        if (cmd_text.StartsWith(device_ids[ii]))
                        {
                            include_cmd = true;
                            break;
                        }
                    }

                    if (!include_cmd)
                    {
                        global_cmd_count++;
                        Array.Resize<Hashtable>(ref res1, global_cmd_count);

                        res2 = new Hashtable();

                        res2.Add("descr", "");

                        res2.Add("out_type", GetIniFileString(INIfileName, "REG Cmds", "eSelOpType" + i.ToString(), ""));// SetOpType
                        res2.Add("obj_idx", GetIniFileString(INIfileName, "REG Cmds", "byObjectIndex" + i.ToString(), ""));
                        res2.Add("ctrl_cod", GetIniFileString(INIfileName, "REG Cmds", "eCtrlCode" + i.ToString(), ""));
                        res2.Add("scale", GetIniFileString(INIfileName, "REG Cmds", "cScale" + i.ToString(), ""));
                        // Global rows keep the full command text, with no prefix removed.
                        res2.Add("command", GetIniFileString(INIfileName, "REG Cmds", "pszRegCmd" + i.ToString(), ""));

                        //TK8xx
                        if (card == e_cards.TK860 || card == e_cards.TK885 || card == e_cards.TK8861 || card == e_cards.TK8xx)
                        {
                            res2.Add("disabled", "0");
                        }

                        res1[global_cmd_count - 1] = res2;
                    }
                }
                myDevicesCommands = res1;

                // With a null output name the tables are only filled, and the caller can write
                // them later with CreateXML or CreatePartialXML.
                if (XMLfileName != null) CreateXML(XMLfileName);
            }
            catch (Exception exc)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + exc.Message, Log.eCategory.error);
                // The message adds the inner error's text after Texts[106].
                throw new ApplicationException(Texts[106].Value + ": " + exc.Message, exc);
            }
        }
        
        /// <summary>
        /// Works out an INI file's protocol from its keys. The IEC key of section IEC protocol
        /// gives 101 or 102, 103 or 104. Failing that, any non-empty DNP wLinkAddress means DNP3. A
        /// file with neither gives none, and the file's existence is not checked here.
        /// </summary>
        public e_protocols DetectINIFileProtocol(string INIfileName)
        {
            e_protocols protocol = e_protocols.none;

            string buf;
            

            buf = GetIniFileString(INIfileName, "IEC protocol", "IEC", "");
            switch (buf)
            {
                // 101 and 102 give one shared result. The IEC TK5xx/TK400 conversion reads the key
                // again to tell them apart.
                case "101":
                case "102":
                    protocol = e_protocols.IEC101_102;
                    break;
                case "103":
                    protocol = e_protocols.IEC103;
                    break;
                case "104":
                    protocol = e_protocols.IEC104;
                    break;
                default:
                    buf = GetIniFileString(INIfileName, "DNP", "wLinkAddress", "");

                    if (buf != "")
                        protocol = e_protocols.DNP3;
                    break;
            }

            return protocol;
        }

        /// <summary>
        /// Replaces the software, info, board, protocol and device tables with values read from an
        /// IEC 104 INI file for a TK860, TK885, TK885-1 or TK8xx card. When XMLfileName is not null
        /// it then writes them through CreateXML. The protocol list is IEC104, comserver and NTP,
        /// the last two with empty params. A missing INI file throws ArgumentException directly;
        /// any other failure is logged and rethrown with Texts[106].
        /// </summary>
        public void CreateXMLFromINI_IEC104TK8xx(e_cards card, string INIfileName, string XMLfileName, string OriginalFileName)
        {
            if (!File.Exists(INIfileName))
                throw new ArgumentException(Texts[102].Value, INIfileName);

            Hashtable[] res1 = null;
            Hashtable res2 = null;

            try
            {
                mySoftware = new Hashtable();
                mySoftware.Add("ident", "");
                mySoftware.Add("application", "");
                // Of the three conversions, only this one takes the software version from the
                // Parameters version key.
                mySoftware.Add("version", GetIniFileString(INIfileName, "Parameters version", "Version", ""));

                myInfo = new Hashtable();
                myInfo.Add("date", DateTime.Today.ToString("yyyyMMdd"));
                myInfo.Add("time", "");
                myInfo.Add("descr", OriginalFileName);

                //!BOARD
                myBoard = new Hashtable();
                myBoardParams = new Hashtable();

                myBoard.Add("type", "");
                myBoard.Add("version", "");

                switch (card)
                {
                    case e_cards.TK860:
                        myBoard["type"] = "TK860";
                        break;
                    case e_cards.TK885:
                        myBoard["type"] = "TK885";
                        break;
                    case e_cards.TK8861:
                        myBoard["type"] = "TK885-1";
                        break;
                    case e_cards.TK8xx:
                        myBoard["type"] = "TK8xx";
                        break;
                    default:
                        // Cards outside the TK8xx family throw Texts[104].
                        throw new ApplicationException(Texts[104].Value);
                }

                string iec_tmp = GetIniFileString(INIfileName, "IEC protocol", "IEC", "");

                // Only protocol 104 is accepted; anything else throws Texts[107].
                if (iec_tmp == "104")
                {
                    mySoftware["ident"] = IDENT_STR_104;
                }
                else
                    throw new ApplicationException(Texts[107].Value);

                //!PROTOCOL(IEC)
                string iec_prot = "IEC" + iec_tmp;
              
                // comserver and NTP get empty params tables below and no remote IPs.
                myProtocols = new string[] { iec_prot, "comserver", "NTP" };
                myProtocolsParams = new Hashtable();
                myProtocolsRemoteIPs = new Hashtable();
                myProtocolsParams.Add(myProtocols[0], new Hashtable());

                // application IEC104 makes CreateXML use the errors section for every device.
                mySoftware["application"] = iec_prot;

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("port", GetIniFileString(INIfileName, "IEC parameters", "Port", "2404"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("max_tlg_len", GetIniFileString(INIfileName, "IEC parameters", "MaxTG", "240"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("k", GetIniFileString(INIfileName, "IEC parameters", "kValue", "2"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("w", GetIniFileString(INIfileName, "IEC parameters", "wValue", "8"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("t0", GetIniFileString(INIfileName, "IEC parameters", "t0Timeout", "30"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("t1", GetIniFileString(INIfileName, "IEC parameters", "t1Timeout", "15"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("t2", GetIniFileString(INIfileName, "IEC parameters", "t2Timeout", "10"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("t3", GetIniFileString(INIfileName, "IEC parameters", "t3Timeout", "20"));

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("us_asdu_address", GetIniFileString(INIfileName, "IEC parameters", "byASDUAddress", "62166"));

                string tmp_str = GetIniFileString(INIfileName, "IEC parameters", "bIECErrDataType", "30");

                // A leading TK is cut off. Example: "TK30" is stored as "30", and a plain number
                // is stored unchanged.
                if (tmp_str.StartsWith("TK"))
                {
                    tmp_str = tmp_str.Substring(2, tmp_str.Length - 2);
                }
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("error_datatype", tmp_str);

                string tmp_str_spl = GetIniFileString(INIfileName, "IEC parameters", "abMulti", "");
                // Splits the address on slashes, drops empty parts, and writes the first three
                // parts in reverse. Example: "1/2/3" becomes "3/2/1". Fewer than three parts throw
                // and stop the conversion, and any parts after the third are dropped.
                string[] tmp_str_splited = tmp_str_spl.Split(new char[1] {'/'},StringSplitOptions.RemoveEmptyEntries);
                tmp_str_spl = tmp_str_splited[2] + "/" + tmp_str_splited[1] + "/" + tmp_str_splited[0];

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("error_iec_addr", tmp_str_spl);

                // All three client IPs are kept, empty ones included, and CreateXML writes each as
                // a remote_ip element.
                string[] ips = new string[3];
                ips[0] = GetIniFileString(INIfileName, "IEC parameters", "IPClient1", "");
                ips[1] = GetIniFileString(INIfileName, "IEC parameters", "IPClient2", "");
                ips[2] = GetIniFileString(INIfileName, "IEC parameters", "IPClient3", "");
                myProtocolsRemoteIPs.Add(myProtocols[0], ips);

                myProtocolsParams.Add(myProtocols[1], new Hashtable());
                myProtocolsParams.Add(myProtocols[2], new Hashtable());

                //!time sync
                myTimesyncParams = new Hashtable();
                //!time sync

                // device info
                myCommonDevicesParams = new Hashtable();

                // Unlike the other conversions, the parsed number itself becomes the baud, except
                // that 0xFFFF is replaced by 115200. Example: "2580" read as hex is 9600.
                uint serial1_baudrate_tmp = Convert.ToUInt32(GetIniFileString(INIfileName, "Serial interfaces", "wBaudrateSerial1Reg", ""), 16);

                if (serial1_baudrate_tmp == 0xFFFF)
                {
                    serial1_baudrate_tmp = 115200;
                }

                myCommonDevicesParams.Add("baud", serial1_baudrate_tmp.ToString());
                myCommonDevicesParams.Add("led_time", GetIniFileString(INIfileName, "Serial interfaces", "bySerial1LedTime", "2"));
                // first_char takes byRegRxTimeoutIn10Ms as stored in the INI.
                myCommonDevicesParams.Add("first_char", GetIniFileString(INIfileName, "REG parameters", "byRegRxTimeoutIn10Ms", "20"));
                myCommonDevicesParams.Add("interchar", GetIniFileString(INIfileName, "REG parameters", "byRegInterCharTimeoutIn10Ms", "12"));
                myCommonDevicesParams.Add("sync_cycle", GetIniFileString(INIfileName, "REG parameters", "byRegSyncCycleRepeats", "6"));
                myCommonDevicesParams.Add("repeats_poll", GetIniFileString(INIfileName, "REG parameters", "byRegPollCmdRepeats", "6"));
                myCommonDevicesParams.Add("wait_after_answer", GetIniFileString(INIfileName, "REG parameters", "byRegWaitAfterAnswerReceivedInMs", "0"));
                myCommonDevicesParams.Add("msec_round_down", GetIniFileString(INIfileName, "REG parameters", "bMsecRoundDown", "1"));

                // wTimeCycSend is divided by 10 and wTimeToStopRegEnquire by 100, with integer
                // division. Example: 255 gives 25, and 1550 gives 15.
                int tmp = Convert.ToInt32(GetIniFileString(INIfileName, "REG parameters", "wTimeCycSend", "0")) / 10;
                myCommonDevicesParams.Add("timeout_for_anal_sending", tmp.ToString());
                tmp = Convert.ToInt32(GetIniFileString(INIfileName, "REG parameters", "wTimeToStopRegEnquire", "0")) / 100;
                myCommonDevicesParams.Add("time_stop_enquire", tmp.ToString());
                // device info

                int nr_of_cmds = Convert.ToInt16(GetIniFileStringNoHex(INIfileName, "REG Commands", "byNrOfRegCmds", ""));
                // The device count is decimal, while the command count above may be given as 0x
                // hex.
                int nr_of_devices = Convert.ToInt16(GetIniFileString(INIfileName, "REG Devices", "byNrOfRegDevices", ""));
                myDevices = new string[nr_of_devices];

                int nr_of_datapoints = 0;

                myDevicesParams = new Hashtable();
                myDevicesDatapoints = new Hashtable();
                myDevicesCollatedCommands = new Hashtable();

                string[] device_ids = new string[nr_of_devices];
                string[] device_prefixes = new string[nr_of_devices];

                int global_index = 0;
                for (int i = 0; i < nr_of_devices; i++)
                {
                    myDevices[i] = GetIniFileString(INIfileName, "REG Devices", "acDeviceId" + i.ToString(), "");
                    myDevices[i] = myDevices[i].TrimStart('>');
                    myDevices[i] = myDevices[i].TrimEnd('<');
                    device_ids[i] = myDevices[i];
                    device_ids[i] = device_ids[i].TrimStart(' ');
                    device_ids[i] = device_ids[i].TrimEnd(' ');
                    device_prefixes[i] = device_ids[i];

                    res2 = new Hashtable();
                    res2.Add("poll_type", GetIniFileString(INIfileName, "REG Devices", "ePollType" + i.ToString(), "1"));
                    res2.Add("poll_string", GetIniFileString(INIfileName, "REG Devices", "abyPollString" + i.ToString(), "RPS 3"));
                    res2.Add("sim_bytes", GetIniFileString(INIfileName, "REG Devices", "bySimBytes" + i.ToString(), "244"));
                    res2.Add("sec_offset", GetIniFileString(INIfileName, "REG Devices", "byRegSimSecOffset" + i.ToString(), "18"));
                    res2.Add("msec_offset", GetIniFileString(INIfileName, "REG Devices", "byRegSimMsOffset" + i.ToString(), "22"));

                    myDevicesParams.Add(myDevices[i] + i.ToString(), res2);

                    nr_of_datapoints = Convert.ToInt16(GetIniFileString(INIfileName, "REG Devices", "byNrOfDataPoints" + i.ToString(), ""));
                    res1 = new Hashtable[nr_of_datapoints];
                    int res1_counter = 0;
                    // Datapoint keys here are the name plus the device index plus the point index,
                    // with no running offset. Example: device 1, point 2 reads eObjType12.
                    for (int dp_index = 0; dp_index < nr_of_datapoints; dp_index++)
                    {
                        res2 = new Hashtable();
                        // Points described exactly as "Automatic data point" are skipped, which is
                        // why the array is trimmed after the loop.
                        if (GetIniFileString(INIfileName, "DataPoints", "Description" + i.ToString() + dp_index.ToString(), "") != "Automatic data point")
                        {
                            res2.Add("descr", GetIniFileString(INIfileName, "DataPoints", "Description" + i.ToString() + dp_index.ToString(), ""));

                            res2.Add("iec_type", GetIniFileString(INIfileName, "DataPoints", "eObjType" + i.ToString() + dp_index.ToString(), ""));

                            tmp_str = GetIniFileString(INIfileName, "DataPoints", "byDataType" + i.ToString() + dp_index.ToString(), "");

                            // Known numeric register types become names; any other text is stored
                            // as read.
                            switch (tmp_str)
                            {
                                case "0":
                                    tmp_str = "bit";
                                    break;
                                case "1":
                                    tmp_str = "byte";
                                    break;
                                case "2":
                                    tmp_str = "word";
                                    break;
                                case "4":
                                    tmp_str = "dword";
                                    break;
                                case "20":
                                    tmp_str = "float";
                                    break;
                                case "129":
                                    tmp_str = "sbyte";
                                    break;
                                default:
                                    break;
                            }
                            res2.Add("reg_type", tmp_str);

                            // Point addresses are reversed the same way as error_iec_addr.
                            tmp_str_spl = GetIniFileString(INIfileName, "DataPoints", "IEC101IA" + i.ToString() + dp_index.ToString(), "");
                            tmp_str_splited = tmp_str_spl.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            tmp_str_spl = tmp_str_splited[2] + "/" + tmp_str_splited[1] + "/" + tmp_str_splited[0];

                            res2.Add("ioa", tmp_str_spl);

                            res2.Add("deviat", GetIniFileString(INIfileName, "DataPoints", "absDeviation" + i.ToString() + dp_index.ToString(), "0"));
                            res2.Add("scale", GetIniFileString(INIfileName, "DataPoints", "fScaleFloatVal" + i.ToString() + dp_index.ToString(), "1"));
                            // max is maxValue divided by 10000 with integer division, so the
                            // default 327670000 gives 32767.
                            res2.Add("max", Convert.ToString((Convert.ToInt32(GetIniFileString(INIfileName, "DataPoints", "maxValue" + i.ToString() + dp_index.ToString(), "327670000")) / 10000)));
                            res2.Add("offset", GetIniFileString(INIfileName, "DataPoints", "sim.byOffset" + i.ToString() + dp_index.ToString(), ""));
                            res2.Add("bit_pos", GetIniFileString(INIfileName, "DataPoints", "sim.byBitMask" + i.ToString() + dp_index.ToString(), ""));

                            res1[res1_counter++] = res2;
                        }
                    }
                    // Trims the array to the points kept.
                    Array.Resize<Hashtable>(ref res1, res1_counter);

                    global_index += nr_of_datapoints;
                    myDevicesDatapoints[myDevices[i] + i.ToString()] = res1;

                    res1 = new Hashtable[0];
                    int device_cmd_count = 0;

                    for (int a = 0; a < nr_of_cmds; a++)
                    {
                        tmp_str = GetIniFileString(INIfileName, "REG Commands", "pszRegCmd" + a.ToString(), "");
                        bool cmd_break = false;
                        if (tmp_str.StartsWith(device_prefixes[i]))
                        {
                            if (i != 0)
                            {
                                for (int ii = 0; ii < i; ii++)
                                {
                                    if (device_ids[ii] == device_ids[i])
                                    {
                                        cmd_break = true;
                                        break;
                                    }
                                }
                            }
                            
                            if(!cmd_break)
                            {
                                res2 = new Hashtable();

                                device_cmd_count++;
                                Array.Resize<Hashtable>(ref res1, device_cmd_count);

                                res2.Add("descr", GetIniFileString(INIfileName, "REG Commands", "Description" + a.ToString(), ""));

                                res2.Add("control_code", GetIniFileString(INIfileName, "REG Commands", "eSelOpType" + a.ToString(), ""));// SetOpType
                                // cScale is parsed as an unsigned byte and read back as signed, so
                                // 255 gives -1 and 254 gives -2. A missing value throws, since the
                                // default is empty.
                                res2.Add("scale_exp", Convert.ToString((sbyte)Convert.ToByte(GetIniFileString(INIfileName, "REG Commands", "cScale" + a.ToString(), ""))));

                                // Removes the trimmed device id from the front of the command text
                                // and keeps the rest.
                                tmp_str = tmp_str.Substring(device_prefixes[i].Length, tmp_str.Length - device_prefixes[i].Length);
                                res2.Add("command_str", tmp_str);

                                tmp_str_spl = GetIniFileString(INIfileName, "REG Commands", "IEC101IA" + a.ToString(), "");
                                tmp_str_splited = tmp_str_spl.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                tmp_str_spl = tmp_str_splited[2] + "/" + tmp_str_splited[1] + "/" + tmp_str_splited[0];
                                res2.Add("ioa", tmp_str_spl);

                                // Only control code 48 takes value100 from maxValue divided by
                                // 10000; every other code stores 0. A missing maxValue key cannot
                                // be parsed and throws.
                                if ((string)res2["control_code"] == "48")
                                {
                                    tmp_str = "0";

                                    if (Convert.ToInt32(GetIniFileString(INIfileName, "REG Commands", "maxValue" + a.ToString(), "")) != 0)
                                        tmp_str = Convert.ToString(Convert.ToInt32(GetIniFileString(INIfileName, "REG Commands", "maxValue" + a.ToString(), "0")) / 10000);
                                    res2.Add("value100", tmp_str);
                                }
                                else
                                    res2.Add("value100", "0");

                                res1[device_cmd_count - 1] = res2;
                            }
                        }
                    }
                    myDevicesCollatedCommands[myDevices[i] + i.ToString()] = res1;
                }// I
                // devices globals
                res1 = new Hashtable[0];

                int global_cmd_count = 0;

                // Commands whose text starts with no device id become global rows, with their full
                // text as command_str.
                for (int i = 0; i < nr_of_cmds; i++)
                {
                    bool include_cmd = false;

                    for (int ii = 0; ii < device_ids.Length; ii++)
                    {
                        tmp_str = GetIniFileString(INIfileName, "REG Commands", "pszRegCmd" + i.ToString(), "");
                        if (tmp_str.StartsWith(device_ids[ii]))
                        {
                            include_cmd = true;
                            break;
                        }
                    }

                    if (!include_cmd)
                    {
                        global_cmd_count++;
                        Array.Resize<Hashtable>(ref res1, global_cmd_count);

                        res2 = new Hashtable();

                        res2.Add("descr", GetIniFileString(INIfileName, "REG Commands", "Description" + i.ToString(), ""));

                        res2.Add("control_code", GetIniFileString(INIfileName, "REG Commands", "eSelOpType" + i.ToString(), ""));// SetOpType
                        res2.Add("scale_exp", Convert.ToString((sbyte)Convert.ToByte(GetIniFileString(INIfileName, "REG Commands", "cScale" + i.ToString(), ""))));
                        res2.Add("command_str", GetIniFileString(INIfileName, "REG Commands", "pszRegCmd" + i.ToString(), ""));

                        tmp_str_spl = GetIniFileString(INIfileName, "REG Commands", "IEC101IA" + i.ToString(), "");
                        tmp_str_splited = tmp_str_spl.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        tmp_str_spl = tmp_str_splited[2] + "/" + tmp_str_splited[1] + "/" + tmp_str_splited[0];
                        res2.Add("ioa", tmp_str_spl);

                        if ((string)res2["control_code"] == "48")
                        {
                            tmp_str = "0";

                            if (Convert.ToInt32(GetIniFileString(INIfileName, "REG Commands", "maxValue" + i.ToString(), "")) != 0)
                                tmp_str = Convert.ToString(Convert.ToInt32(GetIniFileString(INIfileName, "REG Commands", "maxValue" + i.ToString(), "0")) / 10000);
                            res2.Add("value100", tmp_str);
                        }
                        else
                            res2.Add("value100", "0");

                        res1[global_cmd_count - 1] = res2;
                    }
                }
                myDevicesCommands = res1;

                if (XMLfileName != null) CreateXML(XMLfileName);
            }
            catch (Exception exc)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + exc.Message, Log.eCategory.error);
                throw new ApplicationException(Texts[106].Value, exc);
            }
        }

        /// <summary>
        /// Replaces the software, info, board, converter error, protocol and device tables with
        /// values read from an IEC 101, 102 or 103 INI file for a TK400, PQI-DA, TK509 or TK517
        /// card. When XMLfileName is not null it then writes them through CreateXML. IEC 103 uses
        /// two-part addresses and gives every device every command; 101 and 102 use three-part
        /// addresses and assign commands by id prefix. Device error rows are read by position from
        /// the raw file text.
        /// </summary>
        public void CreateXMLFromINI_IECTK5xxTK400(e_cards card, string INIfileName, string XMLfileName, string OriginalFileName)
        {
            string temp_str = "";
            // Holds each address or description line cut out of the raw INI text.
            string ioa_from_reg = "";
            string tmp_str = "";
            int tmp;

            if (!File.Exists(INIfileName))
                throw new ArgumentException(Texts[102].Value, INIfileName);

            Hashtable[] res1 = null;
            Hashtable res2 = null;

            try
            {
                mySoftware = new Hashtable();
                mySoftware.Add("ident", "");
                mySoftware.Add("application", "");

                myInfo = new Hashtable();
                myInfo.Add("date", DateTime.Today.ToString("yyyyMMdd"));
                myInfo.Add("time", "");
                myInfo.Add("descr", OriginalFileName);

                //!BOARD
                myBoard = new Hashtable();
                myBoardParams = new Hashtable();

                // A missing timer key makes the hex parse throw and stops the conversion.
                ushort w1MsReload = Convert.ToUInt16(GetIniFileString(INIfileName, "Timer configuration", "w1MsTimerReloadValue", ""), 16);
                ushort w10MsReload = Convert.ToUInt16(GetIniFileString(INIfileName, "Timer configuration", "w10MsTimerReloadValue", ""), 16);

                myBoard.Add("type", "");
                // The board version comes from the INI Parameters version key.
                myBoard.Add("version", GetIniFileString(INIfileName, "Parameters version", "Version", ""));

                myBoardParams.Add("frequency", "18.432");

                switch (card)
                {
                    case e_cards.TK400:
                        myBoard["type"] = "TK400";
                        // The frequency is fixed per card: empty for TK400 and PQI-DA, 18.432 for
                        // TK517 and 11.0592 for TK509. The serial 0 switch below reads it.
                        myBoardParams["frequency"] = "";
                        break;
                    case e_cards.PQIDA:
                        myBoard["type"] = "PQI-DA";
                        myBoardParams["frequency"] = "";
                        break;
                    case e_cards.TK517:
                        myBoard["type"] = "TK517";
                        myBoardParams["frequency"] = "18.432";
                        break;
                    case e_cards.TK509:
                        myBoard["type"] = "TK509";
                        myBoardParams["frequency"] = "11.0592";
                        break;
                    default:
                        throw new ApplicationException(Texts[104].Value);
                }

                // jumperless is 1 unless byConverterType is exactly 0, so a missing key also gives
                // 1.
                myBoardParams.Add("jumperless", "1");
                if (GetIniFileString(INIfileName, "REG parameters", "byConverterType", "") == "0")
                    myBoardParams["jumperless"] = "0";

                // Both flag bytes are parsed as decimal here, where the DNP converter reads them
                // as hex (its default 0x68 is 104 here). The bits are mapped the same way as in
                // the DNP path.
                byte jmpls_flags_p6 = Convert.ToByte(GetIniFileString(INIfileName, "REG parameters", "byJumerlessP6Flags", "104"));
                byte jmpls_flags_p6_part;

                jmpls_flags_p6_part = (byte)(jmpls_flags_p6 & (byte)0x1);
                myBoardParams.Add("com1__cts_inverted", jmpls_flags_p6_part.ToString());

                jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 3))) >> 3);
                jmpls_flags_p6_part = (byte)((byte)(~jmpls_flags_p6_part) & (byte)0x1);
                myBoardParams.Add("com1_rs232_txd_inverted", jmpls_flags_p6_part.ToString());

                jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 4))) >> 4);
                myBoardParams.Add("com1_rs232_rxd_inverted", jmpls_flags_p6_part.ToString());

                jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 5))) >> 5);
                jmpls_flags_p6_part = (byte)((byte)(~jmpls_flags_p6_part) & (byte)0x1);
                myBoardParams.Add("com1_fibre_optics_inverted", jmpls_flags_p6_part.ToString());

                jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 6))) >> 6);
                jmpls_flags_p6_part = (byte)((byte)(~jmpls_flags_p6_part) & (byte)0x1);
                myBoardParams.Add("com1_rs485_activated", jmpls_flags_p6_part.ToString());

                jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p6 & (byte)(0x1 << 7))) >> 7);
                myBoardParams.Add("com1__rts_inverted", jmpls_flags_p6_part.ToString());

                // Only bit 3 of the P3 flags is stored, as it is.
                byte jmpls_flags_p3 = Convert.ToByte(GetIniFileString(INIfileName, "REG parameters", "byJumerlessP3Flags", "0"));
                jmpls_flags_p6_part = (byte)(((byte)(jmpls_flags_p3 & (byte)(0x1 << 3))) >> 3);
                myBoardParams.Add("com1_rs485_terminator_activated", jmpls_flags_p6_part.ToString());

                // The IEC version string decides the converter rows, the ident, the protocol name
                // and every address format below.
                string iec_prot_ver = GetIniFileString(INIfileName, "IEC protocol", "IEC", "");

                //!converter errors
                byte no_of_devices;
                // IEC 103 has one converter error device and 101/102 have eight, each list
                // followed by a multipoint row. Example: 103 gives an array of 2 with the
                // multipoint row at index 1; the others give 9 with it at index 8.
                if (iec_prot_ver == "103")
                {
                    no_of_devices = 1;
                    res1 = new Hashtable[no_of_devices + 1];
                }
                else
                {
                    no_of_devices = 8;
                    res1 = new Hashtable[no_of_devices + 1];
                }

                temp_str = iec_prot_ver;

                int res1_counter = 0;
                for (; res1_counter < no_of_devices; res1_counter++)
                {
                    res2 = new Hashtable();
                    res2.Add("id", res1_counter.ToString());

                    if (temp_str == "103")
                    {
                        // Device rows read keys from IECIA15 upward: IECIA15 alone for 103,
                        // IECIA15 to IECIA22 otherwise. For 103, the text after the last slash is
                        // dropped and the other two parts are swapped, so "1/2/3" becomes "2/1".
                        tmp_str = GetIniFileString(INIfileName, "Converter errors", "IECIA" + Convert.ToString(15 + res1_counter), "");
                        tmp_str = tmp_str.Substring(0, tmp_str.LastIndexOf("/"));
                        string[] addr_parts = tmp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        tmp_str = addr_parts[1] + "/" + addr_parts[0];
                        res2.Add("address", tmp_str);
                    }
                    else
                    {
                        // For 101 and 102 the three parts are reversed, so "1/2/3" becomes
                        // "3/2/1".
                        tmp_str = GetIniFileString(INIfileName, "Converter errors", "IECIA" + Convert.ToString(15 + res1_counter), "");
                        string[] addr_parts = tmp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        tmp_str = addr_parts[2] + "/" + addr_parts[1] + "/" + addr_parts[0];
                        res2.Add("address", tmp_str);
                    }

                    // Descriptions are numbered from 1, so row 0 reads "Device 1 communication
                    // error".
                    res2.Add("descr", "Device " + (res1_counter + 1).ToString() + " communication error");
                    res1[res1_counter] = res2;
                }
                res2 = new Hashtable();
                res2.Add("id", "multipoint");
                res2.Add("descr", "");

                if (temp_str == "103")
                {
                    // The multipoint row always reads IECIA32.
                    tmp_str = GetIniFileString(INIfileName, "Converter errors", "IECIA" + Convert.ToString(32), "");
                    tmp_str = tmp_str.Substring(0, tmp_str.LastIndexOf("/"));
                    string[] addr_parts = tmp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    tmp_str = addr_parts[1] + "/" + addr_parts[0];
                    res2.Add("address", tmp_str);
                    res1[1] = res2;
                }
                else
                {
                    tmp_str = GetIniFileString(INIfileName, "Converter errors", "IECIA" + Convert.ToString(32), "");
                    string[] addr_parts = tmp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    tmp_str = addr_parts[2] + "/" + addr_parts[1] + "/" + addr_parts[0];
                    res2.Add("address", tmp_str);
                    res1[8] = res2;
                }
                myConverterErrors = res1;

                // The ident is chosen only after the converter rows are built. An unknown IEC
                // version reaches Texts[107] only if its addresses parsed in the three-part form.
                switch (iec_prot_ver)
                {
                    case "101":
                        mySoftware["ident"] = IDENT_STR_101;
                        break;
                    case "102":
                        mySoftware["ident"] = IDENT_STR_101;
                        break;
                    case "103":
                        mySoftware["ident"] = IDENT_STR_103;
                        break;
                    default:
                        throw new ApplicationException(Texts[107].Value);
                }

                //!PROTOCOL section(IEC)
                string iec_prot = "IEC" + iec_prot_ver;
                // 102 is written under the protocol name IEC101; its balanced entry below is what
                // tells it apart.
                if (iec_prot == "IEC102")
                    iec_prot = "IEC101";
                //TKn00:
                if (((string)myBoard["type"]) == "TK400" || ((string)myBoard["type"]) == "PQI-DA")
                    myProtocols = new string[] { iec_prot, "comserver" };
                else
                    myProtocols = new string[] { iec_prot };
                // TK400 and PQI-DA list comserver as a second protocol; its params table is added
                // further down.
                myProtocolsParams = new Hashtable();
                myProtocolsParams.Add(myProtocols[0], new Hashtable());

                mySoftware["application"] = iec_prot;

                // balanced is written only for 101 and 102; 103 has no such entry.
                if (iec_prot_ver == "102")
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("balanced", "1");
                else if (iec_prot_ver == "101")
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("balanced", "0");

                // The hex reload value is matched against e_serial0_baud_iec. An unmatched value
                // leaves the baud empty, so neither baud nor interchar is written.
                int serial0_baudrate_tmp = Convert.ToInt16(GetIniFileString(INIfileName, "Serial interfaces", "wBaudrateSerial0Iec", ""), 16);

                string baudrate_serial0 = "";
                switch ((e_serial0_baud_iec)serial0_baudrate_tmp)
                {
                    case e_serial0_baud_iec.tk400_serial0_1200:
                        baudrate_serial0 = "1200";
                        break;
                    case e_serial0_baud_iec.tk400_serial0_2400:
                        baudrate_serial0 = "2400";
                        break;
                    case e_serial0_baud_iec.tk400_serial0_4800:
                        baudrate_serial0 = "4800";
                        break;
                    case e_serial0_baud_iec.tk400_serial0_9600:
                        baudrate_serial0 = "9600";
                        break;
                    case e_serial0_baud_iec.tk400_serial0_19200:
                        baudrate_serial0 = "19200";
                        break;

                    case e_serial0_baud_iec.tk5xx_18mhz_serial0_1200:
                        baudrate_serial0 = "1200";
                        break;
                    case e_serial0_baud_iec.tk5xx_18mhz_serial0_2400:
                        baudrate_serial0 = "2400";
                        break;
                    case e_serial0_baud_iec.tk5xx_18mhz_serial0_4800:
                        baudrate_serial0 = "4800";
                        break;
                    case e_serial0_baud_iec.tk5xx_18mhz_serial0_9600:
                        baudrate_serial0 = "9600";
                        break;
                    case e_serial0_baud_iec.tk5xx_18mhz_serial0_19200:
                        baudrate_serial0 = "19200";
                        break;
                    case e_serial0_baud_iec.tk5xx_18mhz_serial0_38400:
                        baudrate_serial0 = "38400";
                        break;
                    case e_serial0_baud_iec.tk5xx_18mhz_serial0_57600:
                        // This value is shared with tk5xx_11mhz_serial0_38400, so the case checks
                        // the frequency: 11.0592 gives 38400, anything else gives 57600.
                        if (((string)myBoardParams["frequency"]) == "11.0592")
                            baudrate_serial0 = "38400"; //! hack
                        else
                            baudrate_serial0 = "57600";
                        break;

                    case e_serial0_baud_iec.tk5xx_11mhz_serial0_1200:
                        baudrate_serial0 = "1200";
                        break;
                    case e_serial0_baud_iec.tk5xx_11mhz_serial0_2400:
                        baudrate_serial0 = "2400";
                        break;
                    case e_serial0_baud_iec.tk5xx_11mhz_serial0_4800:
                        baudrate_serial0 = "4800";
                        break;
                    case e_serial0_baud_iec.tk5xx_11mhz_serial0_9600:
                        baudrate_serial0 = "9600";
                        break;
                    case e_serial0_baud_iec.tk5xx_11mhz_serial0_19200:
                        baudrate_serial0 = "19200";
                        break;
                    case e_serial0_baud_iec.tk5xx_11mhz_serial0_57600:
                        baudrate_serial0 = "57600";
                        break;
                }

                // IEC 103 adds compatibility, an identification padded with spaces to eight
                // characters, four id bytes and a two-part ioa_multi. The ioa_multi address is
                // shortened and swapped as for the converter rows.
                if (iec_prot_ver == "103")
                {
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("compatibility", GetIniFileString(INIfileName, "Serial interfaces", "byCompatibility", "2"));

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("identification", GetIniFileString(INIfileName, "Serial interfaces", "abyIdentification", "").PadRight(8, ' '));

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("id_byte_0", GetIniFileString(INIfileName, "Serial interfaces", "abyNr0", "0"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("id_byte_1", GetIniFileString(INIfileName, "Serial interfaces", "abyNr1", "0"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("id_byte_2", GetIniFileString(INIfileName, "Serial interfaces", "abyNr2", "0"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("id_byte_3", GetIniFileString(INIfileName, "Serial interfaces", "abyNr3", "0"));

                    //! ioa multi
                    tmp_str = GetIniFileString(INIfileName, "IEC parameters", "abMulti", "");
                    tmp_str = tmp_str.Substring(0, tmp_str.LastIndexOf("/"));
                    string[] addr_parts = tmp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    tmp_str = addr_parts[1] + "/" + addr_parts[0];
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("ioa_multi", tmp_str);
                }

                // TK400 always gets the baud, but interchar only for converter type 3. The other
                // cards get the baud when it is at most 57600, which every value of this switch
                // is, and interchar only when the converter type is not 3.
                if (baudrate_serial0 != "")
                {
                    if (card == e_cards.TK400)
                    {
                        ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("baud", baudrate_serial0);
                        if (GetIniFileString(INIfileName, "REG parameters", "byConverterType", "") == "3") // "< 10ms" jumperless converter
                            ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("interchar", GetIniFileString(INIfileName, "IEC parameters", "wIecInterCharTimeout", ""));
                    }
                    else if (Convert.ToInt32(baudrate_serial0) <= 57600)
                    {
                        ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("baud", baudrate_serial0);
                        if (GetIniFileString(INIfileName, "REG parameters", "byConverterType", "") != "3") // jumperless converter
                            ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("interchar", GetIniFileString(INIfileName, "IEC parameters", "wIecInterCharTimeout", ""));
                    }
                }

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("led_time", GetIniFileString(INIfileName, "Serial interfaces", "bySerial0LedTime", "2"));

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("link", GetIniFileString(INIfileName, "IEC parameters", "wLinkAddress", "1"));

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("tmout_after_interchar", GetIniFileString(INIfileName, "IEC parameters", "byIecWaitAfterInterCharacterTimeoutInMs", "0"));

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("rts", GetIniFileString(INIfileName, "Serial interfaces", "bRTSCTS", "0"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("pre_rts", GetIniFileString(INIfileName, "Serial interfaces", "byPreRTS", "1"));
                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("post_rts", GetIniFileString(INIfileName, "Serial interfaces", "byPostRTS", "1"));

                ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("asdu", GetIniFileString(INIfileName, "IEC parameters", "byASDUAddress", "1"));

                // 101 and 102 add link, ASDU, address size, einzel, repeat and dial entries.
                // dial_pause, keep_conn_open and wait_conn_time are divided by 100 with integer
                // division, so the default 100 gives 1.
                if (iec_prot_ver == "101" || iec_prot_ver == "102")
                {
                    tmp_str = GetIniFileString(INIfileName, "IEC parameters", "abMulti", "");
                    string[] addr_parts = tmp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    tmp_str = addr_parts[2] + "/" + addr_parts[1] + "/" + addr_parts[0];
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("ioa_multi", tmp_str);

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("link_adr_size", GetIniFileString(INIfileName, "IEC parameters", "byLinkAddressSize", "2"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("asdu_2byte", GetIniFileString(INIfileName, "IEC parameters", "bIs2ByteASDUAddress", "1"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("ioa_size", GetIniFileString(INIfileName, "IEC parameters", "byInfoAddressLength", "3"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("einzel_use", GetIniFileString(INIfileName, "IEC parameters", "bUseEinzelZeichen", "1"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("einzel_for_ack", GetIniFileString(INIfileName, "IEC parameters", "bUseEinzelZeichenForAck", "1"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("einzel", GetIniFileString(INIfileName, "IEC parameters", "byEinzelZeichen", "E5"));

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("max_objects", GetIniFileString(INIfileName, "IEC parameters", "byMaxObjectsPerTelegram", "8"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("time_till_reset", GetIniFileString(INIfileName, "IEC parameters", "wTimeTillResetIn10MsAfterTk105Confirmation", "100"));

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("err_type_iec", GetIniFileString(INIfileName, "IEC parameters", "bIECErrDataType", "TK1"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("direction", GetIniFileString(INIfileName, "IEC parameters", "bDirection", "0"));

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("secondary_ack_time", GetIniFileString(INIfileName, "IEC parameters", "byIecTimeForSecondaryAck", "20"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("primary_max_repeats", GetIniFileString(INIfileName, "IEC parameters", "byIecPrimaryMaxRepeats", "4"));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("iawd", GetIniFileString(INIfileName, "IEC parameters", "bIAWD", "0"));

                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("dial_string", GetIniFileString(INIfileName, "IEC parameters", "sDialString", ""));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("at_string", GetIniFileString(INIfileName, "IEC parameters", "sATString", ""));
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("dial_repeats", GetIniFileString(INIfileName, "IEC parameters", "byNuOfDialRepeats", "2"));

                    tmp = Convert.ToInt32(GetIniFileString(INIfileName, "IEC parameters", "wDialPause", "100")) / 100;
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("dial_pause", tmp.ToString());
                    tmp = Convert.ToInt32(GetIniFileString(INIfileName, "IEC parameters", "wKeepConnOpen", "100")) / 100;
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("keep_conn_open", tmp.ToString());
                    tmp = Convert.ToInt32(GetIniFileString(INIfileName, "IEC parameters", "wTimeToWaitForConnection", "100")) / 100;
                    ((Hashtable)myProtocolsParams[myProtocols[0]]).Add("wait_conn_time", tmp.ToString());
                }
                //!PROTOCOL section(IEC)

                //TK400, PQIDA
                if (myBoard["type"] == "TK400" || myBoard["type"] == "PQI-DA")
                {
                    //!PROTOCOL section(COMSERVER)
                    myProtocolsParams.Add(myProtocols[1], new Hashtable());

                    // myBoard values are typed object, so the == tests above compare references;
                    // they succeed because the switch stored these same literals. The comserver
                    // entries are added only when byRemoteAddrIP_MSB is present, which the default
                    // -1 reveals.
                    if (GetIniFileString(INIfileName, "REG parameters", "byRemoteAddrIP_MSB", "-1") != "-1")
                    {
                        // Each address is joined from four keys with dots, and each key defaults
                        // to 0.
                        tmp_str = GetIniFileString(INIfileName, "REG parameters", "byRemoteAddrIP_MSB", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byRemoteAddrIP_2", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byRemoteAddrIP_3", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byRemoteAddrIP_LSB", "0");
                        ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("remote_ip", tmp_str);

                        tmp_str = GetIniFileString(INIfileName, "REG parameters", "byLocalAddrIP_MSB", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byLocalAddrIP_2", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byLocalAddrIP_3", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byLocalAddrIP_LSB", "0");
                        ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("local_ip", tmp_str);

                        tmp_str = GetIniFileString(INIfileName, "REG parameters", "byGatewayIP_MSB", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byGatewayIP_2", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byGatewayIP_3", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "byGatewayIP_LSB", "0");
                        ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("gateway_ip", tmp_str);

                        tmp_str = GetIniFileString(INIfileName, "REG parameters", "bySubnetMask1", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "bySubnetMask2", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "bySubnetMask3", "0") + ".";
                        tmp_str = tmp_str + GetIniFileString(INIfileName, "REG parameters", "bySubnetMask4", "0");
                        ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("subnet_mask", tmp_str);

                        ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("port", GetIniFileString(INIfileName, "REG parameters", "wPort", "1024"));
                        ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("master", GetIniFileString(INIfileName, "REG parameters", "byMaster", "0"));
                        ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("tcp_led_time", GetIniFileString(INIfileName, "REG parameters", "byTcpLedTime", "2"));

                        // The comserver protocol is marked disabled when both the subnet mask and
                        // the local IP are 0.0.0.0.
                        if (((Hashtable)myProtocolsParams[myProtocols[1]])["subnet_mask"].ToString() == "0.0.0.0" && ((Hashtable)myProtocolsParams[myProtocols[1]])["local_ip"].ToString() == "0.0.0.0")
                            ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("disabled", "1");
                        else
                            ((Hashtable)myProtocolsParams[myProtocols[1]]).Add("disabled", "0");
                    }
                    //!PROTOCOL section(COMSERVER)
                }

				//TK400,PQIDA - no NTP interface
                if (myBoard["type"] == "TK400" || myBoard["type"] == "PQI-DA") 
                {
                    //!time sync
                    myTimesyncParams = new Hashtable { { "synchronize", "0" }, { "sync_all_devices", "0" } };
                    //!time sync
                }

                // device info
                myCommonDevicesParams = new Hashtable();

                // The hex reload value is matched against e_serial1_baud_iec. The case for
                // tk400_serial1_4800 also covers tk5xx_18mhz_serial1_4800, which has the same
                // value.
                int serial1_baudrate_tmp = Convert.ToInt16(GetIniFileString(INIfileName, "Serial interfaces", "wBaudrateSerial1Reg", ""), 16);

                string baudrate1_str = "";
                switch ((e_serial1_baud_iec)serial1_baudrate_tmp)
                {
                    case e_serial1_baud_iec.tk400_serial1_2400:
                        baudrate1_str = "2400";
                        break;
                    case e_serial1_baud_iec.tk400_serial1_4800:
                        baudrate1_str = "4800";
                        break;
                    case e_serial1_baud_iec.tk400_serial1_9600:
                        baudrate1_str = "9600";
                        break;
                    case e_serial1_baud_iec.tk400_serial1_19200:
                        baudrate1_str = "19200";
                        break;
                    case e_serial1_baud_iec.tk400_serial1_38400:
                        baudrate1_str = "38400";
                        break;
                    case e_serial1_baud_iec.tk400_serial1_57600:
                        baudrate1_str = "57600";
                        break;
                    case e_serial1_baud_iec.tk400_serial1_115200:
                        baudrate1_str = "115200";
                        break;

                    case e_serial1_baud_iec.tk5xx_18mhz_serial1_1200:
                        baudrate1_str = "1200";
                        break;
                    case e_serial1_baud_iec.tk5xx_18mhz_serial1_2400:
                        baudrate1_str = "2400";
                        break;
                    case e_serial1_baud_iec.tk5xx_18mhz_serial1_9600:
                        baudrate1_str = "9600";
                        break;
                    case e_serial1_baud_iec.tk5xx_18mhz_serial1_19200:
                        baudrate1_str = "19200";
                        break;
                    case e_serial1_baud_iec.tk5xx_18mhz_serial1_38400:
                        baudrate1_str = "38400";
                        break;
                    case e_serial1_baud_iec.tk5xx_18mhz_serial1_57600:
                        baudrate1_str = "57600";
                        break;

                    case e_serial1_baud_iec.tk5xx_11mhz_serial1_1200:
                        baudrate1_str = "1200";
                        break;
                    case e_serial1_baud_iec.tk5xx_11mhz_serial1_2400:
                        baudrate1_str = "2400";
                        break;
                    case e_serial1_baud_iec.tk5xx_11mhz_serial1_4800:
                        baudrate1_str = "4800";
                        break;
                    case e_serial1_baud_iec.tk5xx_11mhz_serial1_9600:
                        baudrate1_str = "9600";
                        break;
                    case e_serial1_baud_iec.tk5xx_11mhz_serial1_19200:
                        baudrate1_str = "19200";
                        break;
                    case e_serial1_baud_iec.tk5xx_11mhz_serial1_38400:
                        baudrate1_str = "38400";
                        break;
                    case e_serial1_baud_iec.tk5xx_11mhz_serial1_57600:
                        baudrate1_str = "57600";
                        break;
                    default:
                        break;
                }

                temp_str = GetIniFileString(INIfileName, "REG parameters", "byRegInterCharTimeoutIn10Ms", "");
                // Baud and interchar are written together: always for TK400, and for other cards
                // when the baud is at most 57600. Example: a TK509 whose value maps to 115200 gets
                // neither.
                if (baudrate1_str != "")
                {
                    if (card == e_cards.TK400)
                    {
                        myCommonDevicesParams.Add("baud", baudrate1_str);
                        myCommonDevicesParams.Add("interchar", temp_str);
                    }
                    else if (Convert.ToInt32(baudrate1_str) <= 57600)
                    {
                        myCommonDevicesParams.Add("baud", baudrate1_str);
                        myCommonDevicesParams.Add("interchar", temp_str);
                    }
                }
                
                myCommonDevicesParams.Add("led_time", GetIniFileString(INIfileName, "Serial interfaces", "bySerial1LedTime", "2"));
                myCommonDevicesParams.Add("rx_tmo_10ms", GetIniFileString(INIfileName, "REG parameters", "byRegRxTimeoutIn10Ms", "50"));
                myCommonDevicesParams.Add("sync_cycle", GetIniFileString(INIfileName, "REG parameters", "byRegSyncCycleRepeats", "10"));
                myCommonDevicesParams.Add("cmd_repeat", GetIniFileString(INIfileName, "REG parameters", "byRegPollCmdRepeats", "3"));
                myCommonDevicesParams.Add("tx_block", GetIniFileString(INIfileName, "REG parameters", "byRegWaitAfterAnswerReceivedInMs", "0"));
                myCommonDevicesParams.Add("msec_round_down", GetIniFileString(INIfileName, "REG parameters", "bMsecRoundDown", "1"));
                
                // Divided by 10 and by 100 with integer division, as in the IEC 104 conversion,
                // but stored as time_cyc_send instead of timeout_for_anal_sending.
                tmp = Convert.ToInt32(GetIniFileString(INIfileName, "REG parameters", "wTimeCycSend", "0")) / 10;                
                myCommonDevicesParams.Add("time_cyc_send", tmp.ToString());
                tmp = Convert.ToInt32(GetIniFileString(INIfileName, "REG parameters", "wTimeToStopRegEnquire", "0")) / 100;               
                myCommonDevicesParams.Add("time_stop_enquire", tmp.ToString());
                // device info

                int nr_of_cmds = Convert.ToInt16(GetIniFileStringNoHex(INIfileName, "REG Commands", "byNrOfRegCmds", ""));
                int nr_of_devices = Convert.ToInt16(GetIniFileString(INIfileName, "REG Devices", "byNrOfRegDevices", ""));
                myDevices = new string[nr_of_devices];

                int nr_of_datapoints = 0;

                myDevicesParams = new Hashtable();
                myDevicesDatapoints = new Hashtable();
                // DevicesErrors is filled here as well, so this conversion writes 33 error rows
                // for each device.
                myDevicesErrors = new Hashtable();
                myDevicesCollatedCommands = new Hashtable();

                int global_index = 0;

                // The raw INI text from the REG Devices header onward is kept, to read the error
                // rows by position. A file without that header throws here.
                string all_content = File.ReadAllText(INIfileName);
                all_content = all_content.Remove(0, all_content.IndexOf("[REG Devices]"));

                string[] device_ids = new string[nr_of_devices];
                string[] device_prefixes = new string[nr_of_devices];
                string[] duplicate_ids = new string[nr_of_devices];

                for (int i = 0; i < nr_of_devices; i++)
                {
                    temp_str = GetIniFileString(INIfileName, "REG Devices", "acDeviceId" + i.ToString(), "");
                    temp_str = temp_str.TrimStart('>');
                    temp_str = temp_str.TrimEnd('<');
                    device_ids[i] = temp_str;
                    device_ids[i] = device_ids[i].TrimStart(' ');
                    device_ids[i] = device_ids[i].TrimEnd(' ');
                    device_prefixes[i] = device_ids[i];
                    duplicate_ids[i] = device_ids[i];

                    myDevices[i] = temp_str;

                    res2 = new Hashtable();
                    res2.Add("poll_type", GetIniFileString(INIfileName, "REG Devices", "ePollType" + i.ToString(), "1"));
                    res2.Add("poll_string", GetIniFileString(INIfileName, "REG Devices", "abyPollString" + i.ToString(), "RPS 3"));
                    res2.Add("sim_bytes", GetIniFileString(INIfileName, "REG Devices", "bySimBytes" + i.ToString(), "244"));
                    res2.Add("sec_offset", GetIniFileString(INIfileName, "REG Devices", "byRegSimSecOffset" + i.ToString(), "18"));
                    res2.Add("msec_offset", GetIniFileString(INIfileName, "REG Devices", "byRegSimMsOffset" + i.ToString(), "22"));
                    if (iec_prot_ver == "103")
                    {
                        // Every device gets the same byTemplate value, since it is read without a
                        // device index.
                        res2.Add("template", GetIniFileString(INIfileName, "REG Devices", "byTemplate", "2"));
                    }

                    myDevicesParams.Add(myDevices[i] + i.ToString(), res2);

                    nr_of_datapoints = Convert.ToInt16(GetIniFileString(INIfileName, "REG Devices", "byNrOfDataPoints" + i.ToString(), ""));
                    res1 = new Hashtable[nr_of_datapoints];
                    res1_counter = 0;
                    for (int dp_index = 0; dp_index < nr_of_datapoints; dp_index++)
                    {
                        res2 = new Hashtable();

                        if (GetIniFileString(INIfileName, "DataPoints", "Description" + i.ToString() + dp_index.ToString(), "") != "Automatic data point")
                        {
                            res2.Add("descr", GetIniFileString(INIfileName, "DataPoints", "Description" + i.ToString() + dp_index.ToString(), ""));

                            res2.Add("obj_type", GetIniFileString(INIfileName, "DataPoints", "eObjType" + i.ToString() + dp_index.ToString(), ""));
                            res2.Add("type", GetIniFileString(INIfileName, "DataPoints", "byDataType" + i.ToString() + dp_index.ToString(), ""));
                            
                            if (iec_prot_ver == "103")
                            {
                                temp_str = GetIniFileString(INIfileName, "DataPoints", "IEC101IA" + i.ToString() + dp_index.ToString(), "");
                                // 103 addresses drop the part after the last slash and swap the
                                // other two, so "1/2/3" gives "2/1". max defaults to 40950000 /
                                // 10000, which is 4095.
                                temp_str = temp_str.Substring(0, temp_str.LastIndexOf("/"));
                                string[] addr_parts = temp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                temp_str = addr_parts[1] + "/" + addr_parts[0];
                                res2.Add("ioa", temp_str);

                                res2.Add("max", (Convert.ToInt32(GetIniFileString(INIfileName, "DataPoints", "maxValue" + i.ToString() + dp_index.ToString(), "40950000")) / 10000));
                            }
                            else
                            {
                                temp_str = GetIniFileString(INIfileName, "DataPoints", "IEC101IA" + i.ToString() + dp_index.ToString(), "");
                                string[] addr_parts = temp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                temp_str = addr_parts[2] + "/" + addr_parts[1] + "/" + addr_parts[0];
                                res2.Add("ioa", temp_str);

                                // 101 and 102 reverse the three address parts, and max defaults to
                                // 32767.
                                res2.Add("max", (Convert.ToInt32(GetIniFileString(INIfileName, "DataPoints", "maxValue" + i.ToString() + dp_index.ToString(), "327670000")) / 10000));
                            }

                            res2.Add("deviat", GetIniFileString(INIfileName, "DataPoints", "absDeviation" + i.ToString() + dp_index.ToString(), "0"));
                            res2.Add("scale", GetIniFileString(INIfileName, "DataPoints", "fScaleFloatVal" + i.ToString() + dp_index.ToString(), "1"));
                            res2.Add("offset", GetIniFileString(INIfileName, "DataPoints", "sim.byOffset" + i.ToString() + dp_index.ToString(), ""));
                            res2.Add("bit", GetIniFileString(INIfileName, "DataPoints", "sim.byBitMask" + i.ToString() + dp_index.ToString(), ""));
                            
                            res2.Add("p1_reg_data_type", GetIniFileString(INIfileName, "DataPoints", "byRegDataType" + i.ToString() + dp_index.ToString(), ""));
                            res2.Add("p1_index", GetIniFileString(INIfileName, "DataPoints", "nIdxPrgField" + i.ToString() + dp_index.ToString(), ""));

                            // Register data type 6 reads idx_bin_32 and idx_bit from the INI;
                            // every other type stores 0 for both.
                            if (((string)res2["p1_reg_data_type"]) == "6")
                            {
                                res2.Add("idx_bin_32", GetIniFileString(INIfileName, "DataPoints", "byIdxBin32" + i.ToString() + dp_index.ToString(), ""));
                                res2.Add("idx_bit", GetIniFileString(INIfileName, "DataPoints", "byIdxByte" + i.ToString() + dp_index.ToString(), ""));
                            }
                            else // defaults
                            {
                                res2.Add("idx_bin_32", "0");
                                res2.Add("idx_bit", "0");
                            }

                            res1[res1_counter++] = res2;
                        }
                    }
                    Array.Resize<Hashtable>(ref res1, res1_counter);
                    global_index += nr_of_datapoints;
                    myDevicesDatapoints[myDevices[i] + i.ToString()] = res1;

                    res1 = new Hashtable[0];
                    int device_cmd_count = 0;

                    for (int a = 0; a < nr_of_cmds; a++)
                    {
                        tmp_str = GetIniFileString(INIfileName, "REG Commands", "pszRegCmd" + a.ToString(), "");
                        bool cmd_break = false;
                        // For 101 and 102, commands are assigned by id prefix as in the other
                        // conversions. For 103, every command is added to every device with its
                        // full text.
                        if (iec_prot_ver != "103")
                        {
                            if (tmp_str.StartsWith(device_prefixes[i]))
                            {
                                if (i != 0)
                                {
                                    for (int ii = 0; ii < i; ii++)
                                    {
                                        // duplicate_ids holds the same trimmed ids as device_ids,
                                        // so a repeated id leaves its commands with the first
                                        // device that has it.
                                        if (duplicate_ids[ii] == duplicate_ids[i])
                                        {
                                            cmd_break = true;
                                            break;
                                        }
                                    }
                                }

                                if (!cmd_break)
                                {
                                    res2 = new Hashtable();

                                    device_cmd_count++;
                                    Array.Resize<Hashtable>(ref res1, device_cmd_count);

                                    res2.Add("descr", GetIniFileString(INIfileName, "REG Commands", "Description" + a.ToString(), ""));

                                    res2.Add("control_code", GetIniFileString(INIfileName, "REG Commands", "eSelOpType" + a.ToString(), ""));// SetOpType
                                    // Here cScale defaults to 1, and 255 still reads as -1.
                                    res2.Add("scale_exp", Convert.ToString((sbyte)Convert.ToByte(GetIniFileString(INIfileName, "REG Commands", "cScale" + a.ToString(), "1"))));

                                    tmp_str = tmp_str.Substring(device_prefixes[i].Length, tmp_str.Length - device_prefixes[i].Length);
                                    res2.Add("command_str", tmp_str);

                                    temp_str = GetIniFileString(INIfileName, "REG Commands", "IEC101IA" + a.ToString(), "");
                                    string[] addr_parts = temp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                    temp_str = addr_parts[2] + "/" + addr_parts[1] + "/" + addr_parts[0];
                                    res2.Add("ioa", temp_str);

                                    if ((string)res2["control_code"] == "48")
                                    {
                                        tmp_str = "0";

                                        if (Convert.ToInt32(GetIniFileString(INIfileName, "REG Commands", "maxValue" + a.ToString(), "")) != 0)
                                            tmp_str = Convert.ToString(Convert.ToInt32(GetIniFileString(INIfileName, "REG Commands", "maxValue" + a.ToString(), "0")) / 10000);
                                        res2.Add("value100", tmp_str);
                                    }
                                    else
                                        res2.Add("value100", "0");

                                    res1[device_cmd_count - 1] = res2;
                                }
                            }
                        }
                        else
                        {
                            res2 = new Hashtable();

                            device_cmd_count++;
                            Array.Resize<Hashtable>(ref res1, device_cmd_count);

                            res2.Add("descr", GetIniFileString(INIfileName, "REG Commands", "Description" + a.ToString(), ""));

                            res2.Add("control_code", GetIniFileString(INIfileName, "REG Commands", "eSelOpType" + a.ToString(), ""));// SetOpType
                            res2.Add("scale_exp", Convert.ToString((sbyte)Convert.ToByte(GetIniFileString(INIfileName, "REG Commands", "cScale" + a.ToString(), "1"))));
                            // The 103 command keeps its full text, with no device id removed.
                            res2.Add("command_str", tmp_str);

                            temp_str = GetIniFileString(INIfileName, "REG Commands", "IEC101IA" + a.ToString(), "");
                            // 103 command addresses are shortened and swapped like the datapoint
                            // addresses.
                            temp_str = temp_str.Substring(0, temp_str.LastIndexOf("/"));
                            string[] addr_parts = temp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            temp_str = addr_parts[1] + "/" + addr_parts[0];
                            res2.Add("ioa", temp_str);

                            res1[device_cmd_count - 1] = res2;
                        }
                    }
                    myDevicesCollatedCommands[myDevices[i] + i.ToString()] = res1;

                    // Moves the window to the first IECIA{i}0 that follows an IECIA{i}1; for
                    // device 0 these are IECIA01 and IECIA00. A missing marker makes IndexOf
                    // return -1, and Remove then throws.
                    all_content = all_content.Remove(0, all_content.IndexOf("IECIA" + i.ToString() + "1"));
                    all_content = all_content.Remove(0, all_content.IndexOf("IECIA" + i.ToString() + "0"));

                    // 33 error rows per device: 32 groups with ids 0 to 31, and a multipoint row
                    // at index 32.
                    res1 = new Hashtable[33];// 0-32

                    //!multiple device error groups - always 32 groups + 1 common group
                    for (int ii = 0; ii < 32; ii++)
                    {
                        res2 = new Hashtable();
                        res2.Add("id", ii.ToString());

                        // Each group uses two lines. The text after the next '=' up to CRLF is the
                        // address, and the line after it is the description, so the rows must
                        // follow in this order.
                        all_content = all_content.Remove(0, all_content.IndexOf("=") + 1);
                        // The value ends at the first CRLF. Text with bare LF line ends has no
                        // CRLF, and Substring throws.
                        ioa_from_reg = all_content.Substring(0, all_content.IndexOf("\r\n"));

                        if (iec_prot_ver == "103")
                        {
                            ioa_from_reg = ioa_from_reg.Substring(0, ioa_from_reg.LastIndexOf("/"));
                            string[] addr_parts = ioa_from_reg.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            ioa_from_reg = addr_parts[1] + "/" + addr_parts[0];
                        }
                        else
                        {
                            string[] addr_parts = ioa_from_reg.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            ioa_from_reg = addr_parts[2] + "/" + addr_parts[1] + "/" + addr_parts[0];
                        }

                        res2.Add("address", ioa_from_reg);

                        all_content = all_content.Remove(0, all_content.IndexOf("=") + 1);
                        ioa_from_reg = all_content.Substring(0, all_content.IndexOf("\r\n"));
                        res2.Add("descr", ioa_from_reg);
                        res1[ii] = res2;
                    }

                    // 101, 102, 103
                    //C0 collective group - address/all zeroes
                    res2 = new Hashtable();
                    res2.Add("id", "multipoint");

                    // The multipoint row takes its address from the next '=' line and has an empty
                    // description.
                    all_content = all_content.Remove(0, all_content.IndexOf("=") + 1);
                    ioa_from_reg = all_content.Substring(0, all_content.IndexOf("\r\n"));
                    if (iec_prot_ver == "103")
                    {
                        ioa_from_reg = ioa_from_reg.Substring(0, ioa_from_reg.LastIndexOf("/"));
                        string[] addr_parts = ioa_from_reg.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        ioa_from_reg = addr_parts[1] + "/" + addr_parts[0];
                    }
                    else
                    {
                        string[] addr_parts = ioa_from_reg.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        ioa_from_reg = addr_parts[2] + "/" + addr_parts[1] + "/" + addr_parts[0];
                    }

                    res2.Add("address", ioa_from_reg);
                    res2.Add("descr", "");
                    res1[32] = res2;

                    myDevicesErrors[myDevices[i] + i.ToString()] = res1;
                }// I
                // devices globals
                res1 = new Hashtable[0];

                int global_cmd_count = 0;

                // Global commands are collected only for 101 and 102. For 103 the array stays
                // empty, and CreateXML writes the commands element with disabled="1".
                for (int i = 0; i < nr_of_cmds; i++)
                {
                    bool include_cmd = false;

                    for (int ii = 0; ii < device_ids.Length; ii++)
                    {
                        tmp_str = GetIniFileString(INIfileName, "REG Commands", "pszRegCmd" + i.ToString(), "");
                        if (tmp_str.StartsWith(device_ids[ii]))
                        {
                            include_cmd = true;
                            break;
                        }
                    }

                    if (!include_cmd)
                    {
                        if (iec_prot_ver != "103")
                        {
                            global_cmd_count++;
                            Array.Resize<Hashtable>(ref res1, global_cmd_count);

                            res2 = new Hashtable();

                            res2.Add("descr", GetIniFileString(INIfileName, "REG Commands", "Description" + i.ToString(), ""));

                            res2.Add("control_code", GetIniFileString(INIfileName, "REG Commands", "eSelOpType" + i.ToString(), ""));// SetOpType
                            res2.Add("scale_exp", Convert.ToString((sbyte)Convert.ToByte(GetIniFileString(INIfileName, "REG Commands", "cScale" + i.ToString(), "1"))));
                            res2.Add("command_str", GetIniFileString(INIfileName, "REG Commands", "pszRegCmd" + i.ToString(), ""));

                            temp_str = GetIniFileString(INIfileName, "REG Commands", "IEC101IA" + i.ToString(), "");
                            string[] addr_parts = temp_str.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            temp_str = addr_parts[2] + "/" + addr_parts[1] + "/" + addr_parts[0];
                            res2.Add("ioa", temp_str);

                            if ((string)res2["control_code"] == "48")
                            {
                                tmp_str = "0";

                                if (Convert.ToInt32(GetIniFileString(INIfileName, "REG Commands", "maxValue" + i.ToString(), "")) != 0)
                                    tmp_str = Convert.ToString(Convert.ToInt32(GetIniFileString(INIfileName, "REG Commands", "maxValue" + i.ToString(), "0")) / 10000);
                                res2.Add("value100", tmp_str);
                            }
                            else
                                res2.Add("value100", "0");
                            
                            res1[global_cmd_count - 1] = res2;
                        }
                    }
                }
                myDevicesCommands = res1;

                if (XMLfileName != null) CreateXML(XMLfileName);
            }
            catch (Exception exc)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + exc.Message, Log.eCategory.error);
                // Unlike the other conversions, the rethrown exception carries only the message
                // text, with no Texts entry and no inner exception.
                throw new ApplicationException(exc.Message);
            }
        }
        #endregion
    }
}
