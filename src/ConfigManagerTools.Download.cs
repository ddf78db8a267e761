/*
 * Downloads a configuration or code image to a field device over Ethernet or a serial line, and
 * holds the socket and port helpers the transfer uses. DownloadData first builds the text to send.
 * For settings it turns the XML settings into a DNP or IEC binary block, converts that to hex and
 * may append a code file; for other data types it sends the source file as it is. It then opens
 * the line, on Ethernet optionally restarting the unit and pushing its IP parameters over UDP
 * broadcast first, streams the text with SendData, and finishes with a handshake or a RESET
 * command. TK400ResetAndParameters reads the comm_parameters field that DownloadData sets, so it
 * must run after that assignment, and GetEthernetData is the reverse path, reading code or
 * settings back over an open TCP connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO.Ports;
using System.IO;
using C1.C1Excel;
using System.Threading;
using System.Runtime.Remoting;
using System.Reflection;

namespace PRIDALIN.JalviRel
{
    public partial class ConfigManagerTools
    {
        // ##### Interface functions #####

        // download data to device
        public void DownloadData(object task, CommParameters comm_parameters, e_data_type data_type)
        {
            // The opened TcpClient or SerialPort is kept as a plain object. The finally block
            // casts it back according to LineType, so LineType must match the kind of interface
            // that was opened.
            object InterfaceInstance = null;
            Stream StreamInstance = null;

            byte[] ReadBuffer = new byte[256];

            // This is the write block size handed to SendData. The serial line keeps 512 and the
            // Ethernet branch raises it.
            int BlockLength = 512;
            // The string stays empty if a settings file's ident names neither DNP nor IEC. In that
            // case only the serial framing, if any, is sent.
            string download_string = "";

            // The parameters are stored on the instance because TK400ResetAndParameters reads the
            // Ethernet parameters from this field and does not take them as an argument.
            this.comm_parameters = comm_parameters;

            // TaskStatus wraps the caller's task. The handler attached here is removed again at
            // the end of the method, after the finally block.
            TaskStatus status = new TaskStatus(task);
            status.StatusChanged += new TaskStatus.OnStatusChanged(status_StatusChanged);

            status.Status = e_process_status.initializing;

            // Every data type needs the source file: settings read it as XML, and the other types
            // send its text directly.
            if (!File.Exists(comm_parameters.SourceFileName))
            {
                status.SetErrorStatus(Texts[308].Value + comm_parameters.SourceFileName);
                return;
            }

            // Both settings variants build the payload from the XML. The full settings variant
            // also appends the code file, while settings_no_code closes the hex with HexEndString
            // where that is done below.
            if (data_type == e_data_type.settings ||
                data_type == e_data_type.settings_no_code)
            {
                // These card types are refused here, before any file is parsed or any line is
                // opened.
                if (comm_parameters.CardType == e_cards.TK401 || comm_parameters.CardType == e_cards.TK503 || comm_parameters.CardType == e_cards.TK402)
                {
                    CommParametersFTP tmp = (CommParametersFTP)comm_parameters;
                    status.SetErrorStatus("Unsupported calling of code.");
                    return;
                }

                // Only the full settings download needs the code file, so its absence is checked
                // before the XML is parsed.
                if (data_type == e_data_type.settings)
                    if (!File.Exists(comm_parameters.CodeFileName))
                    {
                        status.SetErrorStatus(Texts[309].Value + comm_parameters.CodeFileName);
                        return;
                    }

                // load items into dictionary
                try
                {
                    // If parsing fails, the download ends with the exception message joined to
                    // that of its inner exception.
                    myXMLsettings = new XMLsettings(comm_parameters.SourceFileName, Texts, log);
                }
                catch (Exception ex)
                {
                    status.SetErrorStatus(ex.Message + " - " + ex.InnerException.Message);
                    return;
                }
                

                // recognize IEC or DNP
                if (myXMLsettings.Software["ident"].ToString().Contains("DNP"))
                {
                    // Create structure of data
                    DNPSettings = new DNPSettingsBlock(status, myXMLsettings, Texts, log);
                    // The block constructor reports problems through status instead of throwing,
                    // so the status has to be checked right after it.
                    if (status.Status == e_process_status.error)
                    {
                        return;
                    }

                    // A null result means no binary image could be built for this card type.
                    byte[] Bdnp = DNPCreateBinaryData(DNPSettings, comm_parameters.CardType);
                    if (Bdnp == null)
                    {
                        status.SetErrorStatus(Texts[329].Value);
                        return;
                    }
                    switch (comm_parameters.CardType)
                    {
                        case e_cards.TK501:
                        case e_cards.TK502:
                            // TK5xx settings are placed at TK5xx_SettingAddress. A trailing
                            // SerialEndString is cut off so that code or an end record can follow
                            // the settings hex.
                            download_string = BinToHex(TK5xx_SettingAddress, 0, Bdnp, wCRCIndex);
                            if (download_string.EndsWith(SerialEndString))
                            {
                                // Remove with a single argument keeps only the text before the
                                // first end marker.
                                download_string = download_string.Remove(download_string.IndexOf(SerialEndString));
                            }

                            if (data_type == e_data_type.settings)
                            {
                                // The code file's text is appended after the settings hex. Its
                                // SerialStartString is removed, and everything from its
                                // SerialEndString to the end is dropped, so the serial branch can
                                // add one end marker for the whole string.
                                string code_dnp = System.IO.File.ReadAllText(comm_parameters.CodeFileName);
                                if (code_dnp.Contains(SerialStartString)) code_dnp = code_dnp.Remove(code_dnp.IndexOf(SerialStartString), SerialStartString.Length);
                                if (code_dnp.Contains(SerialEndString)) code_dnp = code_dnp.Remove(code_dnp.IndexOf(SerialEndString), code_dnp.Length - code_dnp.IndexOf(SerialEndString));
                                download_string += code_dnp;
                            }
                            else
                            {
                                // Without code, the hex is closed with HexEndString unless
                                // BinToHex already ended it that way.
                                if (!download_string.EndsWith(HexEndString))
                                {
                                    download_string += HexEndString;
                                }
                            }
                            break;
                        case e_cards.TK400_PCB_US_1:
                        case e_cards.TK400_PCB_US_test:
                            // TK400 boards take the DNP settings at 0x8000 with
                            // TK400_SettingsBlock. In this branch no end record is added when the
                            // code file is skipped.
                            download_string = BinToHex(0x8000, TK400_SettingsBlock, Bdnp, wCRCIndex);

                            if (data_type == e_data_type.settings)
                            {
                                string code_dnp = System.IO.File.ReadAllText(comm_parameters.CodeFileName);
                                if (code_dnp.Contains(SerialStartString)) code_dnp = code_dnp.Remove(code_dnp.IndexOf(SerialStartString), SerialStartString.Length);
                                if (code_dnp.Contains(SerialEndString)) code_dnp = code_dnp.Remove(code_dnp.IndexOf(SerialEndString), code_dnp.Length - code_dnp.IndexOf(SerialEndString));
                                download_string += code_dnp;
                            }
                            break;
                    }
                }
                // This test is separate from the DNP one, so an ident containing both tags builds
                // both, and download_string ends up with the IEC result. An ident with "COM SERVER
                // ONLY" also goes this way and is passed to the block builder as a flag.
                if (myXMLsettings.Software["ident"].ToString().Contains("IEC") || myXMLsettings.Software["ident"].ToString().Contains("COM SERVER ONLY"))
                {
                    // Create structure of data
                    IECSettings = new IECSettingsBlock(status, myXMLsettings, Texts, myXMLsettings.Software["ident"].ToString().Contains("COM SERVER ONLY"), log);
                    if (status.Status == e_process_status.error)
                    {
                        return;
                    }

                    byte[] Biec = IECCreateBinaryData(IECSettings, comm_parameters.CardType);
                    if (Biec == null)
                    {
                        status.SetErrorStatus(Texts[329].Value);
                        return;
                    }
                    switch (comm_parameters.CardType)
                    {
                        case e_cards.TK501:
                        case e_cards.TK502:
                            download_string = BinToHex(TK5xx_SettingAddress, 0, Biec, wCRCIndex);
                            if (download_string.EndsWith(SerialEndString))
                            {
                                download_string = download_string.Remove(download_string.IndexOf(SerialEndString));
                            }
                            break;
                        case e_cards.TK400_PCB_US_1:
                        case e_cards.TK400_PCB_US_test:
                            // IEC settings for TK400 boards start at address 0, unlike the DNP
                            // case above.
                            download_string = BinToHex(0, TK400_SettingsBlock, Biec, wCRCIndex);
                            break;
                    }

                    // Unlike the DNP branch, the code append and the HexEndString closing here
                    // apply to both card families.
                    if (data_type == e_data_type.settings)
                    {
                        string code_iec = System.IO.File.ReadAllText(comm_parameters.CodeFileName);
                        if (code_iec.Contains(SerialStartString)) code_iec = code_iec.Remove(code_iec.IndexOf(SerialStartString), SerialStartString.Length);
                        if (code_iec.Contains(SerialEndString)) code_iec = code_iec.Remove(code_iec.IndexOf(SerialEndString), code_iec.Length - code_iec.IndexOf(SerialEndString));
                        download_string += code_iec;
                    }
                    else
                    {
                            if (!download_string.EndsWith(HexEndString))
                            {
                                download_string += HexEndString;
                            }
                    }
                }
            }
            else
            {
                // Non-settings downloads send the source file's text unchanged, apart from the
                // serial framing added below.
                download_string = File.ReadAllText(comm_parameters.SourceFileName);
            }


            try
            {
                // Any exception during line setup, transfer or the closing step lands in the catch
                // below, which sets the error status and logs it. The finally block then releases
                // the line.
                switch (comm_parameters.LineType)
                {
                    case e_comm_lines.Ethernet:
                        CommParametersEthernet par_eth = ((CommParametersEthernet)comm_parameters);
                        // A MAC address turns on the UDP pre-step, an optional remote restart
                        // followed by sending the IP parameters. It must return "OK" before the
                        // TCP connection is made.
                        if (par_eth.MacAddress != null)
                        {
                            status.Status = e_process_status.resetting;
                            string return_text = TK400ResetAndParameters(status);
                            if (return_text != "OK")
                            {
                                throw new System.ApplicationException(return_text);
                            }
                        }

                        status.Status = e_process_status.connecting;

                        // OpenEthernet throws on failure, so StreamInstance is set only when a
                        // connection exists.
                        InterfaceInstance = OpenEthernet((CommParametersEthernet)comm_parameters);
                        StreamInstance = ((System.Net.Sockets.TcpClient)InterfaceInstance).GetStream();

                        // The device must answer the download request with the ready message
                        // within 5000 ms before any data is written.
                        if (!HandShakingStep(StreamInstance,
                            CommParametersEthernet.msg_TK400_download, CommParametersEthernet.msg_TK400_ready, 5000))
                            throw new System.ApplicationException(Texts[310].Value);

                        // Ethernet writes use larger write blocks than the serial default of 512.
                        BlockLength = 10000;
                        break;

                    case e_comm_lines.Serial:
                        status.Status = e_process_status.connecting;

                        // The serial payload is framed by SerialStartString and SerialEndString,
                        // and each is added only if it is missing. For example, a source file that
                        // already starts with the start marker gets only the end marker.
                        if (!download_string.StartsWith(SerialStartString))
                        {
                            download_string = SerialStartString + download_string;
                        }

                        if (!download_string.EndsWith(SerialEndString))
                        {
                            download_string += SerialEndString;
                        }

                        // OpenSerial also brings the unit into its loader with the break and ver
                        // commands before it returns the port.
                        InterfaceInstance = OpenSerial(((CommParametersSerial)comm_parameters).Port);
                        StreamInstance = ((System.IO.Ports.SerialPort)InterfaceInstance).BaseStream;
                        break;
                }

                // write data to device
                status.ProgressMax = (uint)download_string.Length;
                // Progress is counted in characters of download_string, which matches the
                // ProgressMax just set.
                status.Status = e_process_status.transfer_data;
                status.Step += 1;

                // If SendData returns false, the status is not set to completed, but the closing
                // handshake or RESET below still runs.
                if (SendData(status, StreamInstance, BlockLength, download_string))
                {
                    status.Status = e_process_status.completed;
                }

                switch (comm_parameters.LineType)
                {
                    case e_comm_lines.Ethernet:
                        // After the data, the device must answer the transmission-completed
                        // message with the success message within 5000 ms.
                        if (!HandShakingStep(StreamInstance,
                            CommParametersEthernet.msg_TK400_transmition_completed, CommParametersEthernet.msg_TK400_success, 5000))
                            throw new System.ApplicationException(Texts[310].Value);
                        break;
                    case e_comm_lines.Serial:
                        // Serial units get 10 s before the RESET command. A failed write only sets
                        // the error status and does not throw, so the finally block still closes
                        // the port.
                        System.Threading.Thread.Sleep(10000);
                        byte[] Reset = System.Text.Encoding.ASCII.GetBytes("\r\nRESET\r\n");
                        StreamInstance.WriteTimeout = 5000;
                        try
                        {
                            StreamInstance.Write(Reset, 0, Reset.Length);
                            StreamInstance.Flush();
                        }
                        catch
                        {
                            status.SetErrorStatus(Texts[303].Value);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors from every step arrive here, including the ApplicationExceptions that
                // carry Texts messages. The message goes into the status and into the log under
                // the method name.
                status.SetErrorStatus(ex.Message);
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                // The stream is closed before the TcpClient or SerialPort that owns it.
                if (StreamInstance != null)
                {
                    StreamInstance.Close();
                    StreamInstance.Dispose();
                    StreamInstance = null;
                }
                if (InterfaceInstance != null)
                {
                    switch (comm_parameters.LineType)
                    {
                        case e_comm_lines.Ethernet:
                            ((System.Net.Sockets.TcpClient)InterfaceInstance).Close();

                            // This cleanup runs only when an interface was opened. A failure
                            // before OpenEthernet returns leaves InterfaceInstance null, so the
                            // ARP entry is then left alone.
                            System.GC.Collect();
                            CommParametersEthernet par_eth = ((CommParametersEthernet)comm_parameters);
                            RemoveARPRecord(par_eth.RemoteAddress);
                            break;
                        case e_comm_lines.Serial:
                            ((System.IO.Ports.SerialPort)InterfaceInstance).Close();
                            ((System.IO.Ports.SerialPort)InterfaceInstance).Dispose();
                            break;
                    }

                    InterfaceInstance = null;
                }
            }

            // end
            status.StatusChanged -= new TaskStatus.OnStatusChanged(status_StatusChanged);
            // The handler is removed after the finally block, so the removal is skipped if
            // anything in finally throws.
            status = null;

        }
        // ##### Support functions #####

        private bool SendUDPMessage(Socket mySocket, IPEndPoint EndPoint, byte[] message)
        {
            // Send errors are logged and reported as false instead of being thrown, and the caller
            // turns false into its own error text.
            try
            {
                mySocket.SendTo(message, EndPoint);
            }
            catch (Exception ex)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                return false;
            }

            return true;
        }
        private bool ReceiveUDPMessage(Socket rSocket, string StringToCompare, string MacToCompare, byte[] message)
        {
            bool returnValue = false;
            int length = -1;
            EndPoint SenderEndPoint = new IPEndPoint(IPAddress.Any, 0);
            // StringToCompare is the expected reply prefix, and the six bytes right after it are
            // read as the sender's MAC.
            int StringLength = StringToCompare.Length;
            string stringMAC = "";

            // The total wait budget is 4000 ms, spent in receive attempts of at most 1000 ms each.
            // That gives about four attempts when nothing arrives.
            int TimeToWait = 4000;
            int ElapsedTime = 0;
            int TimeStart = 0;

            try
            {
                rSocket.ReceiveTimeout = 1000;
                do
                {
                    TimeStart = Environment.TickCount;
                    try
                    {
                        // Receive timeouts and errors are swallowed so the loop can try again, and
                        // the buffer is then examined as it stands.
                        length = rSocket.ReceiveFrom(message, ref SenderEndPoint);
                    }
                    catch { }

                    stringMAC = "";
                    // This tests the buffer length, not the received length. With the 128-byte
                    // buffers used here, it passes for any prefix of up to 122 characters.
                    if (message.Length >= StringLength + 6)
                    {
                        if (Encoding.ASCII.GetString(message, 0, StringLength) == StringToCompare)
                        {
                            for (int i = StringLength; i < StringLength + 6; i++)
                            {
                                // Each MAC byte becomes two uppercase hex digits. For example,
                                // 0x0A gives "A", which becomes "0A" by taking the last two
                                // characters of "0A". MacToCompare must therefore be twelve
                                // uppercase hex digits without separators.
                                string Temp = Convert.ToString(message[i], 16).ToUpper();
                                stringMAC += ("0" + Temp).Substring(("0" + Temp).Length - 2, 2);
                            }
                        }
                    }
                    // Only time spent inside the loop body is counted, summed pass by pass.
                    ElapsedTime += Environment.TickCount - TimeStart;
                } while (ElapsedTime < TimeToWait && stringMAC != MacToCompare);

                // The result is true only when the last examined buffer carried the expected MAC.
                returnValue = (stringMAC == MacToCompare);
            }
            catch (Exception ex)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }

            return returnValue;
        }
        private bool CompareMessAndMAC(string StringToCompare, string MacToCompare, byte[] MessageBuffer)
        {
            // This is the same test as the inner part of ReceiveUDPMessage, applied to a buffer
            // already received. The prefix must match exactly, and the next six bytes written as
            // hex pairs must equal MacToCompare after uppercasing.
            int StringLength = StringToCompare.Length;
            try
            {
                // A buffer shorter than the prefix plus six bytes throws inside the try and yields
                // false.
                if (Encoding.ASCII.GetString(MessageBuffer, 0, StringLength) == StringToCompare)
                {
                    string stringMAC = "";
                    for (int i = StringLength; i < StringLength + 6; i++)
                    {
                        string Temp = Convert.ToString(MessageBuffer[i], 16);
                        stringMAC += ("0" + Temp).Substring(("0" + Temp).Length - 2, 2);
                    }

                    if (stringMAC.ToUpper() != MacToCompare)
                        return false;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                return false;
            }

            return true;
        }
        private string TK400ResetAndParameters(TaskStatus status)
        {
            // The method returns "OK" or the Texts entry for the step that failed, and
            // DownloadData throws with any other value.
            string result = "OK";

            status.Step += 1;

            // mySocket sends the restart command and takes its reply. receiveSocket listens on
            // port 12000 for the boot announcement and later also sends the IP parameters.
            Socket mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            Socket receiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // All UDP commands go out as broadcasts to port 12000, so the unit is picked out by
            // the MAC inside each message rather than by its IP.
            IPEndPoint myEndPointTK = new IPEndPoint(IPAddress.Broadcast, 12000);
            EndPoint BoundTo = new IPEndPoint(IPAddress.Any, 0);

            byte[] ReceiveBuffer = new byte[128];
            byte[] ReceiveBuffer2 = new byte[128];

            try
            {
                // prepare sender UDP socket
                mySocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                mySocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
                // endPoints
                string strMacAdr = ((CommParametersEthernet)comm_parameters).MacAddress.ToString();

                IPEndPoint mEP = new IPEndPoint((((CommParametersEthernet)comm_parameters).LocalAddress), 0);
                try
                {
                    // Binding to the configured local address selects the network interface the
                    // broadcasts leave on.
                    mySocket.Bind(mEP);
                }
                catch
                {
                    // Each failing step stores its own message in result and throws. The catch
                    // below closes the sockets and returns that message.
                    result = Texts[311].Value;
                    throw new System.ApplicationException();
                }

                byte[] ResetCommand = null;

                // prepare listener UDP socket
                receiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                receiveSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);

                // The listener uses the same local address with the fixed port 12000, the port the
                // broadcasts go to. Its Bind fails if that port is already taken.
                IPEndPoint bindEP = new IPEndPoint(((CommParametersEthernet)comm_parameters).LocalAddress, 12000);
                try
                {
                    receiveSocket.Bind(bindEP);
                }
                catch
                {
                    result = Texts[314].Value;
                    throw new System.ApplicationException();
                }

                // Only with UserRemoteReset is the unit restarted first; otherwise the parameters
                // are sent straight away. ResetCommand then stays null until it is resized below.
                if (((CommParametersEthernet)comm_parameters).UserRemoteReset)
                {
                    // assemble and send reset command followed by the MAC address
                    ResetCommand = Encoding.ASCII.GetBytes("Restart_TK400!");
                    // The 14-character command text is followed by the six raw MAC bytes, 20 bytes
                    // in all.
                    int restart = "Restart_TK400!".Length;
                    Array.Resize(ref ResetCommand, ResetCommand.GetLength(0) + 6);
                    byte[] sndMyMAC = ((CommParametersEthernet)comm_parameters).MacAddress.GetAddressBytes();
                    Array.Copy(sndMyMAC, 0, ResetCommand, restart, 6);

                    // The unit must answer on the same socket with "Restart_TK400!OK" plus its
                    // MAC. After rebooting, it must announce "NBOOT TK400" with its MAC to the
                    // port-12000 listener, and each wait is bounded by the 4000 ms budget of
                    // ReceiveUDPMessage.
                    if (!SendUDPMessage(mySocket, myEndPointTK, ResetCommand))
                    {
                        result = Texts[312].Value;
                        throw new System.ApplicationException();
                    }

                    // read back
                    if (!ReceiveUDPMessage(mySocket, "Restart_TK400!OK", strMacAdr, ReceiveBuffer))
                    {
                        result = Texts[313].Value;
                        throw new System.ApplicationException();
                    }

                    // close socket
                    mySocket.Close();

                    // wait for "NBOOT TK400"
                    if (!ReceiveUDPMessage(receiveSocket, "NBOOT TK400", strMacAdr, ReceiveBuffer2))
                    {
                        result = Texts[315].Value;
                        throw new System.ApplicationException();
                    }
                }

                // sending NBOOT&IP parameters
                string parameter;

                // The CRC is started before the first SaveParameter call. GetCRC is read after the
                // two port values and before the CRC itself is saved.
                InitCRC();

                Byte[] NbootHeader = Encoding.ASCII.GetBytes("NBOOT&IP ");
                // The 15-byte header is the 9-character "NBOOT&IP " followed by the six MAC bytes.
                Array.Resize(ref NbootHeader, NbootHeader.GetLength(0) + 6);

                for (int i = 0; i < 6; i++)
                {
                    // strMacAdr is read as twelve hex digits in pairs, so "0A1B..." gives 0x0A,
                    // 0x1B and so on, and it must contain no separators.
                    NbootHeader[9 + i] = Convert.ToByte(strMacAdr.Substring(i * 2, 2), 16);
                }
                SaveParameter("NBOOT IP PARAMETERS");

                parameter = ((CommParametersEthernet)comm_parameters).RemoteAddress.ToString();
                string[] ipStr;
                ipStr = parameter.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string val in ipStr)
                {
                    SaveParameter(Convert.ToByte(val));
                }

                parameter = ((CommParametersEthernet)comm_parameters).SubnetMask.ToString();
                ipStr = parameter.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string val in ipStr)
                {
                    SaveParameter(Convert.ToByte(val));
                }

                parameter = ((CommParametersEthernet)comm_parameters).GatewayAddress.ToString();
                ipStr = parameter.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string val in ipStr)
                {
                    SaveParameter(Convert.ToByte(val));
                }

                // The remote TCP port and then the fixed UDP port 12000 follow the three
                // addresses.
                SaveParameter(((CommParametersEthernet)comm_parameters).RemotePort);
                SaveParameter((ushort)12000);

                // The low 16 bits of the CRC are byte-swapped before they are saved, so 0x1234
                // becomes 0x3412.
                ushort ix = Convert.ToUInt16(GetCRC() & 0xFFFF);
                ix = Convert.ToUInt16(((ix & 0xFF) << 8) + ((ix & 0xFF00) >> 8));
                SaveParameter(ix);
                // The packet is the 15-byte header followed by the first wCRCIndex bytes of
                // bDataArray, which SaveParameter filled. Array.Resize creates the array when
                // ResetCommand is still null.
                Array.Resize(ref ResetCommand, (int)wCRCIndex + 15);
                Array.Copy(NbootHeader, ResetCommand, 15);
                Array.Copy(bDataArray, 0, ResetCommand, 15, (int)wCRCIndex);

                System.Threading.Thread.Sleep(3000);

                // There are up to four send attempts, each followed by a wait of up to 4000 ms for
                // "NBOOT&IP OK" with the MAC. The loop stops at the first match.
                int sndCounter = 4;
                int i2 = 0;
                bool cycleOut = false;
                while (i2 < sndCounter && cycleOut != true)
                {
                    // The parameters go out from the listener socket, so they leave from port
                    // 12000 and the reply arrives on the socket that waits for it.
                    if (!SendUDPMessage(receiveSocket, myEndPointTK, ResetCommand))
                    {
                        result = Texts[316].Value;
                        throw new System.ApplicationException();
                    }
                    if (ReceiveUDPMessage(receiveSocket, "NBOOT&IP OK", strMacAdr, ReceiveBuffer2))
                    {
                        cycleOut = true;
                    }
                    i2++;
                }

                if (!cycleOut)
                {
                    result = Texts[317].Value;
                    throw new System.ApplicationException();
                }
            }
            catch
            {
                // Cleanup closes each socket that got bound. If result is still "OK", the
                // exception did not come from a checked step, and a general message replaces it.
                if (mySocket.IsBound)
                {
                    mySocket.Close();
                    mySocket = null;
                }
                if (receiveSocket.IsBound)
                {
                    receiveSocket.Close();
                    receiveSocket = null;
                }

                if (result == "OK")
                    result = Texts[318].Value;

                return result;
            }

            mySocket = null;
            // receiveSocket is closed here. mySocket was already closed after the restart reply
            // when UserRemoteReset was set.
            receiveSocket.Close();
            receiveSocket = null;

            // After a 2 s pause the method returns "OK", and DownloadData goes on to open the TCP
            // connection.
            Thread.Sleep(2000);
            return result;
        }
        private object OpenEthernet(CommParametersEthernet parameters)
        {
            object result = null;

            TcpClient oClient = null;

            try
            {
                // Binding the client to the local address with port 0 lets the system pick a free
                // port on that interface. NoDelay turns off Nagle batching so that short handshake
                // messages go out at once.
                oClient = new TcpClient(new IPEndPoint(parameters.LocalAddress, 0));
                oClient.NoDelay = true;
                oClient.Connect(new IPEndPoint(parameters.RemoteAddress, (int)parameters.RemotePort));

                result = oClient;
            }
            catch (Exception ex)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                // Connect failures are logged and rethrown with a Texts message, with the original
                // as the inner exception.
                throw new ApplicationException(Texts[319].Value, ex);
            }

            if (!oClient.Connected)
                throw new System.ApplicationException(Texts[320].Value);

            return result;
        }
        /// <summary>
        /// Sends a request and requires the first read to contain the expected reply. It either
        /// throws or returns true, so the bool result is always true. The read waits at most the
        /// timeout in milliseconds.
        /// </summary>
        private bool HandShakingStep(Stream stream, string request, string expected_response, uint timeout)
        {
            byte[] data_send = null;
            byte[] data_rcv = new byte[256];

            string response;
            int retries = 0;
            int count = 0;

            bool result = true;

            // send request
            data_send = System.Text.Encoding.ASCII.GetBytes(request);
            try
            {
                stream.Write(data_send, 0, data_send.Length);
                stream.Flush();
            }
            catch (Exception ex)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                throw new ApplicationException(Texts[321].Value, ex);
            }

            // read response
            try
            {
                stream.ReadTimeout = (int)timeout;
                // Only this single Read of up to 256 bytes is checked, so the expected reply must
                // arrive within it.
                count = stream.Read(data_rcv, 0, data_rcv.Length);
            }
            // A network stream reports its read timeout as an IOException.
            catch (Exception ex_timeout) when (ex_timeout is TimeoutException || ex_timeout is IOException)
            {
                if (retries == 0)
                {
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex_timeout.Message, Log.eCategory.Error);
                    throw new ApplicationException(Texts[322].Value + ex_timeout.Message);
                }
            }
            // The reply only has to contain the expected text, and extra characters around it are
            // allowed.
            response = System.Text.Encoding.ASCII.GetString(data_rcv, 0, count);
            if (!response.Contains(expected_response))
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> Unexpected response", Log.eCategory.Error);
                throw new System.ApplicationException(Texts[310].Value);
            }

            return result;
        }
        private object OpenSerialOnly(string port_name)
        {
            // Opens the port at 115200 baud, 8 data bits, no parity and one stop bit with RTS/CTS
            // flow control, without the break and ver exchange that OpenSerial adds.
            SerialPort serialPort = new SerialPort(port_name, 115200, Parity.None, 8, StopBits.One);
            serialPort.Handshake = System.IO.Ports.Handshake.RequestToSend;
            serialPort.Open();

            return serialPort;
        }
        private object OpenSerial(string port_name)
        {
            byte[] data_rcv = new byte[256];

            string response, command;
            // The counter i is shared by the break and ver phases, so the ver phase only gets the
            // tries left over. For example, a break answered on the second try leaves eight.
            int retries = 10;
            byte[] data_send = null;

            int count = 0;
            int bytes = 0;

            SerialPort serialPort = new SerialPort(port_name, 115200, Parity.None, 8, StopBits.One);
            serialPort.Handshake = System.IO.Ports.Handshake.RequestToSend;
            serialPort.Open();
            Stream StreamSerialPort = serialPort.BaseStream;

            int i = 0;

            // BREAK
            command = "break\r\n";
            // Each try sends "break" and reads the reply until the line goes quiet.
            while (i < retries)
            {
                i++;
                data_send = Encoding.ASCII.GetBytes(command);
                StreamSerialPort.WriteTimeout = 5000;
                try
                {
                    StreamSerialPort.Write(data_send, 0, data_send.Length);
                    StreamSerialPort.Flush();
                }
                catch (Exception ex)
                {
                    // On a write failure the port is closed and disposed before throwing, so the
                    // caller never receives an open port.
                    if (serialPort != null)
                    {
                        serialPort.Close();
                        serialPort.Dispose();
                        serialPort = null;
                    }
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                    throw new ApplicationException(Texts[320].Value, ex);
                }

                StreamSerialPort.ReadTimeout = 5000;
                try
                {
                    bytes = 0;
                    // The first Read waits up to 5000 ms and later ones 100 ms, so a 100 ms gap
                    // ends the reply with a timeout. Once the 256-byte buffer is full, a Read
                    // asking for zero bytes returns 0 and also ends the loop.
                    while ((count = StreamSerialPort.Read(data_rcv, bytes, data_rcv.Length - bytes)) > 0)
                    {
                        StreamSerialPort.ReadTimeout = 100;
                        bytes += count;
                    }
                }
                catch (TimeoutException ex_timeout)
                {
                    // A timeout throws only on the try where i is 9. On other tries with no bytes
                    // the command is sent again, and if bytes arrived they are checked below.
                    if (i == retries - 1)
                    {
                        if (serialPort != null)
                        {
                            serialPort.Close();
                            serialPort.Dispose();
                            serialPort = null;
                        }
                        log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex_timeout.Message, Log.eCategory.Error);
                        throw new ApplicationException(Texts[322].Value + ex_timeout.Message);
                    }
                }

                if (bytes > 0)
                {
                    response = System.Text.Encoding.ASCII.GetString(data_rcv, 0, bytes);
                    // Either the echoed command or the German word for "aborted" counts as
                    // success. Any other reply ends the attempt with an error.
                    if (response.Contains("break") || response.Contains("Abgebrochen"))
                    {
                        break;
                    }
                    else
                    {
                        if (serialPort != null)
                        {
                            serialPort.Close();
                            serialPort.Dispose();
                            serialPort = null;
                        }
                        log.Write(MethodBase.GetCurrentMethod().Name + " >> Unexpected response", Log.eCategory.Error);
                        throw new System.ApplicationException(Texts[310].Value);
                    }
                }
            }

            // LOADER
            command = "ver\r\n";
            while (i < retries)
            {
                i++;
                data_send = Encoding.ASCII.GetBytes(command);
                StreamSerialPort.Write(data_send, 0, data_send.Length);
                // The ver reply gets 1000 ms for its first bytes and then the same 100 ms gap
                // rule.
                StreamSerialPort.ReadTimeout = 1000;
                try
                {
                    bytes = 0;
                    while ((count = StreamSerialPort.Read(data_rcv, bytes, data_rcv.Length - bytes)) > 0)
                    {
                        StreamSerialPort.ReadTimeout = 100;
                        bytes += count;
                    }
                }
                catch (TimeoutException ex_timeout)
                {
                    // The last try without an answer means the unit is not in its loader.
                    if (i == retries)
                    {
                        if (serialPort != null)
                        {
                            serialPort.Close();
                            serialPort.Dispose();
                            serialPort = null;
                        }
                        log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex_timeout.Message, Log.eCategory.Error);
                        throw new ApplicationException(Texts[322].Value + ex_timeout.Message);
                    }
                }

                if (bytes > 0)
                {
                    response = System.Text.Encoding.ASCII.GetString(data_rcv, 0, bytes);
                    // A reply naming the loader, in English or German, means the unit is ready to
                    // take data, and the open port is returned.
                    if (response.Contains("Loader") || response.Contains("Urlader"))
                    {
                        break;
                    }
                    else
                    {
                        if (serialPort != null)
                        {
                            serialPort.Close();
                            serialPort.Dispose();
                            serialPort = null;
                        }
                        log.Write(MethodBase.GetCurrentMethod().Name + " >> Unexpected response", Log.eCategory.Error);
                        throw new System.ApplicationException(Texts[310].Value);
                    }
                }
            }

            return serialPort;
        }

        private string GetEthernetData(TaskStatus status, TcpClient client, int block_length, e_data_type data_type)
        {
            Stream stream = null;
            byte[] data_send = null;

            string response = "";
            byte[] data_rcv = new byte[block_length];
            int count = 0;

            stream = client.GetStream();
            // Only code and settings have an upload request, and the chosen message asks the
            // device to send that data back.
            switch (data_type)
            {
                case e_data_type.code:
                    data_send = System.Text.Encoding.ASCII.GetBytes(CommParametersEthernet.msg_TK400_upload_code);
                    break;
                case e_data_type.settings:
                    data_send = System.Text.Encoding.ASCII.GetBytes(CommParametersEthernet.msg_TK400_upload_settings);
                    break;
            }

            status.Status = e_process_status.transfer_data;
            try
            {
                stream.Write(data_send, 0, data_send.Length);
                stream.Flush();
            }
            catch (Exception ex)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                throw new ApplicationException(Texts[321].Value, ex);
            }

            bool firsttime = true;
            // Each Read waits up to 500 ms. On this network stream a timeout surfaces as an
            // IOException, which the general handler logs and treats as the end of the data.
            stream.ReadTimeout = 500;
            do
            {
                try
                {
                    count = stream.Read(data_rcv, 0, data_rcv.Length);
                }
                catch (TimeoutException ex_timeout)
                {
                    if (response.Length == 0)
                    {
                        log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex_timeout.Message, Log.eCategory.Error);
                        throw new ApplicationException(Texts[322].Value + ex_timeout.Message);
                    }
                }
                catch (Exception ex)
                {
                    log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                    break;
                }

                if (count != 0)
                    response += System.Text.Encoding.ASCII.GetString(data_rcv, 0, count);
                // A reply made of nothing but the completion message means the device had no data,
                // which is treated as an error.
                if (response == CommParametersEthernet.msg_TK400_transmition_completed)
                    throw new ApplicationException(Texts[323].Value);

                if (firsttime)
                {
                    // calculate the amount of expected bytes
                    byte[] tmp_arr = System.Text.Encoding.ASCII.GetBytes(response.Substring(1, 3));
                    // Characters 1 to 3 of the first chunk form a 24-bit big-endian byte count, so
                    // the codes 0x00, 0x01, 0x00 give 256. Character 0 is not used.
                    UInt32 tmp = (UInt32)tmp_arr[0] << 16 | (UInt32)tmp_arr[1] << 8 | tmp_arr[2];

                    // calculate the amount of expected not formated bytes (change format from 8 to 10 bytes)
                    if (tmp % 16 != 0)
                    {
                        // The expected text length is block_line_length, plus hex_line_length for
                        // each 16 bytes, plus two hex digits per leftover byte, plus 13. For 20
                        // bytes that is block_line_length + hex_line_length * 20 / 16 + 4 * 2 +
                        // 13, where the product is divided after multiplying.
                        tmp = block_line_length + hex_line_length * tmp / 16 + tmp % 16 * 2 + 13;
                    }
                    else
                    {
                        tmp = block_line_length + hex_line_length * tmp / 16 + 13;
                    }

                    // set progress bar
                    status.ProgressMax = tmp;

                    // The four header characters are dropped so that the returned text starts with
                    // the data.
                    response = response.Substring(4, response.Length - 4);
                    firsttime = false;
                }
                else
                    status.ProgressActual = response.Length;

            } while (count > 0);

            // The data must contain the completion message. It is acknowledged with the success
            // message, then cut off together with anything after it.
            if (!response.Contains(CommParametersEthernet.msg_TK400_transmition_completed))
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> Unexpected response", Log.eCategory.Error);
                throw new System.ApplicationException(Texts[310].Value);
            }

            data_send = System.Text.Encoding.ASCII.GetBytes(CommParametersEthernet.msg_TK400_success);
            try
            {
                stream.Write(data_send, 0, data_send.Length);
                stream.Flush();
            }
            catch (Exception ex)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                throw new ApplicationException(Texts[321].Value, ex);
            }

            response = response.Remove(response.IndexOf(CommParametersEthernet.msg_TK400_transmition_completed));
            // The result always ends with a line break.
            if (!response.EndsWith("\r\n")) response += "\r\n";

            status.Status = e_process_status.completed;

            return response;
        }
    }
}
