/*
 * Converts controller settings between device dumps, INI files and XML, and reads settings or code
 * from a card over Ethernet or a serial line. Progress goes through a TaskStatus, and its changes
 * are forwarded to the StatusChanged event. ConvertIniToXML chooses the protocol, detecting it
 * from the source file when it is unset, and hands the file to an XMLsettings converter picked by
 * protocol and card type. UploadData opens the line and reads Intel HEX text. It then saves that
 * text as code, or decodes the binary image into a DNP or IEC settings block that writes XML.
 * Pre_CreateBinary and Post_CreateBinary work as a pair on one IEC settings block: the first
 * inserts error points into device 0 and shifts the other devices' links, and the second undoes
 * this using the count the first returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;		// for MethodBase
using System.Threading;
using System.Runtime.InteropServices;
using System.IO.Ports;
using Microsoft.Win32;
using System.Drawing.Imaging;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using zlib;


namespace PRIDALIN.JalviRel
  {
  public partial class ConfigManagerTools
    {
    #region Constants
    private const ushort TK5xx_offset_cmd_string_buffer = 0x54bf;    // = 21695
    private const ushort TK5xx_offset_aDataPoints = 0x2bbf;          // = 11199
    private const ushort TK5xx_offset_aRegPrgFields = 0x4dbf;        // = 19903

    private const ushort TK400_offset_cmd_string_buffer = 0x54cf;    // = 21711
    private const ushort TK400_offset_aDataPoints = 0x2bcf;          // = 11215
    private const ushort TK400_offset_aRegPrgFields = 0x4dcf;        // = 19919

    private const ushort length_DataPointItem = 34;
    private const ushort length_RegPrgFieldItem = 7;

    private const ushort hex_line_length = 45;
    private const ushort block_line_length = 17;

    private const string SerialStartString = "OPENCOM2\r\nINTEL\r\n:000000FF01\r\n";
    private const string SerialEndString = "CLOSECOM2\r\n";
    private const string HexEndString = ":00000001FF\r\n";
    #endregion

    #region Events and handlers
    // Application status changed
    public event OnStatusChanged StatusChanged;
    /// <summary>
    /// Guards the raising of StatusChanged, so status changes from tasks on different threads reach
    /// subscribers one at a time.
    /// </summary>
    private object lock_status_event = new Object();
    #endregion // Events and handlers

    //Log file
    Log log;

    // Block addresses for external data
    private ushort TK5xx_SettingAddress = 0x8000;
    private ushort TK5xx_SettingBlockLength = 0x7fff;
    private ushort TK5xx_CodeAddress = 0x0000;
    private ushort TK5xx_CodeLength = 0x7fff;

    private ushort TK400_SettingsBlock = 0x4a;
    /// <summary>
    /// The settings address equals TK400_SettingsBlock shifted left 16 bits (0x4a becomes
    /// 0x4a0000); the two code addresses follow the same pattern, and all three use block lengths
    /// of 0xffff.
    /// </summary>
    private uint TK400_SettingsAddress = 0x4a0000;
    private ushort TK400_SettingBlockLength = 0xffff;
    private uint TK400_CodeAddress1 = 0x480000;
    private uint TK400_CodeAddress2 = 0x490000;
    private ushort TK400_CodeBlockLength = 0xffff;

    private string arpS = "";

    // Full path & file name to local file
    private LangItems Texts = null;
    private DNPSettingsBlock DNPSettings;
    private IECSettingsBlock IECSettings;

    // Communication parameters
    private CommParameters comm_parameters = null;

    // Array for temporary storage of data related to DK
    private byte[] bDataArray = new byte[65535];

    /// <summary>
    /// Replaced by a fresh XMLsettings on each conversion and each decoded upload, so it holds the
    /// converter from the most recent call.
    /// </summary>
    private XMLsettings myXMLsettings;
    private ushort wCRCIndex;
    private ushort wCRC;
    private ushort wPolynom;

    public ConfigManagerTools(LangItems texts, Log _log)
      {
      this.Texts = texts;
      this.log = _log;

      for (int i = 0; i < this.bDataArray.Length; i++)
        this.bDataArray[i] = 0xFF;

      // Accept server certificates only when they pass the standard validation
      ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
        {
        // ServerCertificateValidationCallback is static on ServicePointManager, so this handler
        // applies process-wide, and each new ConfigManagerTools adds another handler with the same
        // result.
        return sslPolicyErrors == SslPolicyErrors.None;
        };
      }

    #region Convert between float and byte array
    /// <summary>
    /// Reinterprets raw bytes as a float in the machine's native byte order by copying them through
    /// a four-byte unmanaged buffer; it expects exactly four bytes, e.g. 00 00 80 3F gives 1.0 on a
    /// little-endian machine.
    /// </summary>
    private static float ConvertByteToSingle(byte[] data)
      {
      IntPtr unmanagedPointer = Marshal.AllocHGlobal(sizeof(float));

      Marshal.Copy(data, 0, unmanagedPointer, data.Length);

      float[] values = new float[1];

      Marshal.Copy(unmanagedPointer, values, 0, values.Length);

      Marshal.FreeHGlobal(unmanagedPointer);

      return values[0];
      }

    /// <summary>
    /// Inverse of ConvertByteToSingle: returns the four native-order bytes of the float, so 1.0
    /// gives 00 00 80 3F on a little-endian machine and the two conversions round-trip.
    /// </summary>
    private byte[] ConvertSingleToBytes(float data)
      {
      float[] values = new float[1] { data };
      IntPtr unmanagedPointer = Marshal.AllocHGlobal(sizeof(float));

      Marshal.Copy(values, 0, unmanagedPointer, values.Length);

      byte[] data_array = new byte[sizeof(float)];
      Marshal.Copy(unmanagedPointer, data_array, 0, sizeof(float));

      Marshal.FreeHGlobal(unmanagedPointer);
      return data_array;
      }
    #endregion

    #region Event handlers
    void status_StatusChanged(object sender, TaskStatusEventArgs event_args)
      {
      lock (lock_status_event)
        {
        // The null check sits inside the lock, so the subscriber list is read and invoked under
        // the same guard.
        if (this.StatusChanged != null)
          this.StatusChanged(sender, event_args);
        }
      }
    #endregion // Event handlers

    #region Public interface
    /// <summary>
    /// Failures end as an error status on the task rather than as an exception to the caller; this
    /// covers an unknown protocol, a missing source file and an unsupported card. The
    /// comm_parameters argument shadows the field of the same name, which this method leaves
    /// unchanged.
    /// </summary>
    public void ConvertIniToXML(object task, CommParameters comm_parameters,string OriginalFileName)
      {
      TaskStatus current_task = new TaskStatus(task);
      try
        {
        current_task.StatusChanged += new TaskStatus.OnStatusChanged(status_StatusChanged);
        current_task.Status = e_process_status.initializing;

        // Copied into a local, so the detection below does not change comm_parameters.Protocol.
        e_protocols protocol = comm_parameters.Protocol;
        if (File.Exists(comm_parameters.SourceFileName) == true)
          {
          // Initialize the loader of DNP settings
          myXMLsettings = new XMLsettings("",Texts,log);
          if (protocol == e_protocols.none)
            {
            // The protocol is not set. Try to detect it from settings file.
            protocol = myXMLsettings.DetectINIFileProtocol(comm_parameters.SourceFileName);
            if (protocol == e_protocols.none)
              {
              current_task.SetErrorStatus(Texts[333].Value);
              return;
              }
            }

          // Get settings from source file
          switch (protocol)
            {
            case e_protocols.dnp:
              try
                {
                // DNP, IEC and IEC101 conversion accept only these three card types; any other
                // type throws into the local catch, which puts the message on the task.
                if (comm_parameters.CardType == e_cards.sp8920_socket ||
                    comm_parameters.CardType == e_cards.em8920_kit ||
                    comm_parameters.CardType == e_cards.sp8920_sim)
                  {
                  myXMLsettings.CreateXMLFromINI_DNPTK5xxTK400(comm_parameters.CardType,comm_parameters.SourceFileName, comm_parameters.CodeFileName, OriginalFileName);
                  }
                else
                  {
                  throw new ApplicationException(Texts[334].Value);
                  }
                current_task.Status = e_process_status.completed;
                }
              catch (Exception ex)
                {
                current_task.SetErrorStatus(ex.Message);
                }

              break;

            case e_protocols.iec:
            case e_protocols.iec101:
              try
                {
                if (comm_parameters.CardType == e_cards.sp8920_socket ||
                    comm_parameters.CardType == e_cards.em8920_kit ||
                    comm_parameters.CardType == e_cards.sp8920_sim)
                  {
                  myXMLsettings.CreateXMLFromINI_IECTK5xxTK400(comm_parameters.CardType,comm_parameters.SourceFileName, comm_parameters.CodeFileName, OriginalFileName);
                  }
                else
                  {
                  throw new ApplicationException(Texts[335].Value);
                  }
                current_task.Status = e_process_status.completed;
                }
              catch (Exception ex)
                {
                current_task.SetErrorStatus(ex.Message);
                }

              break;

            case e_protocols.iec104:
              try
                {
                // IEC104 accepts only the four card types that UploadData treats as FTP
                // connections, the reverse of the DNP and IEC branches.
                if (
                    comm_parameters.CardType != e_cards.tk885 &&
                    comm_parameters.CardType != e_cards.tk887 && 
                    comm_parameters.CardType != e_cards.sp4351_sim &&
                    comm_parameters.CardType != e_cards.sp4350tg_kit)
                  {
                  throw new ApplicationException(Texts[300].Value);
                  }
                else
                  {
                  myXMLsettings.CreateXMLFromINI_IEC104TK8xx(comm_parameters.CardType,comm_parameters.SourceFileName, comm_parameters.CodeFileName, OriginalFileName);
                  }
                current_task.Status = e_process_status.completed;
                }
              catch (Exception ex)
                {
                current_task.SetErrorStatus(ex.Message);
                }
              break;

            default:
              current_task.SetErrorStatus(Texts[301].Value);
              break;
            }
          }
        else
          {
          current_task.SetErrorStatus(Texts[302].Value);
          return;
          }
        }
      catch (Exception ex)
        {
        // Only this outer handler writes to the log; errors caught inside the protocol branches
        // reach the task status only.
        this.log.Write(MethodBase.GetCurrentMethod().Name + " >> " + ex.Message,Log.eCategory.LogErrors);
        current_task.SetErrorStatus(ex.Message);
        }
      }

    /// <summary>
    /// Reads settings or code from the card and writes them to comm_parameters.SourceFileName: code
    /// as the received text, settings decoded to XML. Once the try block is entered, the finally
    /// block closes the stream and connection and detaches the status handler on every path.
    /// </summary>
    public void UploadData(object task, CommParameters comm_parameters, e_data_type data_type)
      {
      object conn_obj = null;
      Stream read_str = null;

      int block_length = 512;
      string data = "";

      // Stored in the field, where it remains after the call returns.
      this.comm_parameters = comm_parameters;

      TaskStatus current_task = new TaskStatus(task);
      current_task.StatusChanged += new TaskStatus.OnStatusChanged(status_StatusChanged);

      current_task.Status = e_process_status.initializing;

      // These four card types return here with an error status before the try block, so the
      // cleanup and handler removal in finally do not run for them.
      if ((comm_parameters.CardType == e_cards.tk885) ||
          (comm_parameters.CardType == e_cards.tk887) ||
          (comm_parameters.CardType == e_cards.sp4351_sim) ||
          (comm_parameters.CardType == e_cards.sp4350tg_kit))
        {
        // FTP connection
        CommParametersFTP ftp_parameters = (CommParametersFTP)comm_parameters;
        // FTP not supported yet!
        current_task.SetErrorStatus("Unsupported calling of code.");
        return;
        }

      try
        {
        if (comm_parameters.LineType == e_comm_lines.ethernet)
          {
          // Reset card if needed
          if (((CommParametersEthernet)comm_parameters).MacAddress != null)
            {
            current_task.Status = e_process_status.resetting;

            // The reset step must return exactly "OK"; any other string becomes the exception
            // message and ends the upload.
            string res = TK400ResetAndParameters(current_task);
            if (res != "OK")
              throw new ApplicationException(res);
            }

          current_task.Status = e_process_status.connecting;
          conn_obj = OpenEthernet((CommParametersEthernet)comm_parameters);

          read_str = ((TcpClient)conn_obj).GetStream();

          // Ethernet reads use blocks of 10000 instead of the default 512; the serial path takes
          // no block length.
          block_length = 10000;

          current_task.Step += 1;
          data = GetEthernetData(current_task, (TcpClient)conn_obj, block_length, data_type);
          }
        else
          if (comm_parameters.LineType == e_comm_lines.serial)
            {
            current_task.Status = e_process_status.connecting;
            conn_obj = OpenSerial(((CommParametersSerial)comm_parameters).Port);

            read_str = ((SerialPort)conn_obj).BaseStream;

            current_task.Status = e_process_status.transfer_data;
            current_task.Step += 1;
            data = GetSerialData(current_task, (SerialPort)conn_obj, comm_parameters.CardType, data_type);

            // Close COM2 control
            byte[] tmp = Encoding.ASCII.GetBytes("CLOSECOM2\r\nRESET\r\n");

            // Five seconds pass before the close and reset commands are sent. The write is bounded
            // by a five-second timeout, and if it fails the task gets an error status while the
            // method goes on with the data already received.
            System.Threading.Thread.Sleep(5000);

            read_str.WriteTimeout = 5000;
            try
              {
              read_str.Write(tmp, 0, tmp.Length);
              read_str.Flush();
              }
            catch
              {
              current_task.SetErrorStatus(Texts[303].Value);
              }
            }

        if (data_type == e_data_type.settings)
          {
          if (comm_parameters.CardType == e_cards.sp8920_socket || comm_parameters.CardType == e_cards.sp8920_sim)
            {
            // For these two card types, a dump containing either record at address 0x0000 is
            // trimmed to begin at the first record at address 0x8000, which matches
            // TK5xx_SettingAddress. Without such a record the task ends in error.
            if (data.Contains(":10000000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00") || data.Contains(":1000000000000000000000000000000000000000F0"))
              {
              if (data.Contains(":10800000"))
                {
                data = data.Remove(0, data.IndexOf(":10800000"));
                }
              else
                {
                current_task.SetErrorStatus(Texts[304].Value);
                return;
                }
              }
            }

          string[] hex_lines;

          // Splitting on ':' drops the colons and yields one record per entry, each still ending
          // in "\r\n" as GetBinaryFromHexLine requires.
          hex_lines = data.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

          byte[] data_array = GetBinaryFromSplit(hex_lines);

          // The protocol test below reads the first 30 bytes, so a shorter image is rejected
          // before decoding.
          if (data_array.GetLength(0) < 30)
            {
            log.Write( MethodBase.GetCurrentMethod().Name + " >> error: data.GetLength(0) = " + data_array.GetLength(0), Log.eCategory.LogErrors);
            throw new ApplicationException(Texts[305].Value);
            }

          // The header bytes are read as ASCII; "DNP" is tested before "IEC", so a header
          // containing both is decoded as DNP.
          if (Encoding.ASCII.GetString(data_array, 0, 30).Contains("DNP"))
            {
            myXMLsettings = new XMLsettings("",Texts,log);
            DNPSettingsBlock SettingsBlock = new DNPSettingsBlock(current_task, data_array, comm_parameters.CardType, Texts, log);
            // As for IEC below, a decode error is reported through the task status.
            if (current_task.Status == e_process_status.error)
              return;
            SettingsBlock.CreateXMLFromInternal(comm_parameters.CardType, myXMLsettings);
            myXMLsettings.CreateXML(comm_parameters.SourceFileName);
            }
          else
            {
            if (Encoding.ASCII.GetString(data_array, 0, 30).Contains("IEC") || Encoding.ASCII.GetString(data_array, 0, 30).Contains("COM SERVER ONLY"))
              {
              myXMLsettings = new XMLsettings("",Texts,log);
              IECSettingsBlock SettingsBlock = new IECSettingsBlock(current_task, data_array,Texts,log);
              // Returning here skips writing XML; the finally block still closes the connection.
              if (current_task.Status == e_process_status.error)
                return;
              SettingsBlock.CreateXMLFromInternal(comm_parameters.CardType, myXMLsettings);
              myXMLsettings.CreateXML(comm_parameters.SourceFileName);
              }
            else
              {
              log.Write(MethodBase.GetCurrentMethod().Name + " >> No known protocol: " + Encoding.ASCII.GetString(data_array, 0, 30), Log.eCategory.LogErrors);

              current_task.SetErrorStatus(Texts[306].Value);
              return;
              }
            }
          }
        else
          {
          // Data type: Code
          // We need delete source file because of using AppendAllText instead of WriteAllText (legacy...)
          if (File.Exists(comm_parameters.SourceFileName))
            {
            File.Delete(comm_parameters.SourceFileName);
            }

          File.AppendAllText(comm_parameters.SourceFileName, data);
          }

        current_task.Status = e_process_status.completed;
        }
      catch (Exception ex)
        {
        current_task.SetErrorStatus(ex.Message);
        this.log.Write(MethodBase.GetCurrentMethod().Name + " >> " +  ex.Message,Log.eCategory.LogErrors);
        }
      finally
        {
        // The stream is closed before its owner: for Ethernet it comes from the TcpClient, for
        // serial it is the port's BaseStream.
        if (read_str != null)
          {
          read_str.Close();
          read_str.Dispose();
          read_str = null;
          }

        if (conn_obj != null)
          {
          switch (comm_parameters.LineType)
            {
            case e_comm_lines.ethernet:
              ((TcpClient)conn_obj).Close();
              GC.Collect();
              CommParametersEthernet comm_param_ethernet = (CommParametersEthernet)comm_parameters;
              this.RemoveARPRecord(comm_param_ethernet.RemoteAddress);        // Remove from the ARP list
              break;

            case e_comm_lines.serial:
              ((SerialPort)conn_obj).Close();
              ((SerialPort)conn_obj).Dispose();
              conn_obj = null;
              break;
            }
          }

        // A new delegate for the same target and method compares equal, so this removes the
        // handler added at the start.
        current_task.StatusChanged -= new TaskStatus.OnStatusChanged(status_StatusChanged);
        current_task = null;
        }
      }

    /// <summary>
    /// Parses one Intel HEX record without its leading ':' and returns its data bytes. The first
    /// two hex digits give the data length, and the record is cut at "\r\n", which must be present.
    /// Every byte is summed, including the checksum, so a valid record sums to zero modulo 256.
    /// Example: "02000000ABCD86\r\n" sums to 0x200, low byte 0; skipping the eight digits of
    /// length, address and type leaves AB CD, which is returned.
    /// </summary>
    private byte[] GetBinaryFromHexLine(string HexLine)
      {
      uint sum = 0;

      byte rec_chars = Convert.ToByte(HexLine.Substring(0, 2), 16);
      HexLine = HexLine.Remove(HexLine.IndexOf("\r\n"));

      for (int i = 0; i < HexLine.Length / 2; i++)
        {
        sum += Convert.ToUInt32(HexLine.Substring(i * 2, 2), 16);
        }

      sum &= 0xff;

      if (sum != 0)
        throw new ApplicationException(Texts[307].Value);

      HexLine = HexLine.Substring(8);

      byte[] data = new byte[rec_chars];
      for (int i = 0; i < rec_chars; i++)
        {
        data[i] = Convert.ToByte(HexLine.Substring(i * 2, 2), 16);
        sum += data[i];
        }
      return data;
      }

    /// <summary>
    /// Concatenates the data bytes of the records in order and ignores their addresses, so gaps in
    /// the address range vanish from the result. Records starting with "0200000400" (extended
    /// linear address records) are skipped, an end record adds no bytes, and the array is resized
    /// once per record.
    /// </summary>
    private byte[] GetBinaryFromSplit(string[] data)
      {
      byte[] data_array = new byte[0];

      foreach (string item in data)
        {
        if (!item.StartsWith("0200000400"))
          {
          byte[] tmp = GetBinaryFromHexLine(item);

          Array.Resize(ref data_array, data_array.Length + tmp.Length);
          tmp.CopyTo(data_array, data_array.Length - tmp.Length);
          }
        }

      return data_array;
      }

    #endregion // Public interface

    #region IEC 104 TK8xx1 specific
    /// <summary>
    /// Inserts the single point at the end of device 0's section, at index
    /// aRegCfg[0].byNrOfDataPoints, and moves the later points up one. Example: device 0 holds 3 of
    /// 10 points; tmp1 gets points 0..2 plus the new one at 3, tmp2 gets old points 3..9, and both
    /// are written back as 0..3 and 4..10. aDataPoints must have room for one more entry, and links
    /// into moved points are left for Pre_CreateBinary to adjust.
    /// </summary>
    private void InsertDatapoint(IECSettingsBlock SettingsBlock, IECSettingsBlock.TDataPoint[] datapoint, ref UInt16 TotalAddedDatapoints)
      {
      IECSettingsBlock.TDataPoint[] tmp1 = new IECSettingsBlock.TDataPoint[SettingsBlock.aRegCfg[0].byNrOfDataPoints + 1];
      IECSettingsBlock.TDataPoint[] tmp2 = new IECSettingsBlock.TDataPoint[SettingsBlock.wTotalNrOfDataPoints - SettingsBlock.aRegCfg[0].byNrOfDataPoints];

      Array.Copy(SettingsBlock.aDataPoints, tmp1, SettingsBlock.aRegCfg[0].byNrOfDataPoints);
      Array.Copy(SettingsBlock.aDataPoints, SettingsBlock.aRegCfg[0].byNrOfDataPoints, tmp2, 0, SettingsBlock.wTotalNrOfDataPoints - SettingsBlock.aRegCfg[0].byNrOfDataPoints);

      Array.Copy(datapoint, 0, tmp1, tmp1.Length - 1, 1);

      Array.Copy(tmp1, SettingsBlock.aDataPoints, tmp1.Length);
      Array.Copy(tmp2, 0, SettingsBlock.aDataPoints, tmp1.Length, tmp2.Length);

      SettingsBlock.wTotalNrOfDataPoints++;
      SettingsBlock.aRegCfg[0].byNrOfDataPoints++;
      TotalAddedDatapoints++;
      }

    /// <summary>
    /// Sets the fields shared by every inserted error point; the caller allocates ioa and sets type
    /// and the IOA bytes, which are untouched here.
    /// </summary>
    private void PrefillDatapoint(IECSettingsBlock SettingsBlock, IECSettingsBlock.TDataPoint[] datapoint)
      {
      datapoint[0].description = "";
      datapoint[0].data_descr_index = 0;
      datapoint[0].obj_type = SettingsBlock.err_type_iec;
      datapoint[0].deviat = 0;
      datapoint[0].scale = 0;
      datapoint[0].offset = 0;
      datapoint[0].bit = 0;
      datapoint[0].max_value = 0;
      datapoint[0].idx_bin_32 = 0;
      datapoint[0].idx_bit = 0;
      datapoint[0].p1_index = 0;
      datapoint[0].p1_reg_data_type = 5;
      }

    /// <summary>
    /// Adds a data point to device 0's section for each configured error or status IOA. It then
    /// shifts the links of devices 1 and up so they still reach the same points, and returns the
    /// number added, which Post_CreateBinary needs to undo the change.
    /// </summary>
    private UInt16 Pre_CreateBinary(IECSettingsBlock SettingsBlock)
      {
      UInt16 TotalAddedDatapoints = 0;

      // Entries 15..22 of conv_err are the district/group errors. An IOA of all three zero bytes
      // means none is configured, so no point is added for it.
      for (int i = (int)ConvError.INDEX_CONV_DEV_OFFLINE; i < (int)ConvError.INDEX_CONV_CDT_LIMIT_ERR; i++)
        {
        if (SettingsBlock.conv_err[i].errIECIA[0] != 0 || SettingsBlock.conv_err[i].errIECIA[1] != 0 || SettingsBlock.conv_err[i].errIECIA[2] != 0)
          // District/group error in logical device
          {
          IECSettingsBlock.TDataPoint[] tmp = new IECSettingsBlock.TDataPoint[1];
          tmp[0].ioa = new byte[3];
          PrefillDatapoint(SettingsBlock, tmp);
          tmp[0].type = 0x80;
          tmp[0].ioa[0] = SettingsBlock.conv_err[i].errIECIA[0];
          tmp[0].ioa[1] = SettingsBlock.conv_err[i].errIECIA[1];
          tmp[0].ioa[2] = SettingsBlock.conv_err[i].errIECIA[2];
          InsertDatapoint(SettingsBlock, tmp, ref TotalAddedDatapoints);
          }
        }

      // The serial line error in entry 32 gets type 0x20, the same type given below to
      // register-status entry 32, while the district/group loop uses 0x80.
      if (SettingsBlock.conv_err[32].errIECIA[0] != 0 || SettingsBlock.conv_err[32].errIECIA[1] != 0 || SettingsBlock.conv_err[32].errIECIA[2] != 0)
        // Serial line error
        {
        IECSettingsBlock.TDataPoint[] tmp = new IECSettingsBlock.TDataPoint[1];
        tmp[0].ioa = new byte[3];
        PrefillDatapoint(SettingsBlock, tmp);
        tmp[0].type = 0x20;
        tmp[0].ioa[0] = SettingsBlock.conv_err[32].errIECIA[0];
        tmp[0].ioa[1] = SettingsBlock.conv_err[32].errIECIA[1];
        tmp[0].ioa[2] = SettingsBlock.conv_err[32].errIECIA[2];
        InsertDatapoint(SettingsBlock, tmp, ref TotalAddedDatapoints);
        }

      // A nonzero multimaster IOA adds one point typed IECMultiplePoints.
      if (SettingsBlock.ioa_multi[0] != 0 || SettingsBlock.ioa_multi[1] != 0 || SettingsBlock.ioa_multi[2] != 0)
        // Multimaster inh data
        {
        IECSettingsBlock.TDataPoint[] tmp = new IECSettingsBlock.TDataPoint[1];
        tmp[0].ioa = new byte[3];
        PrefillDatapoint(SettingsBlock, tmp);
        tmp[0].type = (byte)Index.IECDataTypes.IECMultiplePoints;
        tmp[0].ioa[0] = SettingsBlock.ioa_multi[0];
        tmp[0].ioa[1] = SettingsBlock.ioa_multi[1];
        tmp[0].ioa[2] = SettingsBlock.ioa_multi[2];
        InsertDatapoint(SettingsBlock, tmp, ref TotalAddedDatapoints);
        }

      // For ordinary polled devices, each configured register-status IOA adds a point unless a
      // point with that IOA already exists. The search includes points added earlier in this call,
      // so the same IOA on several devices yields one point, while the conversion-error points
      // above are added without this check.
      for (int i = 0; i < SettingsBlock.byNrOfRegDevices; i++)
        {
        if (SettingsBlock.aRegCfg[i].poll_type == (byte)Index.IECPollType.reg_compoll)
          //Only normal rtu, not DEFINE
          {
          for (int j = 0; j < (int)DevReg.INDEX_DEV_NR_OF_REGS; j++)
            {
            if (SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[0] != 0 ||
                SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[1] != 0 ||
                SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[2] != 0)
              // Error on line/station
              {
              bool found = false;
              for (int k = 0; k < SettingsBlock.wTotalNrOfDataPoints; k++)
                {
                if (SettingsBlock.aDataPoints[k].ioa[0] == SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[0] &&
                    SettingsBlock.aDataPoints[k].ioa[1] == SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[1] &&
                    SettingsBlock.aDataPoints[k].ioa[2] == SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[2])
                  {
                  found = true;
                  break;
                  }
                }
              if (found == false)
                {
                IECSettingsBlock.TDataPoint[] tmp = new IECSettingsBlock.TDataPoint[1];
                tmp[0].ioa = new byte[3];
                PrefillDatapoint(SettingsBlock, tmp);
                if (j == 32)
                  tmp[0].type = 0x20;
                else
                  tmp[0].type = 0;
                tmp[0].ioa[0] = SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[0];
                tmp[0].ioa[1] = SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[1];
                tmp[0].ioa[2] = SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[2];
                InsertDatapoint(SettingsBlock, tmp, ref TotalAddedDatapoints);
                }
              }
            }
          }
        }

      // Device 0 is skipped, since its own points did not move; only polled devices 1 up to
      // MaxIdxBin32Dev - 1 have their links shifted.
      for (int i = 1; i < (int)Index.IdxBin32.MaxIdxBin32Dev; i++)
        {
        if (SettingsBlock.aRegCfg[i].poll_type == (byte)Index.IECPollType.reg_compoll)
        // Only normal rtu
          {
          for (int j = 0; j < SettingsBlock.aRegCfg[i].no_prg_fld; j++)
            //all program fields
            {
            // Each nonzero program-field link moves up by the whole count, because every inserted
            // point sits before the other devices' sections.
            if (SettingsBlock.aRegPrgFields[j + SettingsBlock.aRegCfg[i].pPrgFields].pDataPoint != 0)//Only link to datapoint
              {
              SettingsBlock.aRegPrgFields[j + SettingsBlock.aRegCfg[i].pPrgFields].pDataPoint += TotalAddedDatapoints;
              }
            }

          for (int j = 0; j < (int)Index.IdxBin32.MaxIdxBin32; j++)
            {
            for (int k = 0; k < (int)Index.IdxBin32.MaxIdxBit32; k++)
              {
              // MaxParBin32 is a sentinel and stays unchanged. Only indexes at or past the old
              // device-0 count move, found by subtracting the added count from byNrOfDataPoints.
              // Example: 5 points before, 2 added, count now 7; index 5 becomes 7 and index 4
              // stays.
              if (SettingsBlock.aParBin32[i, j, k] != (ushort)Index.IdxBin32.MaxParBin32)
                {
                //Only link to IEC
                if (SettingsBlock.aParBin32[i, j, k] >= SettingsBlock.aRegCfg[0].byNrOfDataPoints - TotalAddedDatapoints)
                  SettingsBlock.aParBin32[i, j, k] += TotalAddedDatapoints;
                }
              }
            }
          }
        }

      return TotalAddedDatapoints;
      }

    /// <summary>
    /// Reverses Pre_CreateBinary. It drops the last TotalAddedDatapoints entries of the device-0
    /// section and closes the gap by moving the later devices, and their links, back down. The
    /// byte cast on the device-0 count assumes fewer than 256 points were added.
    /// </summary>
    private void Post_CreateBinary(UInt16 TotalAddedDatapoints, ref IECSettingsBlock SettingsBlock)
      {
      // The links that Pre_CreateBinary shifted up: nonzero program-field links of devices 1..7,
      // and their bin32 entries at or past the device-0 count that still holds the added points.
      for (int i = 1; i < (int)Index.IdxBin32.MaxIdxBin32Dev; i++)
        {
        // The bound is the count that still includes the added points, where the shifted indexes
        // now start, so in the example above 7 goes back to 5 and 4 stays. Nonzero program-field
        // links are lowered unconditionally, mirroring the raise.
        if (SettingsBlock.aRegCfg[i].poll_type == (byte)Index.IECPollType.reg_compoll)
          {
          for (int j = 0; j < SettingsBlock.aRegCfg[i].no_prg_fld; j++)
            if (SettingsBlock.aRegPrgFields[j + SettingsBlock.aRegCfg[i].pPrgFields].pDataPoint != 0)
              SettingsBlock.aRegPrgFields[j + SettingsBlock.aRegCfg[i].pPrgFields].pDataPoint -= TotalAddedDatapoints;
          for (int j = 0; j < (int)Index.IdxBin32.MaxIdxBin32; j++)
            for (int k = 0; k < (int)Index.IdxBin32.MaxIdxBit32; k++)
              if (SettingsBlock.aParBin32[i, j, k] != (ushort)Index.IdxBin32.MaxParBin32 && SettingsBlock.aParBin32[i, j, k] >= SettingsBlock.aRegCfg[0].byNrOfDataPoints)
                SettingsBlock.aParBin32[i, j, k] -= TotalAddedDatapoints;
          }
        }

      // Rekonstrukci zseln tabulky datovch bod...
      IECSettingsBlock.TDataPoint[] tmp1 = new IECSettingsBlock.TDataPoint[SettingsBlock.aRegCfg[0].byNrOfDataPoints - TotalAddedDatapoints];
      IECSettingsBlock.TDataPoint[] tmp2 = new IECSettingsBlock.TDataPoint[SettingsBlock.wTotalNrOfDataPoints - SettingsBlock.aRegCfg[0].byNrOfDataPoints];

      // tmp1 keeps the device-0 points before the added ones, tmp2 keeps the later devices'
      // points, and the added points between them are dropped. Example: device 0 has 7 points
      // including 2 added, 12 in all; points 0..4 and 7..11 are written back as 0..4 and 5..9, the
      // counts become 5 and 10, and entries 10 and 11 keep their old contents.
      Array.Copy(SettingsBlock.aDataPoints, tmp1, SettingsBlock.aRegCfg[0].byNrOfDataPoints - TotalAddedDatapoints);
      Array.Copy(SettingsBlock.aDataPoints, SettingsBlock.aRegCfg[0].byNrOfDataPoints, tmp2, 0, SettingsBlock.wTotalNrOfDataPoints - SettingsBlock.aRegCfg[0].byNrOfDataPoints);

      // The counts are lowered only after both temporary arrays have been sized and filled from
      // the old values.
      SettingsBlock.wTotalNrOfDataPoints = (ushort)(SettingsBlock.wTotalNrOfDataPoints - TotalAddedDatapoints);
      SettingsBlock.aRegCfg[0].byNrOfDataPoints = (byte)(SettingsBlock.aRegCfg[0].byNrOfDataPoints - (byte)TotalAddedDatapoints);

      Array.Copy(tmp1, SettingsBlock.aDataPoints, tmp1.Length);
      Array.Copy(tmp2, 0, SettingsBlock.aDataPoints, tmp1.Length, tmp2.Length);
      }

    #endregion
  }
}
