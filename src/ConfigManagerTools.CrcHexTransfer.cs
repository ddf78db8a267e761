/*
 * Provides the byte-level helpers of the configuration tool: a settings block prepared by three
 * constructors, a CRC-16 accumulator, an Intel HEX encoder, a serial reader for device memory, a
 * chunked text sender and an ARP cache cleaner. The CRC steps share the instance fields
 * bDataArray, wCRCIndex, wCRC and wPolynom, so a run must be InitCRC first, then SaveParameter or
 * AddToCRC for each value in order, then GetCRC once. GetSerialData drives a device through a
 * line-based text command protocol and gathers the Intel HEX records it replies with, while
 * BinToHex goes the other way and turns a binary array into such records. SendData writes already
 * built text to a stream in pieces and reports progress through TaskStatus. ExecuteARPCommand
 * leaves the output of the last arp run in the arpS field, where RemoveARPRecord searches it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using C1.C1Excel;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;

namespace PRIDALIN.JalviRel
{
    public partial class ConfigManagerTools
    {
        #region ------ CRC Block -----------------------------------------------

        //-------------------------------------------------------------------------
        //                                DNPSettingsBlock
        //-------------------------------------------------------------------------
        private partial class DNPSettingsBlock
        {
            /// <summary>
            /// Each constructor writes this value into block_size, so every new block reports it no
            /// matter how it was filled.
            /// </summary>
            private const ushort DNP_BLOCK_SIZE = 14791;
            private const ushort DNP_OLD_BLOCK_SIZE = 14788;
            /// <summary>
            /// Only the XML constructor sets this; the binary and bare constructors leave it null.
            /// </summary>
            private XMLsettings myXMLsettings;

            // pomocne vlastnosti
            private Log log;

            //member vlastnosti
            public byte[] ident;  //30 Byte
            public byte blank; //1 Byte
            public byte[] date; //8 Byte
            public byte byEofChar; //1 Byte
            public ushort block_size; //2 Byte
            public ushort tmo_reload_1ms; //2 Byte
            public ushort tmo_reload_10ms; //2 Byte
            public ushort baud_dnp0; //2 Byte
            public ushort baud_dev1; //2 Byte
            public byte led_time_0; //1 Byte
            public byte led_time_1; //1 Byte
            public byte hw_type; //1 Byte
            public byte flags6; //1 Byte
            public byte flags3; //1 Byte
            public ushort ev_queue_size; //2 Byte
            public ushort link; //2 Byte
            public ushort permitted_source_addr; //2 Byte
            public ushort interchar_dnp; //2 Byte
            public byte tmout_after_interchar; //1 Byte
            public ushort time_till_reset; //2 Byte
            public byte rs485; //1 Byte
            public byte max_al_fragment; //1 Byte
            public ushort max_al_rsp_size; //2 Byte
            public byte req_cnf_master; //1 Byte
            public ushort al_cnf_tmo_10ms; //2 Byte
            public byte al_rsp_repeat; //1 Byte
            public ushort select_tmo_10ms; //2 Byte
            public byte use_orig; //1 Byte
            public byte orig_value; //1 Byte
            public byte synchronize; //1 Byte
            public byte sync_all_devices; //1 Byte
            public byte request_period; //1 Byte
            public byte rx_tmo_10ms; //1 Byte
            public byte interchar_dev; //1 Byte
            public byte sync_cycle; //1 Byte
            public byte cmd_repeat; //1 Byte
            public byte tx_block; //1 Byte
            public byte byNrOfRegDevices; //1 Byte
            public TRegCfg[] aRegCfg;     //8 TRegCfg
            /// <summary>
            /// Field initializers such as this run before any constructor body, so the arrays are
            /// built with 128, 256, 256 and 1536 entries; changing these public fields later does
            /// not resize arrays that already exist.
            /// </summary>
            public int MAX_REG_CMDS = 128;
            public byte byNrOfRegCmds; //1 Byte
            public TRegCmd[] aRegCmds; //128 TRegCmd
            public int MAX_DATA_POINTS = 256;
            public ushort wTotalNrOfDataPoints;   //2 Byte
            public TDataPoint[] aDataPoints; //256 TDataPoint
            public int MAX_REG_PRG_FIELDS = 256;

            public TRegPrgField[] aRegPrgFields; //256 TRegPrgField

            public int CMD_STRING_BUFFER_SIZE = 1536;
            public byte[] szRegCmdsStringBuffer; //1536 char

            private LangItems Texts = null;

            // konstruktor
            public DNPSettingsBlock(TaskStatus status, XMLsettings cXMLsettings, LangItems texts, Log _log)
            {
                // Builds a block from the XML description: the shared header defaults and empty
                // arrays are set first, then FillInternalFromXML overwrites them. Any exception is
                // only logged, so a failed fill still yields an object holding whatever was set
                // before the throw.
                try
                {
                    log = _log;
                    Texts = texts;

                    myXMLsettings = cXMLsettings;

                    //block
                    ident = new byte[30];
                    blank = 32;	//' ' 
                    // Two-digit day, month and year with literal dots always give 8 ASCII
                    // characters, which matches the 8-byte date field.
                    date = System.Text.Encoding.ASCII.GetBytes(DateTime.Today.ToString("dd.MM.yy"));
                    byEofChar = 26;	//cEof
                    block_size = DNP_BLOCK_SIZE;	// ; sizeof(struct DNP_settings);

                    aRegCfg = new TRegCfg[8];
                    aRegCmds = new TRegCmd[MAX_REG_CMDS];
                    aDataPoints = new TDataPoint[MAX_DATA_POINTS];
                    aRegPrgFields = new TRegPrgField[MAX_REG_PRG_FIELDS];
                    szRegCmdsStringBuffer = new byte[CMD_STRING_BUFFER_SIZE];

                    // Only the aRegCfg entries get inner buffers here, a 3-byte dev_id and a
                    // 24-byte poll_string each; elements of the other arrays keep their default
                    // values.
                    for (int i = 0; i < 8; i++)
                    {
                        aRegCfg[i].dev_id = new byte[3];
                        aRegCfg[i].poll_string = new byte[24];
                    }

                    wTotalNrOfDataPoints = 0;

                    //doplnime DNP data z XML popisu
                    FillInternalFromXML(status);
                }
                catch (Exception ex)
                {
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.LOG_BASIC);
                }
            }

            // konstruktor
            public DNPSettingsBlock(TaskStatus status, Byte[] BinaryData, e_cards Card, LangItems texts, Log _log)
            {
                // Builds a block by decoding BinaryData for the given card, after the same
                // defaults as the XML constructor; myXMLsettings is not set on this path.
                try
                {
                    log = _log;
                    Texts = texts;

                    //block
                    ident = new byte[30];
                    blank = 32;	//' ' 
                    date = System.Text.Encoding.ASCII.GetBytes(DateTime.Today.ToString("dd.MM.yy"));
                    byEofChar = 26;	//cEof
                    block_size = DNP_BLOCK_SIZE;	// ; sizeof(struct DNP_settings);

                    aRegCfg = new TRegCfg[8];
                    aRegCmds = new TRegCmd[MAX_REG_CMDS];
                    aDataPoints = new TDataPoint[MAX_DATA_POINTS];
                    aRegPrgFields = new TRegPrgField[MAX_REG_PRG_FIELDS];
                    szRegCmdsStringBuffer = new byte[CMD_STRING_BUFFER_SIZE];

                    for (int i = 0; i < 8; i++)
                    {
                        aRegCfg[i].dev_id = new byte[3];
                        aRegCfg[i].poll_string = new byte[24];
                    }

                    wTotalNrOfDataPoints = 0;

                    // Runs last, after every default and array is in place, so whatever it writes
                    // replaces the defaults above.
                    FillInternalFromBinary(status, BinaryData, Card);
                }
                catch (Exception ex)
                {
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.LOG_BASIC);

                }
            }


            // konstruktor
            public DNPSettingsBlock(LangItems texts, Log _log)
            {
                // Gives a block with the header defaults and empty arrays only; no status, XML or
                // binary source is read.
                try
                {
                    log = _log;
                    Texts = texts;

                    //block
                    ident = new byte[30];
                    blank = 32;	//' ' 
                    date = System.Text.Encoding.ASCII.GetBytes(DateTime.Today.ToString("dd.MM.yy"));
                    byEofChar = 26;	//cEof
                    block_size = DNP_BLOCK_SIZE;	// ; sizeof(struct DNP_settings);

                    aRegCfg = new TRegCfg[8];
                    aRegCmds = new TRegCmd[MAX_REG_CMDS];
                    aDataPoints = new TDataPoint[MAX_DATA_POINTS];
                    aRegPrgFields = new TRegPrgField[MAX_REG_PRG_FIELDS];
                    szRegCmdsStringBuffer = new byte[CMD_STRING_BUFFER_SIZE];

                    for (int i = 0; i < 8; i++)
                    {
                        aRegCfg[i].dev_id = new byte[3];
                        aRegCfg[i].poll_string = new byte[24];
                    }

                    wTotalNrOfDataPoints = 0;

                }
                catch (Exception ex)
                {
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.LOG_BASIC);

                }

            }

        }

        /// <summary>
        /// Starts a CRC run. Resetting wCRCIndex empties the buffer, and 0xFFFF with the reflected
        /// polynomial 0xA001 are the CRC-16/MODBUS parameters. It must come before the AddToCRC
        /// calls, because otherwise both the index and the running CRC carry over from the previous
        /// run.
        /// </summary>
        private void InitCRC()
        {
            this.wCRCIndex = 0;
            this.wCRC = 0xFFFF;                    //'zaciatocna hodnota
            this.wPolynom = 0xA001;                //'polynom
        }

        /// <summary>
        /// A saved parameter goes only into the CRC buffer, so its bytes land in bDataArray in the
        /// order SaveParameter is called.
        /// </summary>
        private void SaveParameter(object ParameterValue)
        {
            AddToCRC(ParameterValue);
        }

        /// <summary>
        /// Serializes one value into bDataArray at wCRCIndex and advances the index by the bytes
        /// written, choosing the encoding by the runtime type name. Types with no case, such as
        /// Int16, Int64 or Double, add nothing. Any exception, including one from a null value or a
        /// full buffer, is swallowed, and bytes written before it stay in the buffer.
        /// </summary>
        private void AddToCRC(object ParameterValue)
        {
            try
            {
                UInt16 W;
                UInt32 D;
                string S;
                byte[] b;
                byte[] by1;

                switch (Convert.ToString(ParameterValue.GetType().Name))
                {
                    case "Boolean":
                        // A Boolean becomes one byte, 1 for true and 0 for false.
                        if (Convert.ToBoolean(ParameterValue))
                            this.bDataArray[this.wCRCIndex++] = 1;
                        else
                            this.bDataArray[this.wCRCIndex++] = 0;
                        break;
                    case "Byte[]":
                        b = ((byte[])ParameterValue);
                        foreach (byte b1 in b)
                        {
                            this.bDataArray[this.wCRCIndex++] = b1;
                        }
                        break;
                    case "String":
                        S = Convert.ToString(ParameterValue);
                        // Each char keeps only its low 8 bits, so a string adds exactly its Length
                        // in bytes; characters above 0xFF lose their high byte.
                        foreach (char c1 in S)
                        {
                            this.bDataArray[this.wCRCIndex++] = (byte)c1;
                        }

                        break;
                    case "Byte":
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte(ParameterValue);
                        break;
                    case "UInt16":
                        // The most significant byte comes first, so 0x1234 is stored as 0x12,
                        // 0x34.
                        W = Convert.ToUInt16(ParameterValue);
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte((W & 0xFF00) >> 8);
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte((W & 0xFF));
                        break;
                    case "Int":
                    case "Int32":
                        // Convert.ToUInt16 throws OverflowException for values below 0 or above
                        // 65535, so nothing is written for those. Values in range get the same two
                        // big-endian bytes as UInt16.
                        W = Convert.ToUInt16(ParameterValue);
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte((W & 0xFF00) >> 8);
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte((W & 0xFF));
                        break;
                    case "UInt32":
                        // Also big-endian: 0x12345678 becomes 0x12, 0x34, 0x56, 0x78.
                        D = Convert.ToUInt32(ParameterValue);
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte((D & 0xFF000000) >> 24);
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte((D & 0x00FF0000) >> 16);
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte((D & 0xFF00) >> 8);
                        this.bDataArray[this.wCRCIndex++] = Convert.ToByte((D & 0xFF));
                        break;
                    case "SByte":
                        // A negative value is rebuilt as 0x80 plus its low 7 bits, which equals
                        // its two's complement byte: -1 gives 0x80 + 0x7F = 0xFF, and -128 gives
                        // 0x80 + 0x00 = 0x80.
                        if ((sbyte)(ParameterValue) < 0)
                            this.bDataArray[this.wCRCIndex++] = Convert.ToByte(Convert.ToByte(0x80) + Convert.ToByte(Convert.ToInt32(ParameterValue) & 0x7F));
                        else
                            this.bDataArray[this.wCRCIndex++] = Convert.ToByte(ParameterValue);
                        break;
                    case "Single":
                        // The four bytes go in the order ConvertSingleToBytes returns them. The
                        // index is advanced by hand because Array.Copy does not move it.
                        by1 = ConvertSingleToBytes((Single)ParameterValue);
                        Array.Copy(by1, 0, this.bDataArray, this.wCRCIndex, 4);
                        this.wCRCIndex = (UInt16)(this.wCRCIndex + 4);
                        break;

                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Computes the reflected CRC-16 over bDataArray[0..wCRCIndex), one byte at a time with the
        /// low bit first. Each byte is XORed into the low end of wCRC; then, eight times, the
        /// register shifts right and is XORed with wPolynom whenever the bit shifted out was 1. An
        /// empty buffer returns 0xFFFF unchanged. After InitCRC, the ASCII bytes "123456789" give
        /// 0x4B37. The result stays in wCRC, so a second call without InitCRC feeds the same bytes
        /// again on top of it.
        /// </summary>
        private ushort GetCRC()
        {
            byte LSBset;
            ushort wByteIndex = 0;

            // prechad sa celym blokom od zaciatku
            for (wByteIndex = 0; wByteIndex < this.wCRCIndex; wByteIndex++)
            {
                wCRC ^= bDataArray[wByteIndex];      //'vyxoruj so spodnym bitom

                for (byte i = 1; i <= 8; i++)     //' prechadzaj po 8 bitoch
                {
                    LSBset = Convert.ToByte(this.wCRC & 1);  // testuj spodny bit
                    this.wCRC = Convert.ToUInt16(this.wCRC >> 1);  //  posun o 1 bit vpravo
                    if (LSBset == 1)            // spodny bit mal jednotku
                        this.wCRC = Convert.ToUInt16(this.wCRC ^ this.wPolynom);   //'vyxoruj CRC s polynomom
                }
            }

            return wCRC;
        }

        
        #endregion


        #region ------ BinToHEX ------------------------------------------------


        /// <summary>
        /// Encodes ArrayLength bytes of bDataArray as Intel HEX text with CRLF line ends: first an
        /// optional type 04 extended address record, then type 00 records of 16 data bytes each,
        /// with Address as the 16-bit load address of the first byte. The text ends after the last
        /// data record, with no end-of-file record. A tail shorter than 16 bytes is padded with
        /// 0xFF written into bDataArray itself, so the array needs room for up to 15 bytes past
        /// ArrayLength, and its content there is overwritten.
        /// </summary>
        public static string BinToHex(ushort Address, ushort AddressExtension, byte[] bDataArray, ushort ArrayLength)
        {
            string R = "";
            string Record;
            uint DataSum = 0;
            ushort Index = 0;
            ushort AddressOffset = 0;
            uint RecordAddressBlockOffset = 0;
            string HexDigit;

            // adresa zaciatku modifikovaneho bloku !=0 -> budeme posielat addr vetvu
            if (AddressExtension != 0)
            {
                // The value is padded to four upper-case hex digits, so an extension of 0x1 gives
                // "0001" and the record text ":020000040001".
                HexDigit = "0000" + Convert.ToString((int)AddressExtension, 16).ToUpper();       //'aby to malo 4 cislice
                R = ":02000004" + HexDigit.Substring(HexDigit.Length - 4, 4);        //'HIGH address extension
                // The record checksum is the two's complement of the byte sum
                // 02+00+00+04+high+low, which is where the 6 comes from. Because + binds tighter
                // than &, the sum is masked to 8 bits before the ~. For extension 0x0001 the sum
                // is 7; 1 + ~7 is -7, whose hex is FFFFFFF9, and its last two digits give the line
                // ":020000040001F9".
                HexDigit = "00" + Convert.ToString(1 + ~(6 + (AddressExtension & 0x00FF) + ((AddressExtension & 0xFF00) >> 8) & 0x00FF), 16).ToUpper();        //'LOW address extension
                R = R + HexDigit.Substring(HexDigit.Length - 2, 2) + "\r\n";
            }

            // Index advances by 16 per record and AddressOffset follows it, so record n carries
            // the address Address + 16n.
            while (Index < ArrayLength)                            //'prechadzaj transakciu maximalne po tu pokial je dat()
            {
                // Reset checksum calculator
                DataSum = 0;

                // Pripravime poziciu zaznamu hex suboru 
                // adresa ku uP sa meni kazdych 16B a nie kazdych 256B
                if (ArrayLength - Index >= 16)
                {
                    // Both branches emit full 16-byte records; only the short tail also needs
                    // padding.
                    RecordAddressBlockOffset = 16;
                    Record = ":10";
                }
                else
                {
                    RecordAddressBlockOffset = 16;
                    Record = ":10";
                    //doplnime do usekvenovaneho bloku FF  
                    ushort n = Convert.ToUInt16(ArrayLength - Index);
                    ushort diff = Convert.ToUInt16(16 - n);
                    // With ArrayLength 20, the second record starts at Index 16, n is 4 and diff
                    // is 12. So bDataArray[20..31] become 0xFF, the record still holds 16 bytes,
                    // and Index ends at 32.
                    for (ushort i = 0; i < diff; i++) bDataArray[Index + n + i] = 255;
                }

                // zapis offset addressu do dat
                HexDigit = "0000" + Convert.ToString(Address + AddressOffset, 16).ToUpper();
                // Address + AddressOffset is an int, so keeping only the last four digits cuts off
                // any carry above 0xFFFF; the addresses wrap inside one 64 KiB segment.
                Record = Record + HexDigit.Substring(HexDigit.Length - 4, 4);
                // 00 is the data record type.
                Record = Record + "00";

                // zapis blok dat
                for (ushort i = 1; i <= RecordAddressBlockOffset; i++)
                {
                    // Each byte becomes two upper-case hex digits; the "0" prefix turns a
                    // single-digit value such as 0xA into "0A".
                    HexDigit = "0" + Convert.ToString(bDataArray[Index], 16).ToUpper();
                    Record = Record + HexDigit.Substring(HexDigit.Length - 2, 2);
                    DataSum = DataSum + Convert.ToUInt32(bDataArray[Index++]);
                }

                // vypocitaj suctovy byte
                DataSum = DataSum + Convert.ToUInt32(Record.Substring(1, 2), 16) + Convert.ToUInt32(Record.Substring(3, 2), 16) + Convert.ToUInt32(Record.Substring(5, 2), 16) + Convert.ToUInt32(Record.Substring(7, 2), 16);
                // The line above adds the header bytes, read back from the record text: the count
                // 10, the two address bytes and the type 00. The checksum is then the low byte of
                // the two's complement of the whole sum. For 16 zero bytes at address 0000 the sum
                // is 0x10, ~0x10 + 1 ends in F0, and F0 is appended. A sum whose low byte is 0
                // wraps to 0 and gives "00".
                DataSum = 1 + ~(DataSum & 0xFF);
                // The uint widens to long for Convert.ToString, so its hex can run to eight
                // digits; only the last two are kept.
                HexDigit = "0" + Convert.ToString(DataSum, 16).ToUpper();
                Record = Record + HexDigit.Substring(HexDigit.Length - 2, 2) + "\r\n";

                // zaznam je hotovy, uloz ho do vystupu

                R = R + Record;

                AddressOffset += (ushort)RecordAddressBlockOffset;

            }  // while


            return R;
        } //BinToHex()

        #endregion


        #region ------ Read EEPROM content ----------------------------------------

        /// <summary>
        /// Reads the settings or code area of a card over the serial port and returns it as
        /// concatenated Intel HEX text. After OPENCOM2 it requests the area in 512-byte pieces with
        /// :upload and reads each reply until the line goes quiet. It checks that the reply starts
        /// with a colon and strips the repeated header and end-of-file records. It then sends
        /// scount and requires the device's count to match the number of lines received. Each
        /// failure closes and disposes the port before throwing ApplicationException; setting port
        /// to null clears only this parameter, so the caller still holds the disposed port.
        /// </summary>
        private string GetSerialData(TaskStatus status, SerialPort port, e_cards card_type, e_data_type data_type)
        {
            string strHexData = "";
            string ReceivedData = "";
            string cmd = "";
            uint StartAddress = 0;
            uint DataLength = 0;

            int iMaxSize = 0;
            byte[] b = null;

            Stream stream = port.BaseStream;
            byte[] Buffer = null;
            // Every reply must fit in these 65535 bytes, because each read fills the buffer from
            // offset 0 and GetString decodes only the first totalRead bytes.
            Buffer = new byte[65535];

            int numRead = 0;
            int totalRead = 0;
            string cFCB = "";
            string StartAddressString = "";
            string EndAddressString = "";

            // This is the piece size for :upload requests. DataLength splits into DataLength / 512
            // full pieces plus a remainder.
            int ChunkSize = 512;

            //nastavenia citania podla zariadenia

            switch (card_type)
            {
                case e_cards.ADT9001:
                case e_cards.ADT9005:

                    switch (data_type)
                    {
                        case e_data_type.settings:
                            StartAddress = TK5xx_SettingAddress;
                            DataLength = TK5xx_SettingBlockLength;
                            break;
                        case e_data_type.code:
                            StartAddress = TK5xx_CodeAddress;
                            DataLength = TK5xx_CodeLength;
                            break;
                    }

                    break;


                case e_cards.ADT7441:
                case e_cards.ADT7533:

                    switch (data_type)
                    {
                        case e_data_type.settings:
                            StartAddress = TK400_SettingsAddress;
                            DataLength = TK400_SettingBlockLength;
                            break;
                        case e_data_type.code:
                            StartAddress = TK400_CodeAddress1;
                            DataLength = TK400_CodeBlockLength;
                            break;
                    }

                    break;

                default: //unknown card
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> Invalid card type", Log.eCategory.LOG_BASIC);
                    // Any other card type is rejected before anything is sent.
                    throw new ApplicationException(Texts[e_Text.ERR_WRONG_CARD_TYPE].Value);
            }


            //co citame z prve nam staci 1 blok, z druheho uz 2x64kB


            if ((card_type == e_cards.ADT7441 || card_type == e_cards.ADT7533) && data_type == e_data_type.code)
                status.ProgressMax = DataLength * 2;
            else
                status.ProgressMax = DataLength;
            // Progress counts requested bytes. ADT7441 and ADT7533 code reads two areas of
            // DataLength each, hence the doubled maximum above, and every piece adds its iMaxSize
            // further down.
            status.ProgressActual = 0;

            // OPENCOM2 is sent once, before all the :upload commands; no reply to it is read.
            b = Encoding.ASCII.GetBytes("OPENCOM2\r\n");
            try
            {
                stream.Write(b, 0, b.Length);
                stream.Flush();
            }
            catch (Exception e)
            {
                if (port != null)
                {
                    port.Close();
                    port.Dispose();
                    port = null;
                }
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.LOG_BASIC);
                throw new ApplicationException(Texts[e_Text.ERR_CANNOT_READ_DATA].Value, e);
            }


            // codes counts the areas to read. Only ADT7441 and ADT7533 code reads a second area,
            // at TK400_CodeAddress2, with the same DataLength.
            int codes = 1; //len defaultny kod

            //ak je to kod a prevod je pre polarne zariadenie citame aj 2. kodovy blok!
            if ((card_type == e_cards.ADT7441 || card_type == e_cards.ADT7533) && data_type == e_data_type.code)
                codes = 2;



            for (int code_idx = 1; code_idx <= codes; code_idx++)
            {

                // Reads in chunks of ChunkSize bytes with one extra pass for the remainder.
                // Example: DataLength 1300 gives two 512-byte chunks and one of 276; 1024 gives
                // two chunks, and the extra pass breaks immediately.
                int BlockCount = Convert.ToInt32(DataLength / ChunkSize);
                // cFCB is cleared for each area, so the first reply of each area keeps its leading
                // record exactly once.
                cFCB = "";

                //posun kodu pre 2. block
                if (code_idx == 2) StartAddress = TK400_CodeAddress2;

                for (int counter = 0; counter <= BlockCount; counter++)
                {
                    if (counter < BlockCount)
                        iMaxSize = ChunkSize;
                    else
                    {
                        //nothing to read
                        if (DataLength % ChunkSize == 0) break;
                        iMaxSize = (int)(DataLength % ChunkSize);
                    }

                    switch (card_type)
                    {
                        case e_cards.ADT9001:
                        case e_cards.ADT9005:
                            // The ADT9001/ADT9005 expect 4-digit addresses, so they are zero-padded
                            // and cut to the last four hex digits. ADT7441/ADT7533 take unpadded
                            // addresses.
                            StartAddressString = "000" + Convert.ToString(StartAddress + counter * ChunkSize, 16).ToUpper();
                            StartAddressString = StartAddressString.Substring(StartAddressString.Length - 4);
                            // The end address is the start plus the piece size. With StartAddress
                            // 0x100 and counter 2, the command becomes ":upload 0500 0700".
                            EndAddressString = "000" + Convert.ToString((StartAddress + iMaxSize) + counter * ChunkSize, 16).ToUpper();
                            EndAddressString = EndAddressString.Substring(EndAddressString.Length - 4);
                            break;
                        case e_cards.ADT7441:
                        case e_cards.ADT7533:
                            StartAddressString = Convert.ToString(StartAddress + counter * ChunkSize, 16).ToUpper();
                            EndAddressString = Convert.ToString((StartAddress + iMaxSize) + counter * ChunkSize, 16).ToUpper();
                            break;
                    } //switch

                    // Each request is one line of the form ":upload <start> <end>" followed by
                    // CRLF.
                    cmd = ":upload " + StartAddressString + " " + EndAddressString + "\r\n";

                    //posleme
                    b = Encoding.ASCII.GetBytes(cmd);
                    try
                    {
                        stream.Write(b, 0, b.Length);
                        stream.Flush();
                    }
                    catch (Exception e)
                    {
                        if (port != null)
                        {
                            port.Close();
                            port.Dispose();
                            port = null;
                        }
                        throw new ApplicationException(Texts[e_Text.ERR_CANNOT_READ_DATA].Value, e);
                    }
                    // The first byte gets 5 s to arrive; after it, 100 ms of silence ends the
                    // reply. The read loop stops only through a TimeoutException or a zero-byte
                    // read.
                    stream.ReadTimeout = 5000; // pocakame na prve

                    try
                    {
                        totalRead = 0;
                        while ((numRead = stream.Read(Buffer, totalRead, Buffer.Length - totalRead)) > 0)
                        {
                            stream.ReadTimeout = 100;
                            totalRead = totalRead + numRead;
                        }

                    }
                    catch (TimeoutException e)
                    {
                        // A timeout after some data is the normal end of a reply and falls
                        // through; only a timeout with nothing read counts as a failure.
                        if (totalRead == 0)
                        {
                            if (port != null)
                            {
                                port.Close();
                                port.Dispose();
                                port = null;
                            }
                            throw new ApplicationException(Texts[e_Text.ERR_CANNOT_READ_DATA].Value);
                        }
                    }


                    //musime si medzitym aj otestovat ci znak na zaciatku reprezentuje HEX kod (cFCB pre TK400/401 sa stale opakuje - nechceme)
                    ReceivedData = Encoding.ASCII.GetString(Buffer, 0, totalRead);
                    // The split happens before any record is removed, so array holds every line
                    // the device sent. A reply of three CRLF-ended lines splits into four
                    // elements, the last one empty, and counts as 3 in the scount check.
                    string[] array = ReceivedData.Split(new string[] { "\r\n" }, StringSplitOptions.None);

                    // A reply that does not start with a colon is not taken as HEX and aborts the
                    // whole read.
                    if (ReceivedData.StartsWith(":"))
                        switch (card_type)
                        {
                            case e_cards.ADT9001:
                            case e_cards.ADT9005:
                                break;

                            case e_cards.ADT7441:
                            case e_cards.ADT7533:

                                if (cFCB == "")
                                {
                                    // The first block_line_length characters of the area's first
                                    // reply, its leading record, are kept once and placed in front
                                    // of that area's data.
                                    cFCB = ReceivedData.Substring(0, block_line_length);
                                    //skopirovat na zaciatok strHexData
                                    strHexData = strHexData + cFCB;
                                }
                                //odstranime opakujucu hlavicu pre adresovanie
                                ReceivedData = ReceivedData.Remove(0, ":0200000400".Length);
                                // Removing the 11 characters of ":0200000400" and then everything
                                // up to the next colon drops the whole leading record, including
                                // its remaining digits and CRLF, from every reply; the first reply
                                // is included, since its copy is already in cFCB. At least one
                                // record must follow the header for IndexOf to find a colon.
                                ReceivedData = ReceivedData.Remove(0, ReceivedData.IndexOf(":"));

                                break;
                        }
                    else
                    {
                        if (port != null)
                        {
                            port.Close();
                            port.Dispose();
                            port = null;
                        }
                        throw new ApplicationException(Texts[e_Text.ERR_NO_HEX_INPUT_FORMAT].Value);
                    }

                    //musime tiez odstranit EOTfile zaznam
                    if (ReceivedData.Contains(":00000001FF"))
                    {
                        // Everything from the first end-of-file record onward is cut, so the
                        // pieces join into one stream with no end record between them.
                        ReceivedData = ReceivedData.Remove(ReceivedData.IndexOf(":00000001FF"), ReceivedData.Length - (ReceivedData.IndexOf(":00000001FF")));
                    }



                    //musime overit ci sme dostali vsetky bloky (ich pocet by sa nemal lisit)
                    //poslat scount
                    cmd = "scount\r\n";

                    //posleme
                    b = Encoding.ASCII.GetBytes(cmd);
                    try
                    {
                        stream.Write(b, 0, b.Length);
                        stream.Flush();
                    }
                    catch (Exception e)
                    {
                        if (port != null)
                        {
                            port.Close();
                            port.Dispose();
                            port = null;
                        }
                        throw new ApplicationException(Texts[e_Text.ERR_CANNOT_READ_DATA].Value, e);
                    }
                    // The scount reply is read with the same timing as the :upload reply: 5 s for
                    // the first byte, then 100 ms of silence.
                    stream.ReadTimeout = 5000; // pocakame na prve

                    try
                    {
                        totalRead = 0;
                        while ((numRead = stream.Read(Buffer, totalRead, Buffer.Length - totalRead)) > 0)
                        {
                            stream.ReadTimeout = 100;
                            totalRead = totalRead + numRead;
                        }

                    }
                    catch (TimeoutException e)
                    {
                        if (totalRead == 0)
                        {
                            if (port != null)
                            {
                                port.Close();
                                port.Dispose();
                                port = null;
                            }
                            throw new ApplicationException(Texts[e_Text.ERR_CANNOT_READ_DATA].Value);
                        }
                    }

                    string returnString = Encoding.ASCII.GetString(Buffer, 0, totalRead);
                    // When the reply ends with CRLF, only its first line is kept. That line must
                    // parse as an integer, or Convert.ToInt32 throws FormatException.
                    if (returnString.EndsWith("\r\n")) returnString = returnString.Remove(returnString.IndexOf("\r\n"));

                    // The device's count must equal the number of CRLF-ended lines in the raw
                    // reply; any difference aborts the read.
                    if (Convert.ToInt32(returnString) != array.GetLength(0) - 1)
                    {
                        if (port != null)
                        {
                            port.Close();
                            port.Dispose();
                            port = null;
                        }
                        throw new ApplicationException(Texts[e_Text.ERR_WRONG_BLOCKS_COUNT].Value);
                    }

                    // The reply is appended only after all the checks, so only replies that passed
                    // them reach the result.
                    strHexData = strHexData + ReceivedData;


                    status.ProgressActual += iMaxSize;

                    // A 100 ms pause separates each piece from the next :upload request.
                    System.Threading.Thread.Sleep(100);


                } //for (int counter = 0; counter <= BlockCount; counter++)

            } // for (int code_idx = 1; code_idx <= codes; code_idx++)

            // For ADT7441 and ADT7533, each area contributes its kept leading record followed by
            // its data. ADT9001 and ADT9005 replies are kept as received, minus their end-of-file
            // records.
            return strHexData;
        }

        #endregion


        #region ------ Send eeprom ---------------------------------------------


        /// <summary>
        /// Validates the server certificate.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="sslPolicyErrors">The SSL policy errors.</param>
        /// <returns></returns>
        public bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // Do not allow this client to communicate with unauthenticated servers.
            return sslPolicyErrors == SslPolicyErrors.None;
        }


        /// <summary>
        /// Writes data to the stream in pieces of block_length characters through a StreamWriter,
        /// flushing after each piece and adding its length to status.ProgressActual, which starts
        /// from 0. With 1000 characters and block_length 256 there are 3 full pieces and a last one
        /// of 232; with 1024 characters the extra pass breaks at once. Any exception, including one
        /// from a zero block_length or null data, is logged and set as the task's error status, and
        /// the method returns false.
        /// </summary>
        private bool SendData(TaskStatus status, Stream stream, int block_length, string data)
        {
            int i = 0;
            int length = 0;
            bool result = false;
            StreamWriter wr = null;

            try
            {
                // The writer is never disposed, which leaves the caller's stream open after this
                // call. StreamWriter(Stream) encodes as UTF-8 without a byte order mark, so ASCII
                // text goes out one byte per character.
                wr = new StreamWriter(stream);

                // data.Length / block_length is already integer division, so Floor keeps its
                // value: the count of full pieces.
                int packets = (int)Math.Floor((double)(data.Length / block_length));
                status.ProgressActual = 0;

                for (i = 0; i <= packets; i++)
                {
                    if (i < packets) //vseobecne nalezite bloky
                        length = block_length;
                    else
                    {
                        if (data.Length % block_length == 0) //poslali sme vsetky data
                        {
                            break;
                        }
                        else
                            length = data.Length % block_length;
                    }

                    wr.Write(data.Substring(i * block_length, length));
                    wr.Flush();
                    status.ProgressActual += length;
                }

                result = true;

            }
            catch (Exception e)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.LOG_BASIC);
                status.SetErrorStatus(e.Message);
                result = false;
            }


            return result;
        }

        #endregion

        #region ------ Utils ---------------------------------------------------

        /// <summary>
        /// Deletes the ARP cache entry for IP, then checks with arp -a whether the address text
        /// still appears in the output. It tries up to 5 times, pausing 500 ms before each check,
        /// and then returns without reporting whether the entry is gone. The exit codes play no
        /// part in the decision; only the output left in arpS does.
        /// </summary>
        private void RemoveARPRecord(IPAddress IP)
        {
            int exit_code = 0;
            int cnt = 5;

            do
            {
                // Timeout 0 means no time limit, so each arp run blocks until arp ends.
                exit_code = ExecuteARPCommand("-d " + IP.ToString(), 0);
                Thread.Sleep(500);
                exit_code = ExecuteARPCommand("-a ", 0);

                if (arpS.Contains(IP.ToString())) cnt--;
                else break;
            }
            while (cnt > 0);
        }


        /// <summary>
        /// Runs the system arp tool with command as its arguments, without a window and with
        /// standard output redirected, and leaves that output in the arpS field. Timeout 0 waits
        /// without limit; otherwise it waits Timeout milliseconds. If arp has not finished by then,
        /// arpS is set to empty, because partial output would not be current.
        /// </summary>
        private int ExecuteARPCommand(string command, int Timeout)
        {
            int exit_code = 0;

            // Start the child process.
            ProcessStartInfo psi;
            Process p = null;

            psi = new ProcessStartInfo("arp", command);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;

            // Redirect the output stream of the child process.
            p = Process.Start(psi);

            StreamReader myStreamReader = p.StandardOutput;
            // The output is read while the child runs, so a full pipe never holds it up.
            System.Threading.Tasks.Task<string> output = myStreamReader.ReadToEndAsync();
            if (Timeout == 0)
                p.WaitForExit();
            else
                p.WaitForExit(Timeout);

            // LEN AK SKONCIL - po timeoute to nemusi byt aktualne
            if (p.HasExited)
            {
                // Result blocks until the output stream ends, which happens once arp has exited.
                arpS = output.Result;
            }
            else
                arpS = "";

            exit_code = p.ExitCode;
            // Close releases the process resources; it does not stop arp.
            p.Close();

            return exit_code;  //exit kod vo vsetkych pripadoch
        }

        #endregion


    } //ConfigManagerTools
} // namespace PRIDALIN.JalviRel
