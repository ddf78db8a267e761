/*
 * Compares two configuration XML files loaded through XMLsettings and writes the result into a
 * C1XLBook workbook, one sheet per section, which is then saved to a temporary .xls file and
 * opened. The constructor loads both files, an optional text template for the source board and
 * application, the language file that supplies row labels, the cell styles and the per-application
 * key columns. Compare then walks each section that either file has and hands it to
 * CompareAttributes for key=value sections, CompareTables for row tables matched on key columns,
 * or CompareArrays for plain lists. All three write into the shared workbook with the shared
 * styles and head texts. The first one that fails stops Compare, with the error status already
 * set. Status changes reach callers through the StatusChanged event, which relays the internal
 * TaskStatus.
 */
using System;
using C1.C1Excel;
using PRIDALIN.JalviRel;
using System.Xml;
using System.Collections;
using System.IO;


namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// The workbook is created only in the constructor, so one instance is meant for one Compare
    /// call; calling Compare again adds its sheets to the same workbook instead of starting a new
    /// one.
    /// </summary>
    public class XMLComparer
    {
        /// <summary>
        /// Left column of every sheet. Its Board type and Software application also choose the
        /// template, the key columns and the per-board special cases.
        /// </summary>
        private XMLsettings myXMLSource;
        /// <summary>
        /// Right column of every sheet; it is only read, and its board type is never consulted.
        /// </summary>
        private XMLsettings myXMLTarget;
        /// <summary>
        /// Null when no template file exists for the source board and application. Otherwise each
        /// section's table maps parameter names to label ids in the language file, and it limits
        /// which source keys are listed.
        /// </summary>
        private XMLsettings myXMLtexts;
        /// <summary>
        /// Every Compare* call adds one sheet to this book, except CompareTables when both tables
        /// are empty.
        /// </summary>
        private C1XLBook xlsBook;
        private XLStyle styleHead, styleSubHead;
        /// <summary>
        /// Black text marks values that are the same on both sides.
        /// </summary>
        private XLStyle styleCellHarmonized;
        /// <summary>
        /// Magenta marks a key present on both sides with different values; red marks an entry
        /// found on one side only.
        /// </summary>
        private XLStyle styleCellDifferent, styleCellMissing;
        /// <summary>
        /// Both are set from the source file in the constructor. card drives the "version" and
        /// "descr" skips for TK400, TK509 and TK517, and application drives the IEC103 ioa handling
        /// in GetValueOfTableKey.
        /// </summary>
        private string card = "";
        private string application = "";
        /// <summary>
        /// Localized messages and titles, indexed by number.
        /// </summary>
        private LangItems Texts = null;
        /// <summary>
        /// Root of the language file; labels are found by searching the whole document for an
        /// element whose id attribute matches the id given by the template.
        /// </summary>
        private XmlNode xmlRoot;
        /// <summary>
        /// Each keys_* table maps an application name to a comma-separated list of column names
        /// that identify a row in CompareTables. An application that is not listed yields an empty
        /// key name in Compare.
        /// </summary>
        private Hashtable keys_commands = null;
        private Hashtable keys_datapoints = null;
        private Hashtable keys_errors = null;
        private Hashtable keys_status = null;
        private Hashtable keys_channels = null;
        private Hashtable keys_sendports = null;
        private Hashtable keys_faults = null;
        /// <summary>
        /// Internal progress object; each change it raises is forwarded to statusChangedHandlers by
        /// status_StatusChanged.
        /// </summary>
        private TaskStatus status;
        /// <summary>
        /// Passed as the sender of every relayed status event.
        /// </summary>
        private object source_task;
        private Log log;
        /// <summary>
        /// Column titles for source and target. They start from Texts and are replaced when Compare
        /// receives two '|'-separated parts.
        /// </summary>
        private string head_left = "";
        private string head_right = "";

        //LOCKS-----------------------------
        private object lock_status_event = new object();
        //----------------------------------

        //EVENTS---------------------------------------------------
        private OnStatusChanged statusChangedHandlers;
        public event OnStatusChanged StatusChanged
        {
            add
            {
                lock (lock_status_event) statusChangedHandlers += value;
                // The constructor raises its status before any handler can be added: so that its
                // error reaches the caller, a compare in error hands it on to each handler added.
                if (status != null && status.Status == e_process_status.error)
                    value(source_task, new TaskStatusEventArgs(source_task, e_process_status.error, status.Description));
            }
            // Removal takes the same lock as add and as the relay, so it cannot interleave with a
            // notification in progress.
            remove { lock (lock_status_event) statusChangedHandlers -= value; }
        }

        public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);
        //---------------------------------------------------------

        public XMLComparer(string source_path,string target_path, object task, LangItems texts, Log _log)
        {
            // A failure at any step below is caught at the end of the constructor, which sets the
            // error status and logs it. Fields assigned after the failing step keep their
            // defaults.
            try
            {
                Texts = texts;
                log = _log;  

                source_task = task;
                // The subscription comes before the first status change so that every change
                // passes through status_StatusChanged. No caller can have added a handler yet, so
                // the initializing change reaches no one.
                status = new TaskStatus(task);
                status.StatusChanged += new TaskStatus.OnStatusChanged(status_StatusChanged);
                status.Status = e_process_status.initializing;

                // These are only defaults; Compare overwrites them from its headers argument when
                // that argument has at least two parts.
                head_left = Texts[124].Value;
                head_right = Texts[125].Value;

                // Both files are parsed here with the same Texts and log, so a file that
                // XMLsettings cannot read stops construction in the catch.
                myXMLSource = new XMLsettings(source_path, Texts, log);
                myXMLTarget = new XMLsettings(target_path, Texts, log);

                // Taken from the source file only. A Board without "type" or a Software without
                // "application" makes ToString throw, which sends the constructor into its catch.
                card = myXMLSource.Board["type"].ToString();
                application = myXMLSource.Software["application"].ToString();
                
                // The relative path is resolved against the process working directory. For card
                // "TK400" and application "IEC104" it becomes
                // "../data/templates/TK400/IEC104_texts.xml".
                if (File.Exists("../data/templates/" + card + "/" + application + "_texts.xml"))
                    myXMLtexts = new XMLsettings("../data/templates/" + card + "/" + application + "_texts.xml", Texts, log);
                else
                    myXMLtexts = null;

                xlsBook = new C1XLBook();
                // Empties the new book so that it holds only the sheets added by the compare
                // methods.
                xlsBook.Sheets.Clear();

                // The three cell styles differ only in colour and share thin borders. The two head
                // styles below use medium borders, bold for column heads and italic for sub-heads.
                styleCellHarmonized = new XLStyle(xlsBook);
                styleCellHarmonized.Font = new System.Drawing.Font("Arial", (float)10.0, System.Drawing.FontStyle.Regular);
                styleCellHarmonized.ForeColor = System.Drawing.Color.Black;
                styleCellHarmonized.BorderRight = styleCellHarmonized.BorderLeft = styleCellHarmonized.BorderTop =
                    styleCellHarmonized.BorderBottom = XLLineStyleEnum.Thin;

                styleCellMissing = new XLStyle(xlsBook);
                styleCellMissing.Font = new System.Drawing.Font("Arial", (float)10.0, System.Drawing.FontStyle.Regular);
                styleCellMissing.ForeColor = System.Drawing.Color.Red;
                styleCellMissing.BorderRight = styleCellMissing.BorderLeft = styleCellMissing.BorderTop =
                    styleCellMissing.BorderBottom = XLLineStyleEnum.Thin;

                styleCellDifferent = new XLStyle(xlsBook);
                styleCellDifferent.Font = new System.Drawing.Font("Arial", (float)10.0, System.Drawing.FontStyle.Regular);
                styleCellDifferent.ForeColor = System.Drawing.Color.Magenta;
                styleCellDifferent.BorderRight = styleCellDifferent.BorderLeft = styleCellDifferent.BorderTop =
                    styleCellDifferent.BorderBottom = XLLineStyleEnum.Thin;

                styleHead = new XLStyle(xlsBook);
                styleHead.Font = new System.Drawing.Font("Arial", (float)11.0, System.Drawing.FontStyle.Bold);
                styleHead.ForeColor = System.Drawing.Color.Black;
                styleHead.BorderRight = styleHead.BorderLeft = styleHead.BorderTop =
                    styleHead.BorderBottom = XLLineStyleEnum.Medium;

                styleSubHead = new XLStyle(xlsBook);
                styleSubHead.Font = new System.Drawing.Font("Arial", (float)10.0, System.Drawing.FontStyle.Italic);
                styleSubHead.ForeColor = System.Drawing.Color.Black;
                styleSubHead.BorderRight = styleSubHead.BorderLeft = styleSubHead.BorderTop =
                    styleSubHead.BorderBottom = XLLineStyleEnum.Medium;

                XmlDocument doc = new XmlDocument();
                // The language file is chosen by Texts.langid. The reader is disposed as soon as
                // the document has loaded, since only the DOM is kept.
                using (XmlTextReader r = new XmlTextReader("../data/lang/lang_" + Texts.langid + ".xml"))
                {
                    // With no resolver, DTDs or external entities referenced by the language file
                    // are not fetched while loading.
                    r.XmlResolver = null;
                    doc.Load(r);
                }

                // Kept for the whole life of the object; every label lookup in CompareAttributes
                // and CompareTables runs XPath against it.
                xmlRoot = doc.DocumentElement;

                // Hashtable.Add throws on a repeated key, so an application may appear only once
                // per table; a repeat lands in the catch.
                keys_commands = new Hashtable();
                keys_datapoints = new Hashtable();
                keys_errors = new Hashtable();
                keys_status = new Hashtable();
                keys_channels = new Hashtable();
                keys_faults = new Hashtable();
                keys_sendports = new Hashtable();

                // Multi-column keys are joined by GetValueOfTableKey in this order. A DNP3 command
                // row with obj_idx 5 and out_type 2 gets the key "5,2".
                keys_commands.Add("DNP3", "obj_idx,out_type");
                keys_datapoints.Add("DNP3", "obj_idx,obj_type");
                keys_errors.Add("DNP3", "id");
                keys_status.Add("DNP3", "id");

                keys_commands.Add("IEC101", "ioa");
                keys_datapoints.Add("IEC101", "ioa");
                keys_errors.Add("IEC101", "id");
                keys_status.Add("IEC101", "id");

                keys_commands.Add("IEC103", "ioa");
                // IEC103 data points are identified by three columns. The ioa part is also passed
                // through XMLsettings.SwapHiLo when the application is IEC103.
                keys_datapoints.Add("IEC103", "ioa,iec_type,mea");
                keys_errors.Add("IEC103", "id");
                keys_status.Add("IEC103", "id");

                keys_commands.Add("IEC104", "ioa");
                keys_datapoints.Add("IEC104", "ioa");
                keys_errors.Add("IEC104", "id");
                keys_status.Add("IEC104", "id");

                keys_commands.Add("MODBUS", "address");
                keys_datapoints.Add("MODBUS", "address");
                keys_errors.Add("MODBUS", "id");
                keys_status.Add("MODBUS", "id");

                keys_commands.Add("CSO", "id");
                keys_datapoints.Add("CSO", "id");
                keys_errors.Add("CSO", "id");
                keys_status.Add("CSO", "id");

                // Only these applications have channel keys. Others, such as MODBUS, get an empty
                // key name for the channel sheets.
                keys_channels.Add("IEC103", "tcp_port");
                keys_channels.Add("IEC104", "remote_ip");
                keys_channels.Add("CSO", "tcp_port");

                // Used only for the "faults" sheet, which Compare builds for IEC103 on TK860,
                // TK885, TK885-1 and TK8xx boards.
                keys_faults.Add("IEC103", "channel");

                // C37118 has data point and channel keys but no command, error or status keys.
                keys_datapoints.Add("C37118", "c37_stat_idx,offset");
                keys_channels.Add("C37118", "tcp_port");

                keys_channels.Add("IEC61850", "tcp_port");
                // Used for the "CSE sendports" table; only IEC61850 has an entry.
                keys_sendports.Add("IEC61850", "port");

                keys_commands.Add("SPABUS", "address");
                keys_datapoints.Add("SPABUS", "address");
                keys_errors.Add("SPABUS", "id");
                keys_status.Add("SPABUS", "id");
            }
            catch (Exception e)
            {
                //print an ERROR message!
                status.SetErrorStatus(Texts[126].Value + e.Message);
                // The log line is prefixed with the current method name, taken through reflection.
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error);
            }
        }

        /// <summary>
        /// Builds the whole comparison workbook, one sheet per section, then saves it to a temp
        /// file and opens it. It returns false on the first failed section or on any exception, and
        /// in those cases the failed section or the outer catch sets the error status.
        /// </summary>
        public bool Compare(string headers)
        {
            string software;
            int i_dev, poll_type;
            string[] result;

            try
            {
                // Example: "Left|Right" sets the heads to "Left" and "Right". "a|b|c" uses "a" and
                // "b". A string without '|' keeps the defaults. A null headers throws into the
                // catch.
                string[] restmp = headers.Split(new char[] { '|' });
                if (restmp.Length >= 2 )
                {
                    head_left = restmp[0];
                    head_right = restmp[1];
                }

                // This application name is the lookup key into every keys_* table below.
                software = myXMLSource.Software["application"].ToString();

                // Each section gets a sheet only when at least one file has it; a missing side is
                // shown as a missing note on that sheet. The matching template section, if any,
                // supplies labels and filters the listed keys.
                if (myXMLSource.Info != null || myXMLTarget.Info != null)
                    if (!CompareAttributes("Info", myXMLSource.Info,myXMLTarget.Info, (myXMLtexts==null) ? null : myXMLtexts.Info)) return false;

                if (myXMLSource.Board != null || myXMLTarget.Board != null)
                    if (!CompareAttributes("Board", myXMLSource.Board,myXMLTarget.Board, (myXMLtexts == null) ? null : myXMLtexts.Board)) return false;

                if (myXMLSource.BoardParams != null || myXMLTarget.BoardParams != null)
                    if (!CompareAttributes("Board params", myXMLSource.BoardParams, myXMLTarget.BoardParams, (myXMLtexts == null) ? null : myXMLtexts.BoardParams)) return false;

                if (myXMLSource.Software != null || myXMLTarget.Software != null)
                    if (!CompareAttributes("Software", myXMLSource.Software,myXMLTarget.Software, (myXMLtexts == null) ? null : myXMLtexts.Software)) return false;

                if (myXMLSource.SoftwareDebug != null || myXMLTarget.SoftwareDebug != null)
                    if (!CompareAttributes("Debug", myXMLSource.SoftwareDebug,myXMLTarget.SoftwareDebug, (myXMLtexts == null) ? null : myXMLtexts.SoftwareDebug)) return false;

                // An application with no entry passes an empty key name. Every row then yields the
                // same empty key, so each source row is paired with the first target row.
                if (myXMLSource.ConverterErrors != null || myXMLTarget.ConverterErrors != null)
                    if (!CompareTables("Converter errors", myXMLSource.ConverterErrors, myXMLTarget.ConverterErrors, (myXMLtexts == null) ? null : myXMLtexts.ConverterErrors, (keys_errors[software]!=null ? keys_errors[software].ToString() : ""))) return false;

                if (myXMLSource.TimesyncParams != null || myXMLTarget.TimesyncParams != null)
                    if (!CompareAttributes("Time sync.", myXMLSource.TimesyncParams, myXMLTarget.TimesyncParams, (myXMLtexts == null) ? null : myXMLtexts.TimesyncParams)) return false;


                // The returned list holds the protocols that only the source has. They are skipped
                // below because there is nothing to compare them with.
                result = CompareArrays("Protocols", myXMLSource.Protocols, myXMLTarget.Protocols);

                // Only source protocols are walked, so a protocol that only the target has appears
                // on the Protocols sheet and nowhere else. An absent source list is treated as
                // empty.
                foreach (string prot in myXMLSource.Protocols ?? new string[0])
                {
                    // If CompareArrays failed, result is null and Array.Exists throws, which ends
                    // Compare in its catch.
                    if (Array.Exists(result, delegate(string s) { return s == prot; })) continue;

                    // The outer test checks that either file has the parameter table, and the
                    // inner one that either has an entry for this protocol. A side without that
                    // entry is passed as null and shown as missing.
                    if (myXMLSource.ProtocolsParams != null || myXMLTarget.ProtocolsParams != null)
                        if (myXMLSource.ProtocolsParams?[prot] != null || myXMLTarget.ProtocolsParams?[prot] != null)
                            if (!CompareAttributes("Protocol " + prot + " params", (Hashtable)myXMLSource.ProtocolsParams?[prot], (Hashtable)myXMLTarget.ProtocolsParams?[prot], (myXMLtexts == null) ? null : (Hashtable)myXMLtexts.ProtocolsParams[prot])) return false;

                    if (myXMLSource.ProtocolsKeepAlive != null || myXMLTarget.ProtocolsKeepAlive != null)
                        if (myXMLSource.ProtocolsKeepAlive?[prot] != null || myXMLTarget.ProtocolsKeepAlive?[prot] != null)
                            if (!CompareAttributes("Protocol " + prot + " keepalive", (Hashtable)myXMLSource.ProtocolsKeepAlive?[prot], (Hashtable)myXMLTarget.ProtocolsKeepAlive?[prot], (myXMLtexts == null) ? null : (Hashtable)myXMLtexts.ProtocolsKeepAlive[prot])) return false;

                    if (myXMLSource.ProtocolsTCPParams != null || myXMLTarget.ProtocolsTCPParams != null)
                        if (myXMLSource.ProtocolsTCPParams?[prot] != null || myXMLTarget.ProtocolsTCPParams?[prot] != null)
                            if (!CompareAttributes("Protocol " + prot + " tcp", (Hashtable)myXMLSource.ProtocolsTCPParams?[prot], (Hashtable)myXMLTarget.ProtocolsTCPParams?[prot], (myXMLtexts == null) ? null : (Hashtable)myXMLtexts.ProtocolsTCPParams[prot])) return false;

                    // A null result from CompareArrays means its sheet failed and its error status
                    // is already set, so Compare stops here.
                    if (myXMLSource.ProtocolsRemoteIPs != null || myXMLTarget.ProtocolsRemoteIPs != null)
                        if ((string[])myXMLSource.ProtocolsRemoteIPs?[prot] != null || (string[])myXMLTarget.ProtocolsRemoteIPs?[prot] != null)
                            if (CompareArrays("Protocol " + prot + " rem. IPs", (string[])myXMLSource.ProtocolsRemoteIPs?[prot], (string[])myXMLTarget.ProtocolsRemoteIPs?[prot]) == null) return false;
                }

                // Rows are matched on the application's channel key. For IEC104 that is remote_ip,
                // so channels are paired by remote address rather than by position.
                if (myXMLSource.IEC104Channels != null || myXMLTarget.IEC104Channels != null)
                    if (!CompareTables("Protocol IEC104 channels", myXMLSource.IEC104Channels, myXMLTarget.IEC104Channels, (myXMLtexts == null) ? null : myXMLtexts.IEC104Channels, (keys_channels[software] != null ? keys_channels[software].ToString() : ""))) return false;

                if (myXMLSource.FileTransfer != null || myXMLTarget.FileTransfer != null)
                    if (!CompareAttributes("FileTransfer", myXMLSource.FileTransfer,myXMLTarget.FileTransfer, (myXMLtexts == null) ? null : myXMLtexts.FileTransfer)) return false;

                if (myXMLSource.ReciFiles != null || myXMLTarget.ReciFiles != null)
                    if (!CompareAttributes("ReciFiles", myXMLSource.ReciFiles,myXMLTarget.ReciFiles, (myXMLtexts == null) ? null : myXMLtexts.ReciFiles)) return false;

                if (myXMLSource.EorDFiles != null || myXMLTarget.EorDFiles != null)
                    if (!CompareAttributes("EorDFiles", myXMLSource.EorDFiles,myXMLTarget.EorDFiles, (myXMLtexts == null) ? null : myXMLtexts.EorDFiles)) return false;

                if (myXMLSource.CmdOrigin != null || myXMLTarget.CmdOrigin != null)
                    if (!CompareAttributes("Commands origin", myXMLSource.CmdOrigin, myXMLTarget.CmdOrigin, (myXMLtexts == null) ? null : myXMLtexts.CmdOrigin)) return false;

                if (myXMLSource.Adapters != null || myXMLTarget.Adapters != null)
                    if (!CompareAttributes("Adapters", myXMLSource.Adapters, myXMLTarget.Adapters, (myXMLtexts == null) ? null : myXMLtexts.Adapters)) return false;

                // Uses the same keys_channels entry as the IEC104 channels, for example tcp_port
                // for CSO and IEC103.
                if (myXMLSource.CSChannels != null || myXMLTarget.CSChannels != null)
                    if (!CompareTables("Comserver channels", myXMLSource.CSChannels, myXMLTarget.CSChannels, (myXMLtexts == null) ? null : myXMLtexts.CSChannels, (keys_channels[software] != null ? keys_channels[software].ToString() : ""))) return false;

                if (myXMLSource.CSlogging != null || myXMLTarget.CSlogging != null)
                    if (!CompareAttributes("Comserver logging", myXMLSource.CSlogging,myXMLTarget.CSlogging, (myXMLtexts == null) ? null : myXMLtexts.CSlogging)) return false;

                if (myXMLSource.CScontroller != null || myXMLTarget.CScontroller != null)
                    if (!CompareAttributes("Comserver controller", myXMLSource.CScontroller,myXMLTarget.CScontroller, (myXMLtexts == null) ? null : myXMLtexts.CScontroller)) return false;

                if (myXMLSource.Trg != null || myXMLTarget.Trg != null)
                    if (!CompareAttributes("trigger params", myXMLSource.Trg,myXMLTarget.Trg, (myXMLtexts == null) ? null : myXMLtexts.Trg)) return false;

                if (myXMLSource.Trgdevice != null || myXMLTarget.Trgdevice != null)
                    if (!CompareAttributes("trigger device", myXMLSource.Trgdevice,myXMLTarget.Trgdevice, (myXMLtexts == null) ? null : myXMLtexts.Trgdevice)) return false;

                if (myXMLSource.Trglogging != null || myXMLTarget.Trglogging != null)
                    if (!CompareAttributes("trigger logging", myXMLSource.Trglogging,myXMLTarget.Trglogging, (myXMLtexts == null) ? null : myXMLtexts.Trglogging)) return false;

                if (myXMLSource.Trgtiming != null || myXMLTarget.Trgtiming != null)
                    if (!CompareAttributes("trigger timing", myXMLSource.Trgtiming,myXMLTarget.Trgtiming, (myXMLtexts == null) ? null : myXMLtexts.Trgtiming)) return false;

                if (myXMLSource.Trggoose != null || myXMLTarget.Trggoose != null)
                    if (!CompareAttributes("trigger goose", myXMLSource.Trggoose,myXMLTarget.Trggoose, (myXMLtexts == null) ? null : myXMLtexts.Trggoose)) return false;

                if (myXMLSource.CSE != null || myXMLTarget.CSE != null)
                    if (!CompareAttributes("CSE params", myXMLSource.CSE,myXMLTarget.CSE, (myXMLtexts == null) ? null : myXMLtexts.CSE)) return false;

                if (myXMLSource.CSEdevice != null || myXMLTarget.CSEdevice != null)
                    if (!CompareAttributes("CSE device", myXMLSource.CSEdevice,myXMLTarget.CSEdevice, (myXMLtexts == null) ? null : myXMLtexts.CSEdevice)) return false;

                if (myXMLSource.CSElogging != null || myXMLTarget.CSElogging != null)
                    if (!CompareAttributes("CSE logging", myXMLSource.CSElogging,myXMLTarget.CSElogging, (myXMLtexts == null) ? null : myXMLtexts.CSElogging)) return false;

                if (myXMLSource.CSElistenport != null || myXMLTarget.CSElistenport != null)
                    if (!CompareAttributes("CSE listenport", myXMLSource.CSElistenport,myXMLTarget.CSElistenport, (myXMLtexts == null) ? null : myXMLtexts.CSElistenport)) return false;

                // Sendport rows are matched on "port" for IEC61850; other applications get an
                // empty key name.
                if (myXMLSource.CSEsendports != null || myXMLTarget.CSEsendports != null)
                    if (!CompareTables("CSE sendports", myXMLSource.CSEsendports, myXMLTarget.CSEsendports, (myXMLtexts == null) ? null : myXMLtexts.CSEsendports, (keys_sendports[software] != null ? keys_sendports[software].ToString() : ""))) return false;

                if (myXMLSource.DCF77 != null || myXMLTarget.DCF77 != null)
                    if (!CompareAttributes("DCF77 params", myXMLSource.DCF77, myXMLTarget.DCF77, (myXMLtexts == null) ? null : myXMLtexts.DCF77)) return false;

                if (myXMLSource.DCF77device != null || myXMLTarget.DCF77device != null)
                    if (!CompareAttributes("DCF77 device", myXMLSource.DCF77device, myXMLTarget.DCF77device, (myXMLtexts == null) ? null : myXMLtexts.DCF77device)) return false;

                if (myXMLSource.DCF77logging != null || myXMLTarget.DCF77logging != null)
                    if (!CompareAttributes("DCF77 logging", myXMLSource.DCF77logging, myXMLTarget.DCF77logging, (myXMLtexts == null) ? null : myXMLtexts.DCF77logging)) return false;

                if (myXMLSource.CommonDevicesParams != null || myXMLTarget.CommonDevicesParams != null)
                    if (!CompareAttributes("Devices params", myXMLSource.CommonDevicesParams,myXMLTarget.CommonDevicesParams, (myXMLtexts == null) ? null : myXMLtexts.CommonDevicesParams)) return false;


                // Unlike most sections, both lists must exist and the source must have at least
                // one command. Labels come from the template's first device entry "A:0", which is
                // also used for every device below.
                if (myXMLSource.DevicesCommands != null && myXMLTarget.DevicesCommands != null && myXMLSource.DevicesCommands.Length > 0)
                    if (!CompareTables("Commands unassigned", myXMLSource.DevicesCommands,myXMLTarget.DevicesCommands, (myXMLtexts == null) ? null : (Hashtable[])myXMLtexts.DevicesCollatedCommands["A:0"], 
                        (keys_commands[software] != null ? keys_commands[software].ToString() : ""))) return false;

                if (myXMLSource.PMUs != null || myXMLTarget.PMUs != null)
                {
                    // Like Protocols, the result lists source-only PMUs, which get no parameter
                    // sheet; PMUs found only in the target appear on the PMUs sheet alone.
                    result = CompareArrays("PMUs", myXMLSource.PMUs, myXMLTarget.PMUs);

                    foreach (string pmu in myXMLSource.PMUs ?? new string[0])
                    {
                        if (Array.Exists(result, delegate(string s) { return s == pmu; })) continue;

                        // A parameter sheet is built only when both files have parameters for this
                        // PMU. The sheet title trims the PMU name.
                        if (myXMLSource.PMUsParams != null && myXMLTarget.PMUsParams != null && myXMLSource.PMUsParams[pmu] != null && myXMLTarget.PMUsParams[pmu] != null)
                            if (!CompareAttributes("PMU " + pmu.Trim() + " params", (Hashtable)myXMLSource.PMUsParams[pmu], (Hashtable)myXMLTarget.PMUsParams[pmu], (myXMLtexts == null) ? null : (Hashtable)myXMLtexts.PMUsParams["101"]))
                                return false;
                    }
                }

                // Per-device comparison needs both device lists; if either is missing, no device
                // sheets are written at all.
                if (myXMLSource.Devices != null && myXMLTarget.Devices != null)
                {
                    if (myXMLSource.DevicesAttribs != null || myXMLTarget.DevicesAttribs != null)
                        if (!CompareAttributes("Devices Attributes", myXMLSource.DevicesAttribs,myXMLTarget.DevicesAttribs, (myXMLtexts == null) ? null : myXMLtexts.DevicesAttribs)) return false;

                    // The returned list holds devices that only the source has; they are skipped
                    // in the loop below.
                    result = CompareArrays("Devices", myXMLSource.Devices, myXMLTarget.Devices);

                    // i_dev is the position of the device in the source device list. Each per-device
                    // table is looked up as id + position in its own file, so the first device "A:"
                    // is found as "A:0". i_dev is incremented even for devices that are skipped, so a
                    // device that exists only in the source still uses up its index.
                    i_dev = 0;

                    foreach (string device in myXMLSource.Devices)
                    {
                        // A skipped device advances i_dev too, so later devices keep their index.
                        if (Array.Exists(result, delegate(string s) { return s == device; })) { i_dev++; continue; }
                        // The target side is keyed by the device's position in the target list.
                        // Example: source ["A:", "B:"] and target ["B:"]; "A:" is skipped, then
                        // "B:" is read from the source as "B:1" and from the target as "B:0". A
                        // skipped device is never looked up here, so IndexOf always finds the
                        // device. A name repeated in the target maps to its first position.
                        string target_key = device + Array.IndexOf(myXMLTarget.Devices, device).ToString();

                        // -1 means no poll type is known. The status sheet below is built only
                        // when poll_type is 0.
                        poll_type = -1;

                        if (myXMLSource.DevicesParams != null && myXMLTarget.DevicesParams != null && myXMLSource.DevicesParams[device + i_dev.ToString()] != null)
                        {
                            if (myXMLSource.Board["type"].ToString() == "TK400" || myXMLSource.Board["type"].ToString() == "TK517" || myXMLSource.Board["type"].ToString() == "TK509")
                            {
                                try
                                {
                                    // A missing poll_type key gives Convert.ToInt32(null), which
                                    // is 0. A value that is not a number throws, and the empty
                                    // catch leaves -1.
                                    poll_type = Convert.ToInt32(((Hashtable)myXMLSource.DevicesParams[device + i_dev.ToString()])["poll_type"]);
                                }
                                catch { }
                            }

                            // Sheet titles are numbered from 1 and drop the colon. Device "A:" at
                            // i_dev 0 gives "1. device A params".
                            if (myXMLTarget.DevicesParams[target_key] != null)
                                if (!CompareAttributes(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " params", (Hashtable)myXMLSource.DevicesParams[device + i_dev.ToString()], (Hashtable)myXMLTarget.DevicesParams[target_key], (myXMLtexts == null) ? null : (Hashtable)myXMLtexts.DevicesParams["A:0"])) return false;
                        }

                        // Data point rows are matched on the application's keys_datapoints
                        // columns. The poll_type passed here does not change how the table is
                        // compared.
                        if (myXMLSource.DevicesDatapoints != null && myXMLTarget.DevicesDatapoints != null && myXMLSource.DevicesDatapoints[device + i_dev.ToString()] != null && myXMLTarget.DevicesDatapoints[target_key] != null)
                            if (!CompareTables(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " indications", (Hashtable[])myXMLSource.DevicesDatapoints[device + i_dev.ToString()], (Hashtable[])myXMLTarget.DevicesDatapoints[target_key], (myXMLtexts == null) ? null : (Hashtable[])myXMLtexts.DevicesDatapoints["A:0"], (keys_datapoints[software] != null ? keys_datapoints[software].ToString() : ""), poll_type)) return false;

                        if (myXMLSource.DevicesCollatedCommands != null && myXMLTarget.DevicesCollatedCommands != null && myXMLSource.DevicesCollatedCommands[device + i_dev.ToString()] != null && myXMLTarget.DevicesCollatedCommands[target_key] != null)
                            if (!CompareTables(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " commands", (Hashtable[])myXMLSource.DevicesCollatedCommands[device + i_dev.ToString()], (Hashtable[])myXMLTarget.DevicesCollatedCommands[target_key], (myXMLtexts == null) ? null : (Hashtable[])myXMLtexts.DevicesCollatedCommands["A:0"], (keys_commands[software] != null ? keys_commands[software].ToString() : ""))) return false;

                        // The if/else below is the body of this test, so nothing is compared
                        // unless both files have the error table for this device.
                        if (myXMLSource.DevicesErrors != null && myXMLTarget.DevicesErrors != null && myXMLSource.DevicesErrors[device + i_dev.ToString()] != null && myXMLTarget.DevicesErrors[target_key] != null)

                            if ((myXMLSource.Board["type"].ToString() == "TK860" || myXMLSource.Board["type"].ToString() == "TK885" || myXMLSource.Board["type"].ToString() == "TK885-1" || myXMLSource.Board["type"].ToString() == "TK8xx") && myXMLSource.Software["application"].ToString() == "IEC103")
                            {
                                // The sheet title contains "faults", and its rows are matched on
                                // the "channel" column from keys_faults.
                                if (!CompareTables(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " faults", (Hashtable[])myXMLSource.DevicesErrors[device + i_dev.ToString()], (Hashtable[])myXMLTarget.DevicesErrors[target_key], (myXMLtexts == null) ? null : (Hashtable[])myXMLtexts.DevicesErrors["A:0"], (keys_faults[software] != null ? keys_faults[software].ToString() : ""))) return false;
                            }
                            else
                            {
                                // For every other board, or for DNP3, or for a poll type other
                                // than 0, the error table is not shown. The word "status" in the
                                // title makes CompareTables skip the "descr" column for TK400,
                                // TK509 and TK517.
                                if ((myXMLSource.Board["type"].ToString() == "TK400" || myXMLSource.Board["type"].ToString() == "TK517" || myXMLSource.Board["type"].ToString() == "TK509") && myXMLSource.Software["application"].ToString() != "DNP3" && poll_type == 0)
                                    if (!CompareTables(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " status", (Hashtable[])myXMLSource.DevicesErrors[device + i_dev.ToString()], (Hashtable[])myXMLTarget.DevicesErrors[target_key], (myXMLtexts == null) ? null : (Hashtable[])myXMLtexts.DevicesErrors["A:0"], (keys_status[software] != null ? keys_status[software].ToString() : ""))) return false;
                            }

                        // Reached for every device that was not skipped, so i_dev stays equal to
                        // the device's position in the source list.
                        i_dev++;
                    }
                }

                foreach (XLSheet sheet in xlsBook.Sheets)
                {
                    // Column widths are set only after all sheets are filled, so they fit the
                    // final contents.
                    XMLsettings.AutoSizeColumns(sheet, xlsBook);
                }

                // The file name is made unique in the temp folder, so an earlier comparison that
                // is still open is not overwritten.
                string tempfilename = XMLsettings.GetUniqueFilename( Path.GetTempPath() + "winconfig_compare.xls");
                
                xlsBook.Save(tempfilename);

                // If no program is registered for .xls, the open fails; that is only logged and
                // the saved comparison stands.
                try { System.Diagnostics.Process.Start(tempfilename); }
                catch (Exception e) { log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error); }

                // Reached only when every section succeeded. Setting it raises the completed event
                // through status_StatusChanged.
                status.Status = e_process_status.completed;
                return true;
            }
            catch (Exception e)
            {
                //print an ERROR message!
                status.SetErrorStatus(Texts[127].Value + e.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name +" >> " + e.Message, Log.eCategory.error);
                return false;
            }
        }

        /// <summary>
        /// Lists source entries next to target entries. Matches are paired on one row, and entries
        /// found on one side only go in red with the other cell blank. It returns the source
        /// entries missing from the target, which callers use to skip them. On an exception it
        /// returns null: Compare then returns false for the remote IPs, and elsewhere
        /// Array.Exists(null, ...) throws into Compare's catch.
        /// </summary>
        private string[] CompareArrays(string sheet_name, string[] source, string[] target)
        {
            try
            {
                // Unlike the other two methods, this sheet has no label column: the source goes in
                // column 0 and the target in column 1.
                XLSheet sheet = xlsBook.Sheets.Add(sheet_name);
                XLCell cell;

                string[] result = new string[] { };
                // A list that one file does not have is compared as an empty one.
                if (source == null) source = new string[] { };
                if (target == null) target = new string[] { };

                // Row 0 holds the two heads. sheet[row++, 1] uses the row before moving on, so
                // both cells of a pair share one row.
                int row = 0;
                cell = sheet[row, 0];
                cell.Value = head_left;
                cell.Style = styleHead;

                cell = sheet[row++, 1];
                cell.Value = head_right;
                cell.Style = styleHead;

                // Example: source [A, B] and target [B, C] give the rows A|"" in red, B|B in black
                // and ""|C in red, and the method returns ["A"].
                foreach (string ss in source)
                {
                    bool found = false;

                    // Target entries are not used up by a match. With source [A, A] and target
                    // [A], both source copies show as matched.
                    foreach (string st in target)
                    {
                        if (ss == st)
                        {
                            found = true;
                            cell = sheet[row, 0];
                            cell.Value = ss;
                            cell.Style = styleCellHarmonized;
                            cell = sheet[row++, 1];
                            cell.Value = st;
                            cell.Style = styleCellHarmonized;
                            break;
                        }
                    }

                    if (!found)
                    {
                        cell = sheet[row, 0];
                        cell.Value = ss;
                        cell.Style = styleCellMissing;

                        // The array grows by one per missing entry, so the caller receives the
                        // source-only names in source order.
                        Array.Resize(ref result, result.Length + 1);
                        result[result.Length - 1] = ss;
                        cell = sheet[row++, 1];
                        cell.Value = "";
                        cell.Style = styleCellMissing;
                    }
                }

                // Second pass: target entries that no source entry equals are added after all
                // source rows, with an empty left cell.
                foreach (string st in target)
                {
                    bool found = false;
                    foreach (string ss in source)
                    {
                        if (st == ss)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        cell = sheet[row, 0];
                        cell.Value = "";
                        cell.Style = styleCellMissing;
                        cell = sheet[row++, 1];
                        cell.Value = st;
                        cell.Style = styleCellMissing;
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                status.SetErrorStatus(Texts[127].Value + e.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error);
                return null;
            }
        }

        /// <summary>
        /// Builds a three-column sheet: column 0 holds the label from the language file, column 1
        /// source key=value, and column 2 target key=value. Source keys are walked first and paired
        /// by key name with the target; keys found only in the target follow. Rows come in
        /// Hashtable enumeration order, not in file order. Returns false after setting the error
        /// status if anything throws.
        /// </summary>
        private bool CompareAttributes(string sheet_name, Hashtable source, Hashtable target, Hashtable texts)
        {
            try
            {
                XLSheet sheet = xlsBook.Sheets.Add(sheet_name);
                XLCell cell;
                XmlNode node=null;

                int row = 0; String s;
                cell = sheet[row, 1];
                cell.Value = head_left;
                cell.Style = styleHead;

                cell = sheet[row++, 2];
                cell.Value = head_right;
                cell.Style = styleHead;

                // Example: with both sides null, the source note goes to row 1 and row becomes 2.
                // The target test then steps back to row 1, so both notes share a row. With only
                // the target null, its note is written on row 1 directly.
                if (source == null)
                {
                    cell = sheet[row++, 1];
                    cell.Value = Texts[128].Value;
                    cell.Style = styleCellMissing;
                }

                if (target == null)
                {
                    if (row == 2)
                        row--;
                    cell = sheet[row++, 2];
                    cell.Value = Texts[128].Value; ;
                    cell.Style = styleCellMissing;
                }

                /******************MAIN LOOP************************/
                if (source != null)
                {
                    /**************SOURCE LOOP***********/
                    foreach (DictionaryEntry source_item in source)
                    {
                        // With a template, source keys that it does not list get no row at all,
                        // even when their values differ. Keys found only in the target are not
                        // filtered this way.
                        if ((texts != null && !texts.ContainsKey(source_item.Key))) continue;

                        bool found = false;
                        if (target != null)
                        {
                            /*************TARGET LOOP********/
                           foreach (DictionaryEntry target_item in target)
                           {
                               // Keys are compared through ToString, so a match needs the same
                               // text in both tables.
                               if (target_item.Key.ToString() == source_item.Key.ToString())
                               {
                                   found = true;

                                   // On these boards the "version" key of the Board and Software
                                   // sheets gets no row. Because found is already true, it is not
                                   // reported as missing either. The checks depend on the exact
                                   // sheet titles "Board" and "Software" passed by Compare.
                                   if ((card == "TK400" || card == "TK509" || card == "TK517") && source_item.Key.ToString() == "version" && sheet_name == "Board") continue;
                                   if ((card == "TK400" || card == "TK509" || card == "TK517") && source_item.Key.ToString() == "version" && sheet_name == "Software") continue;

                                   //Add text from XML resource corresponding to param name
                                   cell = sheet[row, 0];
                                   node = null;
                                   // The template maps the key to an id, and the label is the text
                                   // attribute of the element with that id. A key without a
                                   // template entry, or a failed lookup, leaves the label blank.
                                   if (texts != null) try { node = xmlRoot.SelectSingleNode("//*[@id='" + texts[source_item.Key].ToString() + "']/@text"); }
                                       catch { }
                                   if (node == null) cell.Value = "";
                                   if (node != null) cell.Value = node.Value;
                                   cell.Style = styleCellHarmonized;

                                   // Values are compared as text. Example: "baud=9600" against
                                   // "baud=19200" gives a magenta row.
                                   if (target_item.Value.ToString() == source_item.Value.ToString())
                                   {
                                       cell = sheet[row, 1];
                                       cell.Value = source_item.Key.ToString() + "=" + source_item.Value.ToString();
                                       cell.Style = styleCellHarmonized;

                                       cell = sheet[row++, 2];
                                       cell.Value = target_item.Key.ToString() + "=" + target_item.Value.ToString();
                                       cell.Style = styleCellHarmonized;
                                   }
                                   else
                                   {
                                       cell = sheet[row, 1];
                                       cell.Value = source_item.Key.ToString() + "=" + source_item.Value.ToString();
                                       cell.Style = styleCellDifferent;

                                       cell = sheet[row++, 2];
                                       cell.Value = target_item.Key.ToString() + "=" + target_item.Value.ToString(); ;
                                       cell.Style = styleCellDifferent;
                                   }

                                   break;
                               }
                           }
                           /*************TARGET LOOP********/
                        }

                        // A source key absent from the target gets a label, a red source cell and
                        // an empty red target cell.
                        if (!found)
                        {
                        //Add text from XML resource corresponding to param name
                        cell = sheet[row, 0];
                        node = null;
                        if (texts != null) try { node = xmlRoot.SelectSingleNode("//*[@id='" + texts[source_item.Key].ToString() + "']/@text"); }
                            catch { }
                        if (node == null) cell.Value = "";
                        if (node != null) cell.Value = node.Value;
                        cell.Style = styleCellHarmonized;

                           cell = sheet[row, 1];
                           cell.Value = source_item.Key.ToString() + "=" + source_item.Value.ToString();
                           cell.Style = styleCellMissing;

                           cell = sheet[row++, 2];
                           cell.Value = "";
                           cell.Style = styleCellMissing;
                        }
                    }
                    /**************SOURCE LOOP***********/
                }

                // Second pass: each target key without a same-named source key gets a row with an
                // empty red source cell. This pass writes no label.
                if (target != null)
                {
                    /**************TARGET LOOP***********/
                    foreach (DictionaryEntry target_item in target)
                    {
                        bool found = false;

                        if (source != null)
                        {
                            /*************SOURCE LOOP********/
                            foreach (DictionaryEntry source_item in source)
                            {
                                if (source_item.Key.ToString() == target_item.Key.ToString())
                                {
                                    found = true;
                                    break;
                                }
                            }
                            /*************SOURCE LOOP********/
                        }

                        if (!found)
                        {
                            // The same "version" exemption as in the source pass, so a version key
                            // present only in the target is not listed.
                            if ((card == "TK400" || card == "TK509" || card == "TK517") && target_item.Key.ToString() == "version" && sheet_name == "Board") continue;
                            if ((card == "TK400" || card == "TK509" || card == "TK517") && target_item.Key.ToString() == "version" && sheet_name == "Software") continue;

                            cell = sheet[row, 1];
                            cell.Value = "";
                            cell.Style = styleCellMissing;

                            cell = sheet[row++, 2];
                            cell.Value = target_item.Key.ToString() + "=" + target_item.Value.ToString();
                            cell.Style = styleCellMissing;
                        }
                    }
                    /**************TARGET LOOP***********/
                }
                /******************MAIN LOOP************************/

                return true;
            }
            catch (Exception e)
            {
                status.SetErrorStatus(Texts[127].Value + e.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error);
                return false;
            }
        }

        private bool CompareTables(string sheet_name, Hashtable[] source, Hashtable[] target, Hashtable[] texts, string key_name) 
        {
            // Passes -1 as poll_type; the six-argument overload does not use that value when
            // comparing.
            return CompareTables(sheet_name, source, target, texts, key_name, -1);
        }

        /// <summary>
        /// Writes up to three blocks under one header row. The structure block lists the column
        /// names from the first row of each side. The key block pairs rows by the value of
        /// key_name. The value block shows, for each paired row, only the columns whose values
        /// differ. Returns false after setting the error status if anything throws.
        /// </summary>
        private bool CompareTables(string sheet_name, Hashtable[] source, Hashtable[] target, Hashtable[] texts, string key_name, int poll_type)
        {
            try
            {
                // When both sides have no rows, the sheet is not created and the call counts as
                // success.
                if ( ((source==null || source.Length==0) && (target==null || target.Length==0))) return true;

                XLSheet sheet = xlsBook.Sheets.Add(sheet_name);
                XLCell cell;
                string[] result = new string[] { };

                XmlNode node = null;

                int row = 0;
                cell = sheet[row, 1];
                cell.Value = head_left;
                cell.Style = styleHead;

                cell = sheet[row++, 2];
                cell.Value = head_right;
                cell.Style = styleHead;

                // The same row-sharing rule as in CompareAttributes: when both sides would need a
                // missing note, both notes share row 1.
                if (source == null || source.Length == 0)
                {
                    cell = sheet[row++, 1];
                    cell.Value = Texts[128].Value;
                    cell.Style = styleCellMissing;
                }

                if (target == null || target.Length == 0)
                {
                    if (row == 2)
                        row--;
                    cell = sheet[row++, 2];
                    cell.Value = Texts[128].Value;
                    cell.Style = styleCellMissing;
                }

                // col is the column for the sub-head titles: 1 when the source has rows, otherwise
                // 2. The early return above means at least one side has rows here.
                int col = 0;
                if (source == null || source.Length == 0)
                {
                    if (target == null || target.Length == 0) { }
                    else
                        col = 2;
                }
                else col = 1;

                if (col != 0)
                {
                    cell = sheet[row++, col];
                    cell.Value = "structure";

                    cell.Value = Texts[129].Value;
                    cell.Style = styleSubHead;
                    // Only the first row of each side defines the structure, so a column that
                    // appears only in later rows is not listed in this block.
                    if (source != null && source.Length > 0)
                        foreach (DictionaryEntry source_entry in source[0])
                        {
                            // As in CompareAttributes, a template that lacks a column name hides
                            // that source column in this block. The value block further down does
                            // not apply this filter.
                            if (texts != null && texts.Length > 0 && texts[0] != null && !texts[0].ContainsKey(source_entry.Key)) continue;


                            bool found = false;
                            if (target != null && target.Length > 0)
                                foreach (DictionaryEntry target_entry in target[0])
                                {
                                    if (target_entry.Key.ToString() == source_entry.Key.ToString())
                                    {
                                        found = true;

                                        //Add text from XML resource corresponding to table param name
                                        cell = sheet[row, 0];
                                        node = null;
                                        // The label comes from the template's first row. A missing
                                        // entry or a failed lookup leaves the label blank.
                                        if (texts != null) if (texts.Length > 0) if (texts[0] != null) try { node = xmlRoot.SelectSingleNode("//*[@id='" + texts[0][source_entry.Key].ToString() + "']/@text"); }
                                                    catch { }
                                        if (node == null) cell.Value = "";
                                        if (node != null) cell.Value = node.Value;
                                        cell.Style = styleCellHarmonized;

                                        cell = sheet[row, 1];
                                        cell.Value = source_entry.Key.ToString();
                                        cell.Style = styleCellHarmonized;

                                        cell = sheet[row++, 2];
                                        cell.Value = target_entry.Key.ToString();
                                        cell.Style = styleCellHarmonized;

                                        break;
                                    }
                                }

                            if (!found)
                            {
                                //Add text from XML resource corresponding to table param name
                                cell = sheet[row, 0];
                                node = null;
                                if (texts != null) if(texts.Length > 0) if (texts[0] != null) try { node = xmlRoot.SelectSingleNode("//*[@id='" + texts[0][source_entry.Key].ToString() + "']/@text"); }
                                            catch { }
                                if (node == null) cell.Value = "";
                                if (node != null) cell.Value = node.Value;
                                cell.Style = styleCellHarmonized;

                                cell = sheet[row, 1];
                                cell.Value = source_entry.Key.ToString();
                                cell.Style = styleCellMissing;

                                cell = sheet[row++, 2];
                                cell.Value = "";
                                cell.Style = styleCellMissing;
                            }
                        }

                    // Column names that only the target's first row has are listed with an empty
                    // red source cell.
                    if (target != null && target.Length > 0)
                        foreach (DictionaryEntry target_entry in target[0])
                        {
                            bool found = false;

                            if (source != null && source.Length > 0)
                            {
                                foreach (DictionaryEntry source_entry in source[0])
                                {
                                    if (source_entry.Key.ToString() == target_entry.Key.ToString())
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            if (!found)
                            {
                                cell = sheet[row, 1];
                                cell.Value = "";
                                cell.Style = styleCellMissing;

                                cell = sheet[row++, 2];
                                cell.Value = target_entry.Key.ToString();
                                cell.Style = styleCellMissing;
                            }
                        }

                    cell = sheet[row++, col];
                    // The sub-head shows the key columns in brackets, for example "[ioa]" for
                    // IEC104 data points.
                    cell.Value = Texts[130].Value + " [" + key_name + "]";
                    cell.Style = styleSubHead;

                    if (source != null)
                        for (int ks = 0; ks < source.Length; ks++)
                        {
                            bool found = false;
                            // Each source row is paired with the first target row that has the
                            // same key string. Rows that lack the key columns yield an empty key,
                            // so all such rows pair with one another.
                            string kval_s = GetValueOfTableKey(source[ks], key_name);

                            if (target != null)
                                for (int kt = 0; kt < target.Length; kt++)
                                {
                                    if (GetValueOfTableKey(target[kt], key_name) == kval_s)
                                    {
                                        found = true;
                                        cell = sheet[row, 1];
                                        cell.Value = kval_s;
                                        cell.Style = styleCellHarmonized;
                                        cell = sheet[row++, 2];
                                        cell.Value = kval_s;
                                        cell.Style = styleCellHarmonized;
                                        break;
                                    }
                                }

                            if (!found)
                            {
                                cell = sheet[row, 1];
                                cell.Value = kval_s;
                                cell.Style = styleCellMissing;
                                cell = sheet[row++, 2];
                                cell.Value = "";
                                cell.Style = styleCellMissing;

                                // Source keys without a target match are collected so that the
                                // value block can skip them.
                                Array.Resize(ref result, result.Length + 1);
                                result[result.Length - 1] = kval_s;
                            }
                        }

                    // Target rows whose key no source row has are listed after the source keys,
                    // with an empty red source cell.
                    if (target != null)
                        for (int kt = 0; kt < target.Length; kt++)
                        {
                            bool found = false;
                            string kval_t = GetValueOfTableKey(target[kt], key_name);

                            if (source != null)
                                for (int ks = 0; ks < source.Length; ks++)
                                {
                                    if (GetValueOfTableKey(source[ks], key_name) == kval_t)
                                    {
                                        found = true;
                                        break;
                                    }
                                }

                            if (!found)
                            {
                                cell = sheet[row, 1];
                                cell.Value = "";
                                cell.Style = styleCellMissing;
                                cell = sheet[row++, 2];
                                cell.Value = kval_t;
                                cell.Style = styleCellMissing;
                            }
                        }

                    cell = sheet[row++, col];
                    cell.Value = Texts[131].Value;
                    cell.Style = styleSubHead;

                    if (source != null)
                        for (int ks = 0; ks < source.Length; ks++)
                        {
                            // Only rows whose key exists on both sides reach the comparison of
                            // column values below.
                            string kval_s = GetValueOfTableKey(source[ks], key_name);

                            if (Array.Exists(result, delegate(string s) { return s == kval_s; })) continue;

                            if (target != null)
                                for (int kt = 0; kt < target.Length; kt++)
                                {
                                    if (GetValueOfTableKey(target[kt], key_name) == kval_s)
                                    {
                                        // Each source column is matched to the target column of
                                        // the same name. A column on one side only produces
                                        // nothing here, since the structure block already showed
                                        // it.
                                        foreach (DictionaryEntry source_entry in source[ks])
                                        {
                                            foreach (DictionaryEntry target_entry in target[kt])
                                            {
                                                if (target_entry.Key.ToString() == source_entry.Key.ToString())
                                                {
                                                    // On these boards the "descr" column is left out of
                                                    // the value block on the "Converter errors" sheet
                                                    // and on any sheet whose title contains "status".
                                                    // Renaming those titles in Compare changes which
                                                    // columns are compared.
                                                    if ((card == "TK400" || card == "TK509" || card == "TK517") && source_entry.Key.ToString() == "descr" && sheet_name == "Converter errors") continue;
                                                    if ((card == "TK400" || card == "TK509" || card == "TK517") && source_entry.Key.ToString() == "descr" && sheet_name.Contains("status")) continue;

                                                    // An equal value writes no row, so this block lists
                                                    // only differences. Example: a row with key "12" and
                                                    // a differing value column gives "12-value=1"
                                                    // against "12-value=0" in magenta.
                                                    if (target_entry.Value.ToString() == source_entry.Value.ToString()) break;

                                                    cell = sheet[row, 1];
                                                    cell.Value = kval_s + "-" + source_entry.Key.ToString() + "=" + source_entry.Value.ToString();
                                                    cell.Style = styleCellDifferent;
                                                    cell = sheet[row++, 2];
                                                    cell.Value = kval_s + "-" + target_entry.Key.ToString() + "=" + target_entry.Value.ToString();
                                                    cell.Style = styleCellDifferent;
                                                    break;
                                                }
                                            }
                                        }
                                        // Only the first target row with the same key is compared,
                                        // so a repeated key in the target never reaches its later
                                        // rows.
                                        break;
                                    }
                                }
                        }

                }

                return true;
            }
            catch (Exception e)
            {
                status.SetErrorStatus(Texts[127].Value + e.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + e.Message, Log.eCategory.error);
                return false;
            }
        }

        /// <summary>
        /// Builds the row identity used by CompareTables. Each listed column is prefixed with a
        /// comma, and outer commas are trimmed at the end. Example: key_name "obj_idx,out_type"
        /// with obj_idx=5 and out_type=2 gives ",5,2", which becomes "5,2".
        /// </summary>
        private string GetValueOfTableKey(Hashtable table, string key_name)
        {
            string[] key_names = key_name.Split(',');
            string key_val;
            int i;

            key_val = "";
            for (i = 0; i < key_names.Length; i++)
            {
                // The comma is added even when the table lacks that column. With obj_idx missing,
                // ",,2" trims to "2", and the leading gap is lost.
                key_val += ",";
                foreach (DictionaryEntry entry in table)
                {
                    if (entry.Key.ToString() == key_names[i])
                    {
                        // For IEC103 the ioa value goes through XMLsettings.SwapHiLo before it is
                        // joined, on both sides alike, so source and target keys stay comparable.
                        if (application == "IEC103" && key_names[i] == "ioa")
                            key_val += XMLsettings.SwapHiLo(entry.Value.ToString());
                        else
                            key_val += entry.Value.ToString();
                    }
                }
            }

            // Trim removes only the leading and trailing commas, so an empty key_name or a row
            // without any of the key columns returns "".
            return key_val.Trim(',');
        }

        //TASK STATUS HANDLER!--------------------------------------------------------------
        private void status_StatusChanged(object sender, TaskStatusEventArgs event_args)
        {
            // Handlers are invoked while this lock is held. The lock is reentrant, so a handler
            // may add or remove handlers on the same thread, while other threads wait until it
            // returns.
            lock (lock_status_event)
            {
                if (statusChangedHandlers != null)
                    statusChangedHandlers(sender, event_args);
            }
        }
        //----------------------------------------------------------------------------------
    }
}
