/*
 * Serializes an IEC or a DNP3 settings block into one binary image and returns it. Each builder
 * starts with InitCRC, appends every field in a fixed order through SaveParameter, then reads
 * GetCRC, byte-swaps it and appends it as the checksum. bDataArray and wCRCIndex are the shared
 * output buffer and write position, and the array a builder returns is that same bDataArray field.
 * The IEC builder also gathers description texts into one NUL-separated string, zlib-compresses it
 * through temporary files with compressFile and CopyStream, and appends the compressed bytes and
 * an end marker after the checksum. Either builder catches any exception, logs it and returns
 * null.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using PRIDALIN.JalviRel; //Needed for Output to log-file and LineBreak strings, eCategory
using C1.C1Excel;
using System.Data;

namespace PRIDALIN.JalviRel
{
    public partial class ConfigManagerTools
    {
        /// <summary>
        /// Writes the IEC image into bDataArray field by field; the order and width of every
        /// SaveParameter call is the device layout, so moving, adding or retyping one shifts every
        /// later field. After an exception the error goes to the log and the method returns null.
        /// </summary>
        private byte[] IECCreateBinaryData(IECSettingsBlock SettingsBlock, e_cards Card)
        {
            try
            {
                Pre_CreateBinary(SettingsBlock);
                //Initialize CRC-Array
                InitCRC();
                // CRCValue is declared up here because two exits fill it: the COM-server return
                // inside the TCP/IP block and the normal end of the image.
                ushort CRCValue;
                bool b_com_server = false;
                // The ident text decides the layout before anything is written: when it contains
                // "COM SERVER ONLY" and converter_type is 3, the TCP/IP block uses 24 remote_ip
                // bytes and the image ends right after that block.
                if ((Encoding.ASCII.GetString(SettingsBlock.ident)).Contains("COM SERVER ONLY"))
                    b_com_server = true;
                
                //Create Binary-Data
                SaveParameter(Encoding.ASCII.GetString(SettingsBlock.ident));
                SaveParameter(SettingsBlock.blank);
                SaveParameter(Encoding.ASCII.GetString(SettingsBlock.date));
                SaveParameter(SettingsBlock.byEofChar);
                SaveParameter(SettingsBlock.block_size);
                SaveParameter(SettingsBlock.iec_version);
                SaveParameter(SettingsBlock.generator_version[0]);
                SaveParameter(SettingsBlock.generator_version[1]);
                SaveParameter(SettingsBlock.tmo_reload_1ms);
                SaveParameter(SettingsBlock.tmo_reload_10ms);
                SaveParameter(SettingsBlock.baud_iec0);
                SaveParameter(SettingsBlock.baud_dev1);
                SaveParameter(SettingsBlock.led_time_0);
                SaveParameter(SettingsBlock.led_time_1);
                // Only IEC 103 images carry compatibility, the 8 identification entries and the 4
                // id_bytes; for other versions these are absent and every following field moves
                // forward.
                if (SettingsBlock.iec_version == (byte)Index.VersionType.iec103)
                {
                    SaveParameter(SettingsBlock.compatibility);
                    for (int j = 0; j < 8; j++)
                        SaveParameter(SettingsBlock.identification[j]);
                    for (int j = 0; j < 4; j++)
                        SaveParameter(SettingsBlock.id_bytes[j]);
                }
                SaveParameter(SettingsBlock.link_adr_size);
                SaveParameter(SettingsBlock.link);
                SaveParameter(SettingsBlock.asdu_2byte);
                SaveParameter(SettingsBlock.asdu);
                SaveParameter(SettingsBlock.ioa_size);
                SaveParameter(SettingsBlock.einzel_use);
                SaveParameter(SettingsBlock.einzel_for_ack);
                SaveParameter(SettingsBlock.einzel);
                SaveParameter(SettingsBlock.interchar_iec);
                SaveParameter(SettingsBlock.max_objects);
                SaveParameter(SettingsBlock.tmout_after_interchar);
                SaveParameter(SettingsBlock.direction);
                SaveParameter(SettingsBlock.secondary_ack_time);
                SaveParameter(SettingsBlock.primary_max_repeats);
                SaveParameter(SettingsBlock.rts);
                SaveParameter(SettingsBlock.pre_rts);
                SaveParameter(SettingsBlock.post_rts);
                // Only IEC 102 images carry this dial-up block; other versions go straight from
                // post_rts to time_till_tk70.
                if (SettingsBlock.iec_version == (byte)Index.VersionType.iec102)
                {
                    SaveParameter(SettingsBlock.iawd);

                    //Convert the string to a 20-byte-ASCII
                    String str = (Encoding.ASCII.GetString(SettingsBlock.dial_string) + new string(' ', 20)).Substring(0,20);
                    SaveParameter(str);

                    //Convert the string to a 80-byte-ASCII
                    str = (Encoding.ASCII.GetString(SettingsBlock.at_string) + new string(' ', 80)).Substring(0, 80);
                    SaveParameter(str);

                    //Don't save the at_pos any more -> no use and not written from Config manager

                    SaveParameter(SettingsBlock.dial_repeats);
                    SaveParameter(SettingsBlock.dial_pause);
                    SaveParameter(SettingsBlock.keep_conn_open);
                    SaveParameter(SettingsBlock.wait_conn_time);
                }
                SaveParameter(SettingsBlock.time_till_tk70);
                SaveParameter(SettingsBlock.time_till_reset);
                SaveParameter(SettingsBlock.rs485);
                SaveParameter(SettingsBlock.rx_tmo_10ms);
                SaveParameter(SettingsBlock.interchar_dev);
                SaveParameter(SettingsBlock.sync_cycle);
                SaveParameter(SettingsBlock.cmd_repeat);
                SaveParameter(SettingsBlock.tmout_after_answer);
                SaveParameter(SettingsBlock.msec_round_down);
                SaveParameter(SettingsBlock.time_left_sel);
                SaveParameter(SettingsBlock.time_cyc_send);
                SaveParameter(SettingsBlock.time_stop_enquire);
                SaveParameter(SettingsBlock.converter_type);
                SaveParameter(SettingsBlock.flags6);
                SaveParameter(SettingsBlock.flags3);

                // TCP/IP block
                if (SettingsBlock.converter_type == 3)
                {
                    // In COM-server mode all 24 remote_ip bytes are written, otherwise only the
                    // first 4.
                    if (b_com_server)
                    {
                        for (int j = 0; j < 24; j++)
                            SaveParameter(SettingsBlock.remote_ip[j]);
                    }
                    else
                    {
                        for (int j = 0; j < 4; j++)
                            SaveParameter(SettingsBlock.remote_ip[j]);
                    }
                    for (int j = 0; j < 4; j++)
                        SaveParameter(SettingsBlock.local_ip[j]);
                    for (int j = 0; j < 4; j++)
                        SaveParameter(SettingsBlock.subnet_mask[j]);
                    for (int j = 0; j < 4; j++)
                        SaveParameter(SettingsBlock.gateway_ip[j]);
                    SaveParameter(SettingsBlock.port);
                    SaveParameter(SettingsBlock.master);
                    SaveParameter(SettingsBlock.tcp_led_time);
                    // COM-server images stop here: udp_port, a zero uint and the checksum close
                    // the image, and the device, command, data point and description sections
                    // below are never written, nor is the compressed text appended.
                    if (b_com_server)
                    {
                        SaveParameter(SettingsBlock.udp_port);
                        SaveParameter((uint)0);
                        // GetCRC is masked to its low 16 bits and its two bytes are exchanged, so
                        // 0x1234 is saved as 0x3412.
                        CRCValue = Convert.ToUInt16((GetCRC() & 0xffff));
                        //Swap CRC-Bytes and save them to the CRC-Array
                        CRCValue = Convert.ToUInt16((((CRCValue & 0xFF) << 8) + ((CRCValue & 0xFF00) >> 8)));
                        SaveParameter(CRCValue);
                        return bDataArray;
                    }
                }

                // sync_flags stays 0 unless a branch below sets it, and only the e_IEC101 and
                // e_IEC104 branch does.
                byte sync_flags = 0;
                switch (Card)
                {
                    case e_cards.e_IEC101:
                    case e_cards.e_IEC104:
                        // This branch writes use_orig or a zero, a zero byte, the sync flags, the
                        // reject byte and 12 zeros; use_orig itself is written only for IEC 101
                        // and 102 versions.
                        if (SettingsBlock.iec_version == (byte)Index.VersionType.iec101 || SettingsBlock.iec_version == (byte)Index.VersionType.iec102)
                            SaveParameter(SettingsBlock.use_orig);
                        else
                            SaveParameter((byte)0);
                        SaveParameter((byte)0);

                        if (SettingsBlock.synchronize != 0)
                        {
                            // The shift binds tighter than |, so only sync_all_devices moves up by
                            // Bit_2_Shift while synchronize stays in the low bits; with
                            // synchronize 0 the byte stays 0 even if sync_all_devices is set.
                            sync_flags = (byte)(SettingsBlock.synchronize | SettingsBlock.sync_all_devices << (int)Index.SynchronizeBit.Bit_2_Shift);
                        }
                        SaveParameter(sync_flags);
                        // The saved byte is inverted: reject_unknown_addr 0 writes 1, any other
                        // value writes 0.
                        if (SettingsBlock.reject_unknown_addr == 0)
                            SaveParameter(Convert.ToByte(1));
                        else
                            SaveParameter((byte)0);

                        for (int j = 1; j <= 12; j++)
                            SaveParameter((byte)0);
                        break;

                    case e_cards.e_IEC101_IEC104:
                    case e_cards.e_IEC103:
                        // For these cards the block exists only for IEC 101 and 102 versions; it
                        // has no sync byte but 13 zeros instead of 12. Other versions, and any
                        // card not listed in this switch, add nothing here.
                        if (SettingsBlock.iec_version == (byte)Index.VersionType.iec101 || SettingsBlock.iec_version == (byte)Index.VersionType.iec102)
                        {
                            SaveParameter(SettingsBlock.use_orig);
                            SaveParameter((byte)0);
                            if (SettingsBlock.reject_unknown_addr == 0)
                                SaveParameter(Convert.ToByte(1));
                            else
                                SaveParameter((byte)0);

                            for (int j = 1; j <= 13; j++)
                                SaveParameter((byte)0);
                        }
                        else
                        {
                            //No values between of the IEC104 values
                        }
                        break;                    
                }

                SaveParameter(SettingsBlock.byNrOfRegDevices);

                string strHelp;
                ushort offset = 0;
                // All 8 device slots are written whatever byNrOfRegDevices says, so unused slots
                // still take their full width.
                for (int i = 0; i < 8; i++)
                {
                    strHelp = Encoding.ASCII.GetString(SettingsBlock.aRegCfg[i].dev_id);
                    // Left-pads a shorter id with spaces to 3 characters. An id longer than 3 does
                    // not fit its field: the negative count throws, and no image is built.
                    if (strHelp.Length != 3)
                    {
                        strHelp = (new string(' ',3-strHelp.Length)) + strHelp;
                    }
                    SaveParameter(strHelp);
                    SaveParameter(SettingsBlock.aRegCfg[i].poll_type);
 
                    //24 Bytes, as above
                    strHelp = Encoding.ASCII.GetString(SettingsBlock.aRegCfg[i].poll_string) + (new string('\0', 24));
                    SaveParameter(strHelp.Substring(0,24));
                    SaveParameter(SettingsBlock.aRegCfg[i].no_prg_fld);
                    SaveParameter(SettingsBlock.aRegCfg[i].pPrgFields);
                    SaveParameter(SettingsBlock.aRegCfg[i].sim_bytes);
                    SaveParameter(SettingsBlock.aRegCfg[i].sec_offset);
                    SaveParameter(SettingsBlock.aRegCfg[i].msec_offset);
                    SaveParameter(SettingsBlock.aRegCfg[i].byNrOfDataPoints);
                    // offset is the running total of data points of the earlier devices, saved
                    // before this device's count is added: devices with 5, 3 and 4 points get 0, 5
                    // and 8. As a ushort the sum wraps past 65535.
                    SaveParameter(offset);
                    SaveParameter((byte)0); //Dummy-Variable for 32-Bit-Access
                    offset += SettingsBlock.aRegCfg[i].byNrOfDataPoints;
                    // template exists only in IEC 103 images, so for other versions the padding
                    // and error entries below start earlier.
                    if (SettingsBlock.iec_version == (byte)Index.VersionType.iec103)
                    {
                        SaveParameter(SettingsBlock.aRegCfg[i].template);
                    }

                    // Each device record ends with 107 zero bytes (103, then 4) before its error
                    // entries.
                    for (int j = 0; j < 103; j++)
                        SaveParameter((byte)0);
                    for (int j = 0; j < 4; j++)
                        SaveParameter((byte)0);

                    // Each error entry writes errIECIA highest index first (2, 1, 0); the ioa
                    // triples of commands and data points use the same order.
                    for (int j = 0; j < (int)DevReg.INDEX_DEV_NR_OF_REGS; j++)
                    {
                        SaveParameter(SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[2]);
                        SaveParameter(SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[1]);
                        SaveParameter(SettingsBlock.aRegCfg[i].reg_stat[j].errIECIA[0]);
                    }
                }

                SaveParameter(SettingsBlock.byNrOfRegCmds);
                int nCommandBufferOffset = 0;
                // StringBuffer is rebuilt from empty here, so calling the builder again does not
                // repeat earlier texts.
                SettingsBlock.StringBuffer = "";
                for (int i = 0; i < SettingsBlock.MAX_REG_CMDS; i++)
                {                   
                    // A null or empty description gets index 0xFFFF and adds nothing to
                    // StringBuffer. Otherwise the index is the UTF-8 byte position of the text in
                    // StringBuffer and the offset grows by its byte length plus the NUL: "Open"
                    // then "Trip" get 0 and 5, and the next text starts at 10. Non-ASCII
                    // characters count by their UTF-8 bytes.
                    if (SettingsBlock.aRegCmds[i].descr != "" && SettingsBlock.aRegCmds[i].descr != null)
                    {
                        SettingsBlock.StringBuffer += SettingsBlock.aRegCmds[i].descr + "\0";
                        SettingsBlock.aRegCmds[i].cmd_descr_index = (ushort)nCommandBufferOffset;
                        nCommandBufferOffset += Encoding.UTF8.GetBytes(SettingsBlock.aRegCmds[i].descr + "\0").GetLength(0);
                    }
                    else
                    {
                        SettingsBlock.aRegCmds[i].cmd_descr_index = 0xFFFF;
                    }
                    SaveParameter(SettingsBlock.aRegCmds[i].cmd_descr_index);
                    SaveParameter(SettingsBlock.aRegCmds[i].out_type);
                    SaveParameter(SettingsBlock.aRegCmds[i].ioa[2]);
                    SaveParameter(SettingsBlock.aRegCmds[i].ioa[1]);
                    SaveParameter(SettingsBlock.aRegCmds[i].ioa[0]);
                    // scale is cast to byte, so each command record holds one byte for it.
                    SaveParameter((byte)SettingsBlock.aRegCmds[i].scale);
                    SaveParameter(SettingsBlock.aRegCmds[i].command);
                    // max is written only when the version is not IEC 103, so 103 command records
                    // are shorter.
                    if (SettingsBlock.iec_version != (byte)Index.VersionType.iec103)
                    {
                        SaveParameter(SettingsBlock.aRegCmds[i].max);
                    }
                    
                }

                for (int j = 0; j < 4; j++)
                    SaveParameter((byte)0);

                for (int j = 0; j < 33; j++)
                {
                    SaveParameter(SettingsBlock.conv_err[j].errIECIA[2]);
                    SaveParameter(SettingsBlock.conv_err[j].errIECIA[1]);
                    SaveParameter(SettingsBlock.conv_err[j].errIECIA[0]);
                }

                SaveParameter(SettingsBlock.wTotalNrOfDataPoints);

                // Data point descriptions continue the counter used by the commands, so both kinds
                // of index point into the one StringBuffer and the first data point text starts
                // after the last command text.
                for (int i = 0; i < SettingsBlock.MAX_DATA_POINTS; i++)
                {
                    if (SettingsBlock.aDataPoints[i].description != "" && SettingsBlock.aDataPoints[i].description != null)
                    {
                        SettingsBlock.StringBuffer += SettingsBlock.aDataPoints[i].description +"\0";
                        SettingsBlock.aDataPoints[i].data_descr_index = (ushort)nCommandBufferOffset;
                        nCommandBufferOffset += Encoding.UTF8.GetBytes(SettingsBlock.aDataPoints[i].description + "\0").GetLength(0);
                    }
                    else
                    {
                        SettingsBlock.aDataPoints[i].data_descr_index = 0xFFFF;
                    }

                    SaveParameter(SettingsBlock.aDataPoints[i].data_descr_index);
                    SaveParameter(SettingsBlock.aDataPoints[i].obj_type);
                    SaveParameter(SettingsBlock.aDataPoints[i].type);
                    SaveParameter(SettingsBlock.aDataPoints[i].ioa[2]);
                    SaveParameter(SettingsBlock.aDataPoints[i].ioa[1]);
                    SaveParameter(SettingsBlock.aDataPoints[i].ioa[0]);
                    SaveParameter(SettingsBlock.aDataPoints[i].deviat);
                    SaveParameter(SettingsBlock.aDataPoints[i].scale);
                    SaveParameter(SettingsBlock.aDataPoints[i].offset);
                    // The bit number becomes a one-bit mask: bit 0 gives 1, bit 3 gives 8, bit 7
                    // gives 128.
                    SaveParameter((byte)Math.Pow(2,SettingsBlock.aDataPoints[i].bit));
                    SaveParameter(SettingsBlock.aDataPoints[i].max_value);

                    for (int j = 1; j <= 15; j++)
                        SaveParameter((byte)0);
                }

                for (int j = 0; j < SettingsBlock.MAX_REG_PRG_FIELDS; j++)
                {
                    SaveParameter(SettingsBlock.aRegPrgFields[j].byRegDataType);
                    SaveParameter(SettingsBlock.aRegPrgFields[j].pDataPoint);
                    SaveParameter(SettingsBlock.aRegPrgFields[j].prg_idx_bin_32);
                    for (int k = 1; k <= 4; k++)
                        SaveParameter((byte)0);
                }

                // szRegCmdsStringBuffer is written byte by byte over its full
                // CMD_STRING_BUFFER_SIZE; it is separate from StringBuffer, which only goes into
                // the compressed block.
                for (int j = 0; j < SettingsBlock.CMD_STRING_BUFFER_SIZE; j++)
                {
                    SaveParameter(SettingsBlock.szRegCmdsStringBuffer[j]);
                }

                //New value, added in V7.09.00.11
                for (int i = 0; i < (int)Index.IdxBin32.MaxIdxBin32Dev; i++)
                {
                    // With k innermost, aParBin32 is written one first-index entry at a time, each
                    // with its second-index entries in order and their bits consecutive.
                    for (int j = 0; j < (int)Index.IdxBin32.MaxIdxBin32; j++)
                    {
                        for (int k = 0; k < (int)Index.IdxBin32.MaxIdxBit32; k++)
                            SaveParameter(SettingsBlock.aParBin32[i, j, k]);
                    }
                }

                SaveParameter((ushort)12000); //Don't use Cmd_Descr_Base. Not needed, opposite to 103.

                SaveParameter((byte)0); //Win16_w_corr
                SaveParameter((byte)0); //Reserved

                // The checksum is read after the two trailing bytes, so the swapped value is the
                // last field written through SaveParameter.
                CRCValue = Convert.ToUInt16((GetCRC() & 0xffff));

                //Swap CRC-Bytes
                CRCValue = Convert.ToUInt16((((CRCValue & 0xFF) << 8) + ((CRCValue & 0xFF00) >> 8)));
                SaveParameter(CRCValue);

                // Stale temp files are deleted first because AppendAllText would otherwise add the
                // new text to old contents, and the compressed result would hold both.
                string tempDir = System.IO.Path.GetTempPath();
                if (System.IO.File.Exists(tempDir + @"WinConfig_input.tmp"))
                    System.IO.File.Delete(tempDir + @"WinConfig_input.tmp");
                if (System.IO.File.Exists(tempDir + @"WinConfig_output.tmp"))
                    System.IO.File.Delete(tempDir + @"WinConfig_output.tmp");
                System.IO.File.AppendAllText(tempDir + @"WinConfig_input.tmp", SettingsBlock.StringBuffer, Encoding.UTF8);
                // compressFile deflates the whole text file into the output file, which is read
                // back in full and copied into bDataArray at wCRCIndex, the position right after
                // the checksum. If bDataArray is too small, Array.Copy throws and the method
                // returns null.
                compressFile(tempDir + @"WinConfig_input.tmp", tempDir + @"WinConfig_output.tmp");
                byte[] l_arr_zip = System.IO.File.ReadAllBytes(tempDir + @"WinConfig_output.tmp");
                System.Array.Copy(l_arr_zip, 0, bDataArray, (int)wCRCIndex, l_arr_zip.GetLength(0));
                // wCRCIndex is advanced by hand because these bytes bypass SaveParameter.
                wCRCIndex += (ushort)l_arr_zip.GetLength(0);

                // The literal marker "THISISTHEEND" plus a NUL closes the image after the
                // compressed text.
                l_arr_zip = Encoding.UTF8.GetBytes("THISISTHEEND\0");
                System.Array.Copy(l_arr_zip, 0, bDataArray, (int)wCRCIndex, l_arr_zip.GetLength(0));
                wCRCIndex += (ushort)l_arr_zip.GetLength(0);

            }
            catch (Exception e)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.Error);
                return null;
            }

            return bDataArray;
        }

        /// <summary>
        /// Deflates inFile into outFile at zlib's default level, creating or overwriting outFile.
        /// The using blocks dispose in reverse order, so the zlib stream is closed while the output
        /// file stream is still open and can write its final compressed bytes into it.
        /// </summary>
        void compressFile(string inFile, string outFile)
        {
            using (var outputStream = new FileStream(outFile, FileMode.Create))
            using (var zStream = new zlib.ZOutputStream(outputStream, zlib.zlibConst.Z_DEFAULT_COMPRESSION))
            using (var inputStream = new FileStream(inFile, FileMode.Open))
            {
                CopyStream(inputStream, zStream);
            }
        }
        
        /// <summary>
        /// Same structure as compressFile, but the zlib output stream is built without a
        /// compression level, which makes it inflate what is written, so outFile receives the
        /// decompressed contents of inFile.
        /// </summary>
        private static void decompressFile(string inFile, string outFile)
        {
            using (var outputStream = new FileStream(outFile, FileMode.Create))
            using (var zStream = new zlib.ZOutputStream(outputStream))
            using (var inputStream = new FileStream(inFile, FileMode.Open))
            {
                CopyStream(inputStream, zStream);
            }
        }

        /// <summary>
        /// Copies in 2000-byte chunks until Read returns 0 at the end of input; only the count
        /// actually read is written, since the last chunk is usually shorter, and output is flushed
        /// once after the loop.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            try
            {
                byte[] buffer = new byte[2000];
                int read;
                while ((read = input.Read(buffer, 0, 2000)) > 0)
                {
                    output.Write(buffer, 0, read);
                }

                output.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// DNP3 image: same idea as the IEC one, but a different field order and no compressed
        /// description block. After an exception it returns null as well.
        /// </summary>
        private byte[] DNPCreateBinaryData(DNPSettingsBlock SettingsBlock, e_cards Card)
        {
            // Unlike the IEC builder there is no Pre_CreateBinary call and no version-dependent
            // fields; the layout depends only on the card and on each data point's type.
            try
            {
                //Initialize CRC-Array
                InitCRC();

                //Create Binary-Data
                SaveParameter(Encoding.ASCII.GetString(SettingsBlock.ident));
                SaveParameter(SettingsBlock.blank);
                SaveParameter(Encoding.ASCII.GetString(SettingsBlock.date));
                SaveParameter(SettingsBlock.byEofChar);
                SaveParameter(SettingsBlock.block_size);
                SaveParameter(SettingsBlock.tmo_reload_1ms);
                SaveParameter(SettingsBlock.tmo_reload_10ms);
                SaveParameter(SettingsBlock.baud_dnp0);
                SaveParameter(SettingsBlock.baud_dev1);
                SaveParameter(SettingsBlock.led_time_0);
                SaveParameter(SettingsBlock.led_time_1);
                SaveParameter(SettingsBlock.hw_type);
                SaveParameter(SettingsBlock.flags6);
                SaveParameter(SettingsBlock.flags3);
                SaveParameter(SettingsBlock.ev_queue_size);
                SaveParameter(SettingsBlock.link);
                SaveParameter(SettingsBlock.permitted_source_addr);
                SaveParameter(SettingsBlock.interchar_dnp);
                SaveParameter(SettingsBlock.tmout_after_interchar);
                SaveParameter(SettingsBlock.time_till_reset);
                SaveParameter(SettingsBlock.rs485);
                SaveParameter(SettingsBlock.max_al_fragment);
                SaveParameter(SettingsBlock.max_al_rsp_size);
                SaveParameter(SettingsBlock.req_cnf_master);
                SaveParameter(SettingsBlock.al_cnf_tmo_10ms);
                SaveParameter(SettingsBlock.al_rsp_repeat);
                SaveParameter(SettingsBlock.select_tmo_10ms);
                SaveParameter(SettingsBlock.rx_tmo_10ms);
                SaveParameter(SettingsBlock.interchar_dev);
                SaveParameter(SettingsBlock.sync_cycle);
                SaveParameter(SettingsBlock.cmd_repeat);
                SaveParameter(SettingsBlock.tx_block);

                byte sync_flags = 0;
                // Only e_DNP3 and e_DNP3_TCP cards get this block: two zero bytes, the sync flags,
                // request_period and 12 zeros. Other cards go straight to byNrOfRegDevices.
                if (Card == e_cards.e_DNP3 || Card == e_cards.e_DNP3_TCP)
                {
                    SaveParameter(Convert.ToByte(0x00));
                    SaveParameter(Convert.ToByte(0x00));
                    if (SettingsBlock.synchronize != 0)
                    {
                        // Here sync_all_devices shifts by 1: synchronize 1 with sync_all_devices 1
                        // gives 1 | 2 = 3; with synchronize 0 the byte stays 0.
                        sync_flags = (byte)(SettingsBlock.synchronize | SettingsBlock.sync_all_devices << 1);
                    }
                    SaveParameter(sync_flags);

                    SaveParameter(SettingsBlock.request_period);

                    for (int j = 1; j <= 12; j++)
                        SaveParameter(Convert.ToByte(0x00));
                }

                SaveParameter(SettingsBlock.byNrOfRegDevices);

                string strHelp = "";
                for (int i = 0; i < 8; i++)
                {
                    // dev_id comes padded to 3 characters; a longer id does not fit its field, so
                    // no image is built.
                    if (SettingsBlock.aRegCfg[i].dev_id.Length > 3)
                        throw new ArgumentOutOfRangeException("dev_id");
                    // The length check above measures the raw byte array, and the bytes are
                    // written as they stand, without the space padding the IEC builder applies.
                    SaveParameter(Encoding.ASCII.GetString(SettingsBlock.aRegCfg[i].dev_id));
                    SaveParameter(SettingsBlock.aRegCfg[i].poll_type);
                    SaveParameter(SettingsBlock.aRegCfg[i].no_prg_fld);
                    SaveParameter(SettingsBlock.aRegCfg[i].pPrgFields);
                    SaveParameter(SettingsBlock.aRegCfg[i].sim_bytes);
                    SaveParameter(SettingsBlock.aRegCfg[i].sec_offset);
                    SaveParameter(SettingsBlock.aRegCfg[i].msec_offset);
                    SaveParameter(SettingsBlock.aRegCfg[i].byNrOfDataPoints);
                    // pDataPointStart is taken from the block as given, whereas the IEC image
                    // computes each device's start from the running data point count.
                    SaveParameter(SettingsBlock.aRegCfg[i].pDataPointStart);
                }

                SaveParameter(SettingsBlock.byNrOfRegCmds);

                // Every one of the MAX_REG_CMDS command records is written and followed by 12 zero
                // bytes; DNP3 commands carry no description index.
                for (int i = 0; i < SettingsBlock.MAX_REG_CMDS; i++)
                {
                    SaveParameter(SettingsBlock.aRegCmds[i].out_type);
                    SaveParameter(SettingsBlock.aRegCmds[i].obj_idx);
                    SaveParameter(SettingsBlock.aRegCmds[i].ctrl_cod);
                    SaveParameter(SettingsBlock.aRegCmds[i].scale);
                    SaveParameter(SettingsBlock.aRegCmds[i].command);
                    for (int j = 1; j <= 12; j++)
                        SaveParameter(Convert.ToByte(0x00));
                }

                SaveParameter(SettingsBlock.wTotalNrOfDataPoints);

                int k;
                for (int i = 0; i < SettingsBlock.MAX_DATA_POINTS; i++)
                {
                    SaveParameter(SettingsBlock.aDataPoints[i].obj_type);
                    SaveParameter(SettingsBlock.aDataPoints[i].type);
                    SaveParameter(SettingsBlock.aDataPoints[i].obj_idx);
                    SaveParameter(SettingsBlock.aDataPoints[i].st_obj_gr);
                    SaveParameter(SettingsBlock.aDataPoints[i].st_def_var);
                    SaveParameter(SettingsBlock.aDataPoints[i].ev_obj_gr);
                    SaveParameter(SettingsBlock.aDataPoints[i].ev_def_var);
                    SaveParameter(SettingsBlock.aDataPoints[i].ev_class);
                    // deviat gets a width chosen by the data point type, topped up with zeros to 4
                    // bytes: UInt8 and SInt8 write 1 byte plus 3 zeros, UInt16 2 plus 2, UInt32 4.
                    // AnalogBitMask writes a zero float instead, while DigitalInd and unknown
                    // types write nothing, so their records are shorter.
                    switch (SettingsBlock.aDataPoints[i].type)
                    {
                        case (byte)DNP3_DataType.AnalogBitMask:
                            SaveParameter((float)0);
                            break;
                        // Convert throws OverflowException for a deviat outside the target range,
                        // such as 300 for UInt8 or -1 for UInt16, and the method then logs and
                        // returns null.
                        case (byte)DNP3_DataType.UInt8:
                            SaveParameter(Convert.ToByte(SettingsBlock.aDataPoints[i].deviat));
                            for (k = 0; k < 3; k++)
                                SaveParameter(Convert.ToByte(0x00));                           
                            break;
                        case (byte)DNP3_DataType.UInt16:
                            SaveParameter(Convert.ToUInt16(SettingsBlock.aDataPoints[i].deviat));
                            for (k = 0; k < 2; k++)
                                SaveParameter(Convert.ToByte(0x00));                            
                            break;
                        case (byte)DNP3_DataType.UInt32:
                            SaveParameter(Convert.ToUInt32(SettingsBlock.aDataPoints[i].deviat));
                            break;
                        case (byte)DNP3_DataType.Float:
                            SaveParameter(SettingsBlock.aDataPoints[i].deviat);
                            break;
                        case (byte)DNP3_DataType.SInt8:
                            SaveParameter(Convert.ToSByte(SettingsBlock.aDataPoints[i].deviat));
                            for (k = 0; k < 3; k++)
                                SaveParameter(Convert.ToByte(0x00));
                            break;
                        case (byte)DNP3_DataType.DigitalInd:
                            break;
                        default:
                            break;
                    }
                    SaveParameter(SettingsBlock.aDataPoints[i].scale);
                    SaveParameter(SettingsBlock.aDataPoints[i].offset);
                    SaveParameter((byte)Math.Pow(2,SettingsBlock.aDataPoints[i].bit));

                    for (k = 1; k <= 15; k++)
                        SaveParameter(Convert.ToByte(0x00));
                }

                // Program field records here hold no prg_idx_bin_32, only the type, the data point
                // and 4 zero bytes.
                for (int j = 0; j < SettingsBlock.MAX_REG_PRG_FIELDS; j++)
                {
                    SaveParameter(SettingsBlock.aRegPrgFields[j].byRegDataType);
                    SaveParameter(SettingsBlock.aRegPrgFields[j].pDataPoint);
                    for (k = 1; k <= 4; k++)
                        SaveParameter(Convert.ToByte(0x00));
                }

                for (int j = 0; j < SettingsBlock.CMD_STRING_BUFFER_SIZE; j++)
                {
                    SaveParameter(SettingsBlock.szRegCmdsStringBuffer[j]);
                }

                // Same swap as in the IEC image: a masked CRC of 0xABCD is saved as 0xCDAB.
                ushort CRCValue = Convert.ToUInt16((GetCRC() & 0xffff));
                CRCValue = Convert.ToUInt16((((CRCValue & 0xFF) << 8) + ((CRCValue & 0xFF00) >> 8)));
                SaveParameter(CRCValue);

                // The 8 poll strings come after the checksum here, each NUL-padded or cut to 24
                // characters, instead of inside the device records as in the IEC image.
                for (int i = 0; i < 8; i++)
                {
                    strHelp = Encoding.ASCII.GetString(SettingsBlock.aRegCfg[i].poll_string) + (new string('\0', 24));
                    SaveParameter(strHelp.Substring(0,24));
                }

            }
            catch (Exception e)
            {
                log.Write(MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.Error);
                return null;
            }

            return bDataArray;
        }
    }
}
