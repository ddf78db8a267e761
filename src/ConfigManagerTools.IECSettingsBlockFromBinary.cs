/*
 * Reads a binary configuration image into the fields of IECSettingsBlock, and can later trim data
 * points that were added automatically. FillInternalFromBinary walks the buffer with one running
 * offset. Multi-byte integers are big-endian, and IOAs are stored with element 2 first, so every
 * field must be consumed in exact order. Which header sections exist depends on iec_version,
 * converter_type and a text marker in ident. After the fixed tables it cuts out a compressed
 * trailer, decompresses it through temp files and resolves description offsets into the text.
 * RemoveAutomaticPoints picks at most one configured error IOA per call and hands it to
 * FindAndRemove, which truncates device 0's data point block and may leave a multiple-points IOA
 * in ioa_multi for a later call.
 */
using C1.C1Excel;
using System;
using System.IO;

namespace PRIDALIN.JalviRel
{
    public partial class ConfigManagerTools {
        private partial class IECSettingsBlock {

            /// <summary>
            /// Searches only the block of device 0, the first aRegCfg[0].byNrOfDataPoints entries,
            /// for an exact three-byte IOA match. On a match at position i it drops that entry and
            /// every later entry of the block, then shifts the points of the following devices down
            /// so the array stays contiguous. Example: with 10 points in block 0, 25 in total and a
            /// match at 7, three entries go, old entries 10..24 move to 7..21, the total becomes 22
            /// and block 0 holds 7. No match changes nothing.
            /// </summary>
            private void FindAndRemove(byte[] ioa) {
                try {
                    // -1 means not found; it stays so if no entry matches or the block of device 0
                    // is empty.
                    int i = -1;
                    for (int ii = 0; ii < aRegCfg[0].byNrOfDataPoints; ii++)
                    {
                        if (aDataPoints[ii].ioa[0] == ioa[0] && aDataPoints[ii].ioa[1] == ioa[1] && aDataPoints[ii].ioa[2] == ioa[2])
                        {
                            i = ii;
                            break;
                        }
                    }
                    if (!(i == -1))
                    {
                        int nr_of_entries_2_remove;

                        // Counts from the match to the end of device 0's block; because i is below
                        // the block size, this is at least 1.
                        nr_of_entries_2_remove = aRegCfg[0].byNrOfDataPoints - i;
                        // ioa_multi is cleared only after the search loop has finished, so passing
                        // ioa_multi itself as the key still works; it then holds only an IOA found
                        // in this removal.
                        ioa_multi[0] = 0;
                        ioa_multi[1] = 0;
                        ioa_multi[2] = 0;
                        if (nr_of_entries_2_remove > 0)
                        {
                            // The index here works out to i, so err_type_iec takes the object type
                            // of the matched point.
                            err_type_iec = aDataPoints[aRegCfg[0].byNrOfDataPoints - nr_of_entries_2_remove].obj_type;
                            // Only the first multiple-points entry among the removed ones is
                            // remembered, for RemoveAutomaticPoints to remove on a later call.
                            for (int ii = 0; ii < nr_of_entries_2_remove; ii++)
                            {
                                int index = aRegCfg[0].byNrOfDataPoints - nr_of_entries_2_remove + ii;
                                if (aDataPoints[index].type == (byte)Index.IECDataTypes.IECMultiplePoints)
                                {
                                    ioa_multi[0] = aDataPoints[index].ioa[0];
                                    ioa_multi[1] = aDataPoints[index].ioa[1];
                                    ioa_multi[2] = aDataPoints[index].ioa[2];
                                    break;
                                }
                            }
                            // tmp1 keeps the i entries before the match; tmp2 holds every point
                            // after device 0's block, up to the old total.
                            TDataPoint[] tmp1 = new TDataPoint[aRegCfg[0].byNrOfDataPoints - nr_of_entries_2_remove];
                            TDataPoint[] tmp2 = new TDataPoint[wTotalNrOfDataPoints - aRegCfg[0].byNrOfDataPoints];
                            Array.Copy(aDataPoints, tmp1, aRegCfg[0].byNrOfDataPoints - nr_of_entries_2_remove);
                            Array.Copy(aDataPoints, aRegCfg[0].byNrOfDataPoints, tmp2, 0, wTotalNrOfDataPoints - aRegCfg[0].byNrOfDataPoints);
                            // The counts are reduced before copying back; the new block size
                            // equals i, which fits in a byte.
                            wTotalNrOfDataPoints -= (ushort)nr_of_entries_2_remove;
                            aRegCfg[0].byNrOfDataPoints = (byte)((int)aRegCfg[0].byNrOfDataPoints - nr_of_entries_2_remove);
                            // tmp2 is written directly after tmp1, closing the gap; slots beyond
                            // the new total keep their old contents.
                            Array.Copy(tmp1, aDataPoints, tmp1.Length);
                            Array.Copy(tmp2, 0, aDataPoints, tmp1.Length, tmp2.Length);
                        }
                        else
                        {
                            err_type_iec = (byte)Index.TErrorTypes.IECErrorMessage;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Exceptions are logged and not rethrown, so the caller gets no failure
                    // signal.
                    log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                }

            }

            /// <summary>
            /// Removes at most one automatically assigned point per call, in a fixed priority.
            /// First come converter error IOAs from INDEX_CONV_DEV_OFFLINE up to but not including
            /// INDEX_CONV_CDT_LIMIT_ERR, then the point-limit error, then the register status IOAs
            /// of each reg_compoll device. Last comes the ioa_multi left by an earlier
            /// FindAndRemove. An all-zero IOA counts as unset and is skipped.
            /// </summary>
            private void RemoveAutomaticPoints() {
                try {
                    // The first configured IOA found ends the call; later candidates are only
                    // reached once the earlier ones are all zero.
                    for (int ii = (int)ConvError.INDEX_CONV_DEV_OFFLINE; ii < (int)ConvError.INDEX_CONV_CDT_LIMIT_ERR; ii++) {
                        if (conv_err[ii].errIECIA[0] != 0 || conv_err[ii].errIECIA[1] != 0 || conv_err[ii].errIECIA[2] != 0) {
                            FindAndRemove(conv_err[ii].errIECIA);
                            return;
                        }
                    }
                    if (conv_err[(int)ConvError.INDEX_CONV_POINT_LIMIT_ERR].errIECIA[0] != 0 || conv_err[(int)ConvError.INDEX_CONV_POINT_LIMIT_ERR].errIECIA[1] != 0 || conv_err[(int)ConvError.INDEX_CONV_POINT_LIMIT_ERR].errIECIA[2] != 0) {
                        FindAndRemove(conv_err[(int)ConvError.INDEX_CONV_POINT_LIMIT_ERR].errIECIA);
                        return;
                    }
                    // Only the first byNrOfRegDevices devices are checked, although
                    // FillInternalFromBinary reads all 8 device records.
                    for (int jj = 0; jj < byNrOfRegDevices; jj++) {
                        if (aRegCfg[jj].poll_type == (byte)Index.IECPollType.reg_compoll) {
                            for (int ii = 0; ii < (int)DevReg.INDEX_DEV_NR_OF_REGS; ii++) {
                                if (aRegCfg[jj].reg_stat[ii].errIECIA[0] != 0 || aRegCfg[jj].reg_stat[ii].errIECIA[1] != 0 || aRegCfg[jj].reg_stat[ii].errIECIA[2] != 0) {
                                    FindAndRemove(aRegCfg[jj].reg_stat[ii].errIECIA);
                                    return;
                                }
                            }
                        }
                    }
                    // ioa_multi is non-zero only if an earlier FindAndRemove removed a
                    // multiple-points entry, so this branch depends on a previous call having done
                    // a removal.
                    if (ioa_multi[0] != 0 || ioa_multi[1] != 0 || ioa_multi[2] != 0) {
                        FindAndRemove(ioa_multi);
                        return;
                    }
                }
                catch (System.Exception ex)
                {
                    log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                }
            }

            /// <summary>
            /// Parses a whole configuration image with one running offset. Each read advances index
            /// by the field's width, so adding, removing or resizing a read shifts every field
            /// after it. Device, command, data point and program field tables are read at their
            /// full maximum size, whatever the stored counts are. Any exception, including a read
            /// past the end of a short buffer, is logged and reported through status; fields read
            /// before the failure keep their new values.
            /// </summary>
            private void FillInternalFromBinary(TaskStatus status, byte[] BinaryData) {
                try {
                    int index = 0;
                    // ident fills bytes 0..29; byte 30 is skipped by starting index at 31.
                    Array.Copy(BinaryData, ident, 30);
                    index += 31;
                    bool berlin_mode = false;
                    // ident is decoded as ASCII. This text turns on berlin_mode, which widens the
                    // remote IP field and ends parsing early for TCP/IP masters.
                    if (System.Text.Encoding.ASCII.GetString(ident).Contains("COM SERVER ONLY")) {
                        berlin_mode = true;
                    }
                    // date takes bytes 31..38 and byte 39 is skipped, so block_size starts at
                    // offset 40.
                    Array.Copy(BinaryData, index, date, 0, 8);
                    index += 9;
                    // Two-byte values are big-endian: bytes 0x01, 0x2C give 0x012C = 300.
                    block_size = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;
                    iec_version = BinaryData[index++];
                    // Only IEC 102 forces balanced to Yes here; for other versions balanced keeps
                    // whatever value it had before.
                    if (iec_version == (byte)Index.VersionType.iec102) balanced = (byte)Index.YesNo.Yes;
                    generator_version[0] = BinaryData[index++];
                    generator_version[1] = BinaryData[index++];
                    // generator_version is combined little-endian: bytes 0x02, 0x00 give 2 and
                    // bytes 0x00, 0x01 give 256. From 2 upward in berlin_mode the remote address
                    // field is 24 bytes wide, so remote_ip is replaced by a 24-byte array before
                    // the copy further down.
                    if (berlin_mode && ((int)generator_version[0] + (int)generator_version[1] * 256) >= 2) {
                        remote_ip = null;
                        remote_ip = new byte[24];
                    }
                    tmo_reload_1ms = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;
                    tmo_reload_10ms = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;
                    baud_iec0 = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;
                    baud_dev1 = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;
                    led_time_0 = BinaryData[index++];
                    led_time_1 = BinaryData[index++];
                    // These 13 bytes (compatibility, 8 identification bytes, 4 id bytes) exist in
                    // the image only for IEC 103.
                    if (iec_version == (byte)Index.VersionType.iec103) {
                        compatibility = BinaryData[index++];
                        for (int ii = 0; ii < 8; ii++) {
                            identification[ii] = BinaryData[index++];
                        }
                        for (int ii = 0; ii < 4; ii++) {
                            id_bytes[ii] = BinaryData[index++];
                        }
                    }
                    link_adr_size = BinaryData[index++];
                    link = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;

                    asdu_2byte = BinaryData[index++];
                    asdu = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;

                    ioa_size = BinaryData[index++];
                    einzel_use = BinaryData[index++];
                    einzel_for_ack = BinaryData[index++];
                    einzel = BinaryData[index++];

                    interchar_iec = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;
                    max_objects = BinaryData[index++];
                    tmout_after_interchar = BinaryData[index++];
                    direction = BinaryData[index++];
                    secondary_ack_time = BinaryData[index++];
                    primary_max_repeats = BinaryData[index++];
                    rts = BinaryData[index++];
                    pre_rts = BinaryData[index++];
                    post_rts = BinaryData[index++];
                    // The IEC 102 dial-up block is 1 + 20 + 80 + 1 + 2 + 2 + 2 = 108 bytes; images
                    // of other versions do not contain it.
                    if (iec_version == (byte)Index.VersionType.iec102) {
                        iawd = BinaryData[index++];
                        for (int ii = 0; ii < 20; ii++) {
                            dial_string[ii] = BinaryData[index++];
                        }
                        for (int ii = 0; ii < 80; ii++) {
                            at_string[ii] = BinaryData[index++];
                        }
                        dial_repeats = BinaryData[index++];
                        dial_pause = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;

                        keep_conn_open = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;

                        wait_conn_time = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;
                    }
                    // IEC 101 consumes no bytes here and only sets the dial-up fields to defaults;
                    // IEC 103 leaves them untouched.
                    if (iec_version == (byte)Index.VersionType.iec101) {
                        iawd = 0;
                        dial_repeats = (byte)Index.DialRepeat.DefaultVal;
                        dial_pause = 100;
                        keep_conn_open = 100;
                        wait_conn_time = 100;
                    }

                    time_till_tk70 = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;
                    time_till_reset = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;
                    rs485 = BinaryData[index++];
                    rx_tmo_10ms = BinaryData[index++];
                    interchar_dev = BinaryData[index++];
                    sync_cycle = BinaryData[index++];
                    cmd_repeat = BinaryData[index++];
                    tmout_after_answer = BinaryData[index++];
                    msec_round_down = BinaryData[index++];

                    time_left_sel = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;

                    time_cyc_send = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;

                    time_stop_enquire = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;

                    // converter_type selects the layout of the network and option sections that
                    // follow.
                    converter_type = BinaryData[index++];
                    flags6 = BinaryData[index++];
                    flags3 = BinaryData[index++];

                    if (converter_type == (byte)Index.ConvIndex.ij_tcpip_master) {
                        // Same condition as the remote_ip resize above, so the 24-byte copy lands
                        // in the 24-byte array; otherwise only 4 bytes are read.
                        if (berlin_mode && ((int)generator_version[0] + (int)generator_version[1] * 256) >= 2) {
                            Array.Copy(BinaryData, index, remote_ip, 0, 24);
                            index += 24;
                        }
                        else {
                            Array.Copy(BinaryData, index, remote_ip, 0, 4);
                            index += 4;
                        }

                        Array.Copy(BinaryData, index, local_ip, 0, 4);
                        index += 4;
                        Array.Copy(BinaryData, index, subnet_mask, 0, 4);
                        index += 4;
                        Array.Copy(BinaryData, index, gateway_ip, 0, 4);
                        index += 4;
                        port = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;

                        master = BinaryData[index++];
                        tcp_led_time = BinaryData[index++];
                        // In berlin_mode a TCP/IP master image stops at udp_port. The method
                        // returns here, so commands, data points, program fields and descriptions
                        // are not read and keep their previous values.
                        if (berlin_mode) {
                            udp_port = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                            return;
                        }
                    }
                    // The option section that follows is 16 bytes for a TCP/IP master under any
                    // version, and for other converters under IEC 101 or 102; other converters
                    // under IEC 103 have none.
                    if (converter_type == (byte)Index.ConvIndex.ij_tcpip_master) {
                        if (iec_version == (byte)Index.VersionType.iec101 || iec_version == (byte)Index.VersionType.iec102) {
                            use_orig = BinaryData[index++];
                            index++;

                            // One byte holds two flags: synchronize keeps the Bit_1 mask result as
                            // stored, while sync_all_devices is masked with Bit_2 and shifted down
                            // by Bit_2_Shift.
                            synchronize = (byte)(BinaryData[index] & (byte)(Index.SynchronizeBit.Bit_1));
                            sync_all_devices = (byte)((BinaryData[index++] & (byte)(Index.SynchronizeBit.Bit_2)) >> (byte)(Index.SynchronizeBit.Bit_2_Shift));

                            // The stored byte is inverted: a stored No gives reject_unknown_addr =
                            // Yes, and any other value gives No.
                            if (BinaryData[index++] == (byte)Index.YesNo.No) reject_unknown_addr = (byte)Index.YesNo.Yes;
                            else reject_unknown_addr = (byte)Index.YesNo.No;
                            index += 12;
                        }
                        else
                        {
                            index++;
                            index++;

                            synchronize = (byte)(BinaryData[index] & (byte)(Index.SynchronizeBit.Bit_1));
                            sync_all_devices = (byte)((BinaryData[index++] & (byte)(Index.SynchronizeBit.Bit_2)) >> (byte)(Index.SynchronizeBit.Bit_2_Shift));

                            index += 13;
                        }
                    }
                    else {
                        if (iec_version == (byte)Index.VersionType.iec101 || iec_version == (byte)Index.VersionType.iec102) {
                            use_orig = BinaryData[index++];
                            index++;

                            if (BinaryData[index++] == (byte)Index.YesNo.No) reject_unknown_addr = (byte)Index.YesNo.Yes;
                            else reject_unknown_addr = (byte)Index.YesNo.No;
                            index += 13;
                        }
                    }
                    // byNrOfRegDevices is only stored. All 8 device records are read with a fixed
                    // layout, so unused records still take up space in the image.
                    byNrOfRegDevices = BinaryData[index++];
                    for (int ii = 0; ii < 8; ii++) {
                        Array.Copy(BinaryData, index, aRegCfg[ii].dev_id, 0, 3);
                        index += 3;
                        aRegCfg[ii].poll_type = BinaryData[index++];
                        for (int ji = 0; ji < 24; ji++) {
                            aRegCfg[ii].poll_string[ji] = BinaryData[index++];
                        }
                        aRegCfg[ii].no_prg_fld = BinaryData[index++];

                        aRegCfg[ii].pPrgFields = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;

                        aRegCfg[ii].sim_bytes = BinaryData[index++];
                        aRegCfg[ii].sec_offset = BinaryData[index++];
                        aRegCfg[ii].msec_offset = BinaryData[index++];
                        aRegCfg[ii].byNrOfDataPoints = BinaryData[index++];

                        aRegCfg[ii].pDataPointStart = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;

                        aRegCfg[ii].rps_param = BinaryData[index++];
                        // template exists only in IEC 103 images, so each device record is one
                        // byte longer there.
                        if (iec_version == (byte)Index.VersionType.iec103) {
                            aRegCfg[ii].template = BinaryData[index++];
                        }
                        // Two runs, 103 and 4 bytes, are read and discarded.
                        for (int ji = 0; ji < 103; ji++) {
                            byte skip = BinaryData[index++];
                        }
                        for (int ji = 0; ji < 4; ji++) {
                            byte skip = BinaryData[index++];
                        }
                        for (int ji = 0; ji < (int)DevReg.INDEX_DEV_NR_OF_REGS; ji++) {
                            // IOAs are stored with element 2 first and element 0 last; commands,
                            // converter errors and data points use the same order.
                            aRegCfg[ii].reg_stat[ji].errIECIA[2] = BinaryData[index++];
                            aRegCfg[ii].reg_stat[ji].errIECIA[1] = BinaryData[index++];
                            aRegCfg[ii].reg_stat[ji].errIECIA[0] = BinaryData[index++];
                            aRegCfg[ii].reg_stat[ji].errTxt = "";
                        }
                    }
                    // All MAX_REG_CMDS records are read; byNrOfRegCmds only limits the description
                    // lookup at the end.
                    byNrOfRegCmds = BinaryData[index++];
                    for (int ii = 0; ii < MAX_REG_CMDS; ii++) {
                        aRegCmds[ii].descr = "";
                        aRegCmds[ii].cmd_descr_index = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;
                        aRegCmds[ii].out_type = BinaryData[index++];
                        aRegCmds[ii].ioa[2] = BinaryData[index++];
                        aRegCmds[ii].ioa[1] = BinaryData[index++];
                        aRegCmds[ii].ioa[0] = BinaryData[index++];
                        aRegCmds[ii].scale = (sbyte)BinaryData[index++];
                        aRegCmds[ii].command = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;
                        if (!(iec_version == (byte)Index.VersionType.iec103)) {
                            // A four-byte big-endian value is scaled down by 10000 with integer
                            // division: 0x000F4240 = 1,000,000 gives 100, and anything below 10000
                            // gives 0. IEC 103 command records lack this field.
                            uint tmp = (((uint)BinaryData[index]) << 24) + (((uint)BinaryData[index + 1]) << 16) + (((uint)BinaryData[index + 2]) << 8) + BinaryData[index + 3];
                            tmp = tmp / 10000;
                            aRegCmds[ii].max = tmp;
                            index += 4;
                        }
                    }
                    // 4 + 45 bytes before the converter error table are skipped.
                    for (int ii = 0; ii < 4; ii++) {
                        byte skip = BinaryData[index++];
                    }
                    for (int ii = 0; ii < 45; ii++) {
                        byte skip = BinaryData[index++];
                    }
                    // Converter error IOAs sit at fixed slots; RemoveAutomaticPoints treats an
                    // all-zero IOA here as unused.
                    for (int ii = (int)ConvError.INDEX_CONV_DEV_OFFLINE; ii < (int)ConvError.INDEX_CONV_CDT_LIMIT_ERR; ii++) {
                        conv_err[ii].errIECIA[2] = BinaryData[index++];
                        conv_err[ii].errIECIA[1] = BinaryData[index++];
                        conv_err[ii].errIECIA[0] = BinaryData[index++];
                        conv_err[ii].errTxt = "";
                    }
                    // 27 bytes lie between the converter error range and the point-limit error
                    // IOA.
                    for (int ii = 0; ii < 27; ii++) {
                        byte skip = BinaryData[index++];
                    }
                    conv_err[(int)ConvError.INDEX_CONV_POINT_LIMIT_ERR].errIECIA[2] = BinaryData[index++];
                    conv_err[(int)ConvError.INDEX_CONV_POINT_LIMIT_ERR].errIECIA[1] = BinaryData[index++];
                    conv_err[(int)ConvError.INDEX_CONV_POINT_LIMIT_ERR].errIECIA[0] = BinaryData[index++];
                    conv_err[(int)ConvError.INDEX_CONV_POINT_LIMIT_ERR].errTxt = "";

                    // wTotalNrOfDataPoints is the used count; the loop below still reads all
                    // MAX_DATA_POINTS records of 36 bytes each.
                    wTotalNrOfDataPoints = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                    index += 2;

                    for (int ii = 0; ii < MAX_DATA_POINTS; ii++) {
                        aDataPoints[ii].data_descr_index = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                        index += 2;

                        aDataPoints[ii].description = "";
                        aDataPoints[ii].obj_type = BinaryData[index++];
                        aDataPoints[ii].type = BinaryData[index++];
                        aDataPoints[ii].ioa[2] = BinaryData[index++];
                        aDataPoints[ii].ioa[1] = BinaryData[index++];
                        aDataPoints[ii].ioa[0] = BinaryData[index++];
                        byte[] tmpArray = new byte[4];
                        Array.Copy(BinaryData, index, tmpArray, 0, 4);
                        // deviat and scale are 4-byte values that ConvertByteToSingle decodes from
                        // a copy of the bytes.
                        aDataPoints[ii].deviat = ConvertByteToSingle(tmpArray);
                        index += 4;

                        Array.Copy(BinaryData, index, tmpArray, 0, 4);
                        aDataPoints[ii].scale = ConvertByteToSingle(tmpArray);
                        index += 4;

                        aDataPoints[ii].offset = BinaryData[index++];
                        // The mask byte becomes a bit number by shifting right until it is zero.
                        // For 0x08 the value reaches zero at jj = 3, so bit = 3. With several bits
                        // set the highest one counts, and 0x00 and 0x01 both give 0.
                        byte tmp2 = BinaryData[index++];
                        for (int jj = 0; jj < 8; jj++) {
                            tmp2 >>= 1;
                            if (tmp2 == 0) {
                                aDataPoints[ii].bit = (byte)jj;
                                break;
                            }
                        }

                        // Same integer scaling by 10000 as the command maximum; the 15 trailing
                        // bytes of each record are skipped.
                        uint tmp1 = (((uint)BinaryData[index]) << 24) + (((uint)BinaryData[index + 1]) << 16) + (((uint)BinaryData[index + 2]) << 8) + BinaryData[index + 3];
                        tmp1 = tmp1 / 10000;
                        aDataPoints[ii].max_value = tmp1;
                        index += 4;
                        for (int jj = 0; jj < 15; jj++) {
                            byte skip = BinaryData[index++];
                        }
                    }
                    // Program fields of reg_compoll devices are stored back to back, 8 bytes per
                    // field, in device order. field_index counts through them in that order, and
                    // the bin32 pass below repeats the same walk.
                    int field_index = 0;
                    for (int ii = 0; ii < 8; ii++) {
                        if (aRegCfg[ii].poll_type == (byte)Index.IECPollType.reg_compoll) {
                            for (int ji = 0; ji < aRegCfg[ii].no_prg_fld; ji++) {
                                // The first two fields of each device are skipped as 8 raw bytes
                                // but still take a slot in aRegPrgFields, so slot numbers stay
                                // aligned with the file.
                                if (ji > 1) {
                                    aRegPrgFields[field_index].byRegDataType = BinaryData[index++];

                                    aRegPrgFields[field_index].pDataPoint = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                                    index += 2;

                                    // p1_index is the 1-based field position within the device:
                                    // field ji = 2 gets 3.
                                    aRegPrgFields[field_index].p1_index = (byte)(ji + 1);
                                    aRegPrgFields[field_index].prg_idx_bin_32 = BinaryData[index++];
                                    // The modulo keeps the word index in the range 0 to
                                    // MaxIdxBin32 - 1.
                                    aRegPrgFields[field_index].prg_idx_bin_32 %= (int)Index.IdxBin32.MaxIdxBin32;
                                    index += 4;

                                    // Float fields copy their settings straight onto the data
                                    // point named by pDataPoint. Bin32 fields are linked later
                                    // from aParBin32, and skip fields need nothing.
                                    switch ((e_reg_p1_data_types)(aRegPrgFields[field_index].byRegDataType)) {
                                        case e_reg_p1_data_types.dt_float_exp:
                                        case e_reg_p1_data_types.dt_float_hex:
                                            aDataPoints[aRegPrgFields[field_index].pDataPoint].p1_reg_data_type = aRegPrgFields[field_index].byRegDataType;
                                            aDataPoints[aRegPrgFields[field_index].pDataPoint].p1_index = aRegPrgFields[field_index].p1_index;
                                            aDataPoints[aRegPrgFields[field_index].pDataPoint].idx_bin_32 = aRegPrgFields[field_index].prg_idx_bin_32;
                                            aDataPoints[aRegPrgFields[field_index].pDataPoint].idx_bit = 0;
                                            break;
                                        case e_reg_p1_data_types.dt_bin32:
                                            break;
                                        case e_reg_p1_data_types.dt_skip_field:
                                            break;
                                    }
                                    field_index++;
                                }
                                else {
                                    index += 8;
                                    field_index++;
                                }
                            }

                        }
                    }
                    // The field table has a fixed size of MAX_REG_PRG_FIELDS slots, so the unused
                    // slots are skipped to reach the command string buffer.
                    if (field_index < MAX_REG_PRG_FIELDS) {
                        index += (MAX_REG_PRG_FIELDS - field_index) * 8;
                    }

                    for (int ii = 0; ii < CMD_STRING_BUFFER_SIZE; ii++) {
                        szRegCmdsStringBuffer[ii] = BinaryData[index++];
                    }
                    // aParBin32 maps device, 32-bit word and bit to a data point index; each entry
                    // is 2 bytes big-endian.
                    for (int ii = 0; ii < (int)Index.IdxBin32.MaxIdxBin32Dev; ii++) {
                        for (int ji = 0; ji < (int)Index.IdxBin32.MaxIdxBin32; ji++) {
                            for (int jj = 0; jj < (int)Index.IdxBin32.MaxIdxBit32; jj++) {
                                aParBin32[ii, ji, jj] = (ushort)((BinaryData[index] << 8) + (BinaryData[index + 1]));
                                index += 2;
                            }
                        }
                    }

                    for (int ii = 0; ii < (int)Index.IdxBin32.MaxIdxBin32Dev; ii++)
                    {
                        for (int ji = 0; ji < (int)Index.IdxBin32.MaxIdxBin32; ji++)
                        {
                            for (int jj = 0; jj < (int)Index.IdxBin32.MaxIdxBit32; jj++)
                            {
                                // MaxParBin32 marks an unused slot; any other value is used
                                // directly as an index into aDataPoints.
                                if (aParBin32[ii, ji, jj] != (ushort)Index.IdxBin32.MaxParBin32)
                                {
                                    aDataPoints[aParBin32[ii, ji, jj]].idx_bit = (byte)jj;
                                    // idx_bin_32 is flattened across devices: device ii, word ji
                                    // gives ii × MaxIdxBin32 + ji, so device 1, word 2 gives
                                    // MaxIdxBin32 + 2.
                                    aDataPoints[aParBin32[ii, ji, jj]].idx_bin_32 = (byte)(1 * (ii * (int)Index.IdxBin32.MaxIdxBin32) + ji);
                                    aDataPoints[aParBin32[ii, ji, jj]].p1_reg_data_type = (byte)e_reg_p1_data_types.dt_bin32;
                                    // field_index restarts at 0, and the program fields are walked
                                    // in the order they were read to find the bin32 field that
                                    // owns this word.
                                    field_index = 0;
                                    for (int ll = 0; ll < (int)Index.IdxBin32.MaxIdxBin32Dev; ll++)
                                    {
                                        if (aRegCfg[ll].poll_type == (byte)Index.IECPollType.reg_compoll)
                                        {
                                            for (int kk = 0; kk < aRegCfg[ll].no_prg_fld; kk++)
                                            {
                                                if (kk > 1)
                                                {
                                                    if (aRegPrgFields[field_index].byRegDataType == (byte)e_reg_p1_data_types.dt_bin32)
                                                    {
                                                        // A bin32 field of device ii matches by its stored word
                                                        // index, and the first match gives the point its p1_index.
                                                        if (ll == ii && aRegPrgFields[field_index].prg_idx_bin_32 == ji)
                                                        {
                                                            aDataPoints[aParBin32[ii, ji, jj]].p1_index = aRegPrgFields[field_index].p1_index;
                                                            // break leaves only the field loop of this device;
                                                            // later devices cannot match because ll must equal
                                                            // ii.
                                                            break;
                                                        }
                                                    }
                                                    field_index++;
                                                }
                                                else
                                                {
                                                    field_index++;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // 6 bytes after the bin32 table are skipped; what remains is the compressed
                    // description trailer.
                    index += 4;
                    index += 2;
                    // data2 takes everything from this offset to the end of the buffer.
                    byte[] data2 = new byte[(BinaryData.GetLength(0) - index)];
                    for (int ii = 0; ii < data2.Length; ii++)
                        data2[ii] = 0xff;
                    // The trailer ends at this text marker if present, otherwise at the first run
                    // of eight 0xff bytes. Resizing to the match position cuts off the mark and
                    // everything after it.
                    byte[] searchMatrix = System.Text.Encoding.UTF8.GetBytes("THISISTHEEND");
                    Array.Copy(BinaryData, index, data2, 0, BinaryData.GetLength(0) - index);
                    int position = ByteIndexOf(data2, searchMatrix, 0);
                    if (!(position == -1)) {
                        Array.Resize(ref data2, position);
                    }
                    else {
                        searchMatrix = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                        position = ByteIndexOf(data2, searchMatrix, 0);
                        if (!(position == -1)) {
                            Array.Resize(ref data2, position);
                        }
                    }

                    // Without either end mark the description step is skipped, and every descr and
                    // description stays empty as set above.
                    if (!(position == -1)) {
                        // Old temp files are deleted first, so a failed write or decompression
                        // cannot pick up files left from an earlier run.
                        if (File.Exists(Path.GetTempPath() + "WinConfig_input.tmp")) File.Delete(Path.GetTempPath() + "WinConfig_input.tmp");
                        if (File.Exists(Path.GetTempPath() + "WinConfig_output.tmp")) File.Delete(Path.GetTempPath() + "WinConfig_output.tmp");
                        try {
                            File.WriteAllBytes(Path.GetTempPath() + "WinConfig_input.tmp", data2);
                        } catch {
                        }
                        try {
                            // decompressFile works file to file; if it throws, the method returns
                            // without an error status and descriptions stay empty.
                            decompressFile(Path.GetTempPath() + "WinConfig_input.tmp", Path.GetTempPath() + "WinConfig_output.tmp");
                        } catch {
                            return;
                        }
                        string tmp_str = "";
                        try {
                            // The decompressed text is read as UTF-16 (Encoding.Unicode) and
                            // re-encoded as UTF-8. Description indexes are byte offsets into this
                            // UTF-8 form, and each string ends at a zero byte. If reading fails,
                            // tmp_str stays empty and any lookup below throws into the outer
                            // catch.
                            tmp_str = File.ReadAllText(Path.GetTempPath() + "WinConfig_output.tmp", System.Text.Encoding.Unicode);
                        }
                        catch (System.Exception ex) {
                            log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " (ReadAllText) >> " + ex.Message, Log.eCategory.Error);
                        }
                        byte[] textStrings = System.Text.Encoding.UTF8.GetBytes(tmp_str);

                        for (int ii = 0; ii < byNrOfRegCmds; ii++)
                        {
                            // 0xFFFF means the command has no description; only the first
                            // byNrOfRegCmds commands are resolved.
                            if (!(aRegCmds[ii].cmd_descr_index == 0xFFFF))
                            {
                                if(textStrings[aRegCmds[ii].cmd_descr_index] == 0) {
                                    aRegCmds[ii].descr = "";
                                }
                                else {
                                    // The string runs from the offset to the next zero byte: a
                                    // start at 5 and a zero at 12 give length 7. If no zero
                                    // follows, FindIndex returns -1, the length turns negative and
                                    // GetString throws into the outer catch.
                                    int index2 = Array.FindIndex(textStrings, aRegCmds[ii].cmd_descr_index, IsZero);
                                    int len = index2 - aRegCmds[ii].cmd_descr_index;
                                    aRegCmds[ii].descr = System.Text.Encoding.UTF8.GetString(textStrings, aRegCmds[ii].cmd_descr_index, len);
                                }
                            }
                        }

                        // Same lookup, applied only to the used data points.
                        for (int ii = 0; ii < wTotalNrOfDataPoints; ii++)
                        {
                            if (!(aDataPoints[ii].data_descr_index == 0xFFFF))
                            {
                                if(textStrings[aDataPoints[ii].data_descr_index] == 0) {
                                    aDataPoints[ii].description = "";
                                }
                                else {
                                    int index2 = Array.FindIndex(textStrings, aDataPoints[ii].data_descr_index, IsZero);
                                    int len = index2 - aDataPoints[ii].data_descr_index;
                                    aDataPoints[ii].description = System.Text.Encoding.UTF8.GetString(textStrings, aDataPoints[ii].data_descr_index, len);
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure, including an index past the end of a short buffer, is logged
                    // and reported through status with the TXT_BIN_FILE_READ text.
                    log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                    status.SetErrorStatus(Texts[(uint)Item.TXT_BIN_FILE_READ].Value);
                }
            }

            /// <summary>
            /// Plain forward search: returns the first position at or after start where find
            /// matches in full, or -1 if there is none. Searching 0xff, 0xff in 0x01, 0xff, 0xff
            /// returns 1. If find is longer than searched the loop never runs and -1 is returned;
            /// any exception, such as a null argument, also returns -1.
            /// </summary>
            private static int ByteIndexOf(byte[] searched, byte[] find, int start) {
                bool found = false;
                try {
                    for (int i = start; i <= searched.Length - find.Length; ++i) {
                        found = true;
                        for (int j = 0; j < find.Length; ++j) {
                            if (find[j] != searched[i + j]) {
                                found = false;
                                break;
                            }
                        }
                        if (found) {
                            return i;
                        }
                    }
                    return -1;
                }
                catch (System.Exception) {
                    return -1;
                }
            }

            /// <summary>
            /// Predicate for Array.FindIndex, used to find the zero byte that ends a description.
            /// </summary>
            private static bool IsZero(byte b) {
                if (b == 0) {
                    return true;
                }
                else {
                    return false;
                }
            }
			
		}
    }
}
