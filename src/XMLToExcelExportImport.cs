/*
 * Converts a device configuration between an XML settings file and an Excel workbook, in the
 * direction chosen when the object is built. In export mode, the constructor loads the XML source,
 * an optional per-board texts file and the language file, and prepares two cell styles.
 * ExportToExcel or ExportAll then add one sheet per settings section, size the columns, save to a
 * unique temp file and open it. In import mode, the constructor loads a workbook, and
 * ImportFromExcel rebuilds either the whole settings object or one device's command or indication
 * table from named sheets, then writes XML. The sheet names and row layouts written on export are
 * exactly the ones looked up on import, so both sides must change together. Progress and errors go
 * through a TaskStatus object whose changes are forwarded to StatusChanged subscribers.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using C1.C1Excel;
using System.Drawing;

namespace PRIDALIN.JalviRel
    {

    /// <summary>
    /// One instance holds one workbook (xlsBook) and one settings object (myXMLSource) for its
    /// whole life. The constructor's mode decides which fields get filled, so the export methods
    /// expect an export-mode instance (styles, xmlRoot, loaded source) and the import methods
    /// expect an import-mode one (loaded workbook).
    /// </summary>
    public class XMLToExcelExportImport
        {
        #region user events

        // Declare the status event and its delegate
        public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);
        /// <summary>
        /// Backing list for the custom StatusChanged event below. It is swapped as a whole by
        /// compare-exchange rather than changed in place, so a reader always sees a complete list.
        /// </summary>
        private OnStatusChanged statusChangedHandlers;
        /// <summary>
        /// Custom accessors replace the default event storage so that add and remove stay correct
        /// when called from several threads at once.
        /// </summary>
        public event OnStatusChanged StatusChanged
            {
            add
                {
                // Lock-free update loop: take a snapshot of the list, build the combined list from
                // it, and install that list only if the field still holds the snapshot. If another
                // thread changed the field in between, retry with the value it left.
                OnStatusChanged current = statusChangedHandlers;
                OnStatusChanged expected;
                do
                    {
                    expected = current;
                    OnStatusChanged updated = (OnStatusChanged)System.Delegate.Combine(expected, value);
                    // CompareExchange returns the value the field held before the call; the loop
                    // ends only when that value equals the snapshot, which means this thread's
                    // list was the one stored.
                    current = System.Threading.Interlocked.CompareExchange(ref statusChangedHandlers, updated, expected);
                    } while (current != expected);
                // The constructor raises its status before any handler can be added: so that its
                // error reaches the caller, an export in error hands it on to each handler added.
                if (status != null && status.Status == e_process_status.error)
                    value(source_task, new TaskStatusEventArgs(source_task, e_process_status.error, status.Description));
                }
            remove
                {
                // Same retry loop as add, using Delegate.Remove. Removing a handler that is not in
                // the list leaves the list as it was, and removing the last handler leaves the
                // field null.
                OnStatusChanged current = statusChangedHandlers;
                OnStatusChanged expected;
                do
                    {
                    expected = current;
                    OnStatusChanged updated = (OnStatusChanged)System.Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref statusChangedHandlers, updated, expected);
                    } while (current != expected);
                }
            }
        /// <summary>
        /// Used only by status_StatusChanged, so forwarded notifications from different threads
        /// reach subscribers one at a time.
        /// </summary>
        private object lock_status_event = new Object();

        /// <summary>
        /// Receives every caught exception, prefixed with the name of the method that caught it.
        /// </summary>
        private Log log;

        #endregion

        /// <summary>
        /// Message table indexed by number; .Value gives a message text and langid selects the
        /// language file opened in the constructor.
        /// </summary>
        LangItems Texts = null;

        /// <summary>
        /// In export mode, the parsed source XML. In import mode, it stays null until
        /// ImportFromExcel replaces it with a fresh or reloaded settings object.
        /// </summary>
        XMLsettings myXMLSource = null;
        /// <summary>
        /// Per-board texts template; null when no template file exists for the board and
        /// application. In that case every export call passes null texts, so no keys are filtered
        /// out and all description cells stay blank.
        /// </summary>
        XMLsettings myXMLtexts = null;

        /// <summary>
        /// The workbook: built up sheet by sheet in export mode, loaded from disk in import mode.
        /// Sheet names must be unique within it, since each export helper adds a new sheet by name.
        /// </summary>
        C1XLBook xlsBook = null;
        /// <summary>
        /// Only created in export mode; styleHead is used for header rows and styleCell for data
        /// cells.
        /// </summary>
        XLStyle styleHead, styleCell = null;
        
        /// <summary>
        /// Root element of the language file; export helpers look up description text in it by the
        /// ids stored in the texts template.
        /// </summary>
        XmlNode xmlRoot = null;

        TaskStatus status;
        /// <summary>
        /// Kept so the add accessor can replay an error with the same sender that TaskStatus was
        /// built with.
        /// </summary>
        object source_task;

        /// <summary>
        /// Board type read from the source in export mode; it picks the templates folder and
        /// decides whether the source is re-read.
        /// </summary>
        string card = "";
        /// <summary>
        /// Set only in export mode from the source's Software section; ImportAll fills it when it
        /// is still empty. ExportTables and ImportSheetAsHashtables read this field for the ioa
        /// conversion. ImportFromExcel, ImportCommands and ImportDatapoints have a parameter of the
        /// same name that hides it.
        /// </summary>
        string application = "";
        /// <summary>
        /// Poll type of the selected device, -1 when none was found; it is handed to ExportTables
        /// for indication sheets.
        /// </summary>
        int PollType = -1;

        /// <summary>
        /// Failures inside the constructor are not thrown: they are recorded through the status and
        /// the log, and the instance is left partly built (for example with xlsBook still null).
        /// </summary>
        public XMLToExcelExportImport(e_xml_to_excel_modes mode, string source_path, object task, LangItems texts, Log _log)
            {
            try
                {
                Texts = texts;

                log = _log;

                source_task = task;
                // The status is created and subscribed to before it is first set, so this change
                // and all later ones pass through status_StatusChanged to this object's
                // subscribers.
                status = new TaskStatus(task);
                status.StatusChanged += new TaskStatus.OnStatusChanged(status_StatusChanged);
                status.Status = e_process_status.initializing;

                if (mode == e_xml_to_excel_modes.export)
                    {
                    //exporting from XML file to Excel file

                    //open xml setup
                    myXMLSource = new XMLsettings(source_path, Texts, log);

                    // Both values come from the first parse of the source and keep their values
                    // even if the file is parsed again below.
                    card = myXMLSource.Board["type"].ToString();
                    application = myXMLSource.Software["application"].ToString();

                    //rework for IEC103 (it uses different tags in the XML file...)
                    if ((card == "TK860" || card == "TK885" || card == "TK885-1" || card == "TK8xx") && application == "IEC103")
                        {
                        // For the listed board types running IEC103, the first parse is dropped
                        // and the same file is loaded again through the four-argument constructor
                        // with true as the extra argument.
                        myXMLSource = null;
                        myXMLSource = new XMLsettings(source_path, Texts, true, log);
                        }

                    //open proper texs.xml file and load language file
                    if (File.Exists("../data/templates/" + card + "/" + application + "_texts.xml"))
                        {
                        // The path is relative to the working directory, built from the board and
                        // application: board "X" with application "Y" gives
                        // ../data/templates/X/Y_texts.xml.
                        myXMLtexts = new XMLsettings("../data/templates/" + card + "/" + application + "_texts.xml", Texts, log);
                        }
                    else myXMLtexts = null;


                    //setup excel book
                    xlsBook = new C1XLBook();
                    // Removes any sheets the new book starts with, so the workbook holds only the
                    // sheets the export methods add.
                    xlsBook.Sheets.Clear();

                    // Data cells use Arial 10 regular with thin borders on all four sides.
                    styleCell = new XLStyle(xlsBook);
                    styleCell.Font = new Font("Arial", 10, FontStyle.Regular);
                    styleCell.BorderRight =
                    styleCell.BorderLeft =
                    styleCell.BorderTop =
                    styleCell.BorderBottom =
                        XLLineStyleEnum.Thin;

                    // Header cells use Arial 11 bold with medium borders, which sets them apart
                    // from the data rows.
                    styleHead = new XLStyle(xlsBook);
                    styleHead.Font = new Font("Arial", 11, FontStyle.Bold);
                    styleHead.BorderRight =
                    styleHead.BorderLeft =
                    styleHead.BorderTop =
                    styleHead.BorderBottom =
                        XLLineStyleEnum.Medium;


                    //get document element of language file
                    XmlDocument xmlLang = new XmlDocument();
                    // The language file is picked by Texts.langid, so langid "en" opens
                    // ../data/lang/lang_en.xml. The using block closes the reader once the
                    // document is loaded.
                    using (XmlTextReader reader = new XmlTextReader("../data/lang/lang_" + Texts.langid + ".xml"))
                        xmlLang.Load(reader);
                    xmlRoot = xmlLang.DocumentElement;
                    }
                else
                    {
                    //importing from Excel file
                    
                    if (source_path == null)
                        {
                        // The three checks run in order (null, empty, missing file), and each
                        // reports its own message. Returning here leaves xlsBook null, so later
                        // calls fail inside their own try blocks.
                        status.SetErrorStatus(Texts[108].Value);
                        return;
                        }
                    if (source_path == "")
                        {
                        status.SetErrorStatus(Texts[109].Value);
                        return;
                        }
                    if (!File.Exists(source_path))
                        {
                        status.SetErrorStatus(Texts[110].Value);
                        return;
                        }

                    // The whole workbook is loaded now; later import methods read sheets from this
                    // copy only, and the file on disk is not touched again.
                    xlsBook = new C1XLBook();
                    xlsBook.Load(source_path, true);
                    }
                        
                
                }
            catch (Exception ex)
                {
                // The exception text is appended to the localized message so that the status shows
                // the cause.
                status.SetErrorStatus(Texts[111].Value + ex.Message);

                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                }            
            }

        public void Dispose()
            {
            try
                {
                }
            catch { }
            }

        /// <summary>
        /// Builds a '#'-separated list of "NAME:NUMBER" pairs from sheet names containing the mode
        /// word. The sheet "2. device ABC indications" splits on spaces into "2.", "device", "ABC",
        /// "indications" and yields "ABC:2"; two such sheets give "ABC:2#DEF:3". The number is the
        /// 1-based sheet number that export wrote, which is the form ImportFromExcel expects for
        /// its second device entry.
        /// </summary>
        public string GetDevicesFromExcel(String mode)
            {
            try
                {
                string devices = "";
                // Exported sheets call datapoints "indications", so the mode word is mapped to the
                // word that actually appears in sheet names.
                if (mode == "datapoints") mode = "indications";

                foreach (XLSheet sheet in xlsBook.Sheets)
                    {
                    if (sheet.Name.Contains(mode))
                        {
                        string[] devs = sheet.Name.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // The third space-separated word is the device name and the first word,
                        // with its trailing dot removed, is the sheet number.
                        devices += devs[2] + ":" + devs[0].TrimEnd(new char[] { '.' }) + "#";
                        }
                    }

                // Removes the separator left after the last pair; when no sheet matched, the
                // result is an empty string.
                return devices.TrimEnd(new char[] { '#' });
                }
            catch (Exception ex)
                {
                // Any failure, such as a matching sheet name with fewer than three words, is
                // reported and gives an empty list.
                status.SetErrorStatus(Texts[112].Value + ex.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return "";
                }
            finally
                {
                }
            }

        /// <summary>
        /// dev_id "-1" or an empty string means no device is selected. Otherwise it must equal a
        /// device entry followed by its 0-based index, compared after trimming. For example, the
        /// entry at index 1 is selected by that entry's text followed by "1".
        /// </summary>
        public bool ExportToExcel(e_export_modes emode, string dev_id)
            {
            try
                {                           
                #region verify dev_id

                if (dev_id != "-1" && dev_id != "")
                    {
                    // Finds the selected device and takes its poll_type parameter, if any, so the
                    // indication sheet below gets it. The device's params entry is cast and
                    // queried directly, so the selected device needs an entry in DevicesParams.
                    for (int i = 0; i < myXMLSource.Devices.Length; i++)
                        {
                        if ((myXMLSource.Devices[i] + i.ToString()).Trim() != dev_id.Trim()) continue;

                        if (((Hashtable)myXMLSource.DevicesParams[myXMLSource.Devices[i] + i.ToString()]).ContainsKey("poll_type"))
                            {
                            PollType = Convert.ToInt32(((Hashtable)myXMLSource.DevicesParams[myXMLSource.Devices[i] + i.ToString()])["poll_type"]);
                            }
                        }
                    }

                #endregion

                // export_all hands everything to ExportAll, which writes its own sheets, saves and
                // opens the file, so nothing below runs in that mode. The other two modes only
                // check here that the selected device has a non-empty table; a dev_id matching no
                // device passes these checks.
                switch (emode)
                    {
                    case e_export_modes.export_all:
                        return ExportAll();

                    case e_export_modes.export_commands:
                        for (int i = 0; i < myXMLSource.Devices.Length; i++)
                            {
                            if ((myXMLSource.Devices[i] + i.ToString()).Trim() != dev_id.Trim()) continue;
                            
                            // A missing table and an empty one both end the export with the same
                            // message, before any sheet has been added.
                            if ((Hashtable[])myXMLSource.DevicesCollatedCommands[myXMLSource.Devices[i] + i.ToString()] == null)
                                {
                                status.SetErrorStatus(Texts[113].Value);
                                return false;
                                }
                            if (((Hashtable[])myXMLSource.DevicesCollatedCommands[myXMLSource.Devices[i] + i.ToString()]).Length == 0)
                                {
                                status.SetErrorStatus(Texts[113].Value);
                                return false;
                                }
                            }
                        break;

                    case e_export_modes.export_datapoints:
                        for (int i = 0; i < myXMLSource.Devices.Length; i++)
                            {
                            if ((myXMLSource.Devices[i] + i.ToString()).Trim() != dev_id.Trim()) continue;

                            // Same check as for commands, against the device's indications table,
                            // with its own message.
                            if ((Hashtable[])myXMLSource.DevicesDatapoints[myXMLSource.Devices[i] + i.ToString()] == null)
                                {
                                status.SetErrorStatus(Texts[114].Value);
                                return false;
                                }
                            if (((Hashtable[])myXMLSource.DevicesDatapoints[myXMLSource.Devices[i] + i.ToString()]).Length == 0)
                                {
                                status.SetErrorStatus(Texts[114].Value);
                                return false;
                                }
                            }
                        break;
                    }
                

                int row = 0;
                int col = 0;
                                           
                // The Info sheet gets label/value pairs in columns 0 and 1. GetApplication falls
                // back to its "Protocol" row when a workbook has no Software sheet, which is the
                // case for files written by this method.
                XLSheet xlsSheet = xlsBook.Sheets.Add("Info");

                #region info

                XLCell xlsCell;
                // Any missing Board, Software or Info entry ends this block silently, so the Info
                // sheet may be left with fewer rows while the export goes on.
                try
                    {
                    xlsCell = xlsSheet[row, col];
                    xlsCell.Value = "Board";
                    xlsCell.Style = styleHead;

                    // Post-increment: the value goes on the same row as its label, then row
                    // advances, so the pairs land on rows 0, 1 and 2.
                    xlsCell = xlsSheet[row++, col + 1];
                    xlsCell.Value = myXMLSource.Board["type"].ToString();
                    xlsCell.Style = styleCell;

                    xlsCell = xlsSheet[row, col];
                    xlsCell.Value = "Protocol";
                    xlsCell.Style = styleHead;

                    xlsCell = xlsSheet[row++, col + 1];
                    xlsCell.Value = myXMLSource.Software["application"].ToString();
                    xlsCell.Style = styleCell;

                    xlsCell = xlsSheet[row, col];
                    xlsCell.Value = "Description";
                    xlsCell.Style = styleHead;

                    xlsCell = xlsSheet[row++, col + 1];
                    xlsCell.Value = myXMLSource.Info["descr"].ToString();
                    xlsCell.Style = styleCell;
                    
                    }
                catch { }
                #endregion

                // The unassigned commands sheet is written even when a single device is selected,
                // as long as the source has such commands.
                if (emode == e_export_modes.export_all || emode == e_export_modes.export_commands)
                    {
                    if (myXMLSource.DevicesCommands != null)
                        {
                        if (myXMLSource.DevicesCommands.Length > 0)
                            {
                            // Texts for every commands table come from the template's entry keyed
                            // "A:0".
                            if (!ExportTables("Commands unassigned", myXMLSource.DevicesCommands,
                                (myXMLtexts == null ? null : (Hashtable[])myXMLtexts.DevicesCollatedCommands["A:0"]))) return false;
                            }
                        }

                    // With dev_id "-1" no per-device command sheets are written. In commands mode,
                    // only the selected device passes the filter below.
                    if (dev_id != "-1")
                        {                        
                        for (int i = 0; i < myXMLSource.Devices.Length; i++)
                            {
                            if (
                                emode == e_export_modes.export_commands
                                &&
                                (myXMLSource.Devices[i] + i.ToString()).Trim() != dev_id.Trim()
                                )
                                {
                                continue;
                                }


                            // The sheet is named from the 1-based position and the device text
                            // with ':' removed, so index 0 and device "AB:" give "1. device AB
                            // commands". ImportFromExcel looks up this exact name.
                            if (!ExportTables(
                                (i + 1).ToString() + ". device " + myXMLSource.Devices[i].Replace(":", "").Trim() + " commands", 
                                (Hashtable[])myXMLSource.DevicesCollatedCommands[myXMLSource.Devices[i] + i.ToString()],
                                (myXMLtexts == null ? null : (Hashtable[])myXMLtexts.DevicesCollatedCommands["A:0"]))) return false;
                            }
                        }
                    }
                // Unlike the commands branch there is no "-1" guard, so every device gets an
                // indications sheet unless the mode is export_datapoints, which keeps only the
                // selected one.
                if (emode == e_export_modes.export_all || emode == e_export_modes.export_datapoints)
                    {
                    for (int i = 0; i < myXMLSource.Devices.Length; i++)
                        {
                        if (
                            emode == e_export_modes.export_datapoints && 
                            (myXMLSource.Devices[i] + i.ToString()).Trim() != dev_id.Trim()
                            ) 
                            {
                            continue;
                            }

                        // The poll type found for the selected device is passed on. In export_all
                        // mode this method never reaches this point, because ExportAll returned
                        // earlier.
                        if (!ExportTables(
                            (i + 1).ToString() + ". device " + myXMLSource.Devices[i].Replace(":", "").Trim() + " indications",
                            (Hashtable[])myXMLSource.DevicesDatapoints[myXMLSource.Devices[i] + i.ToString()],
                            (myXMLtexts == null ? null : (Hashtable[])myXMLtexts.DevicesDatapoints["A:0"]), PollType)
                            ) return false;
                        }
                    }

                // Columns are sized only after every sheet is filled, so each width covers all
                // values written.
                foreach (XLSheet sht in xlsBook.Sheets)
                    {
                    XMLsettings.AutoSizeColumns(sht, xlsBook);
                    }

                // The file always goes to the user's temp folder. XMLsettings.GetUniqueFilename
                // derives a path from winconfig_export.xls, so earlier exports are not
                // overwritten.
                string output_path = XMLsettings.GetUniqueFilename(Path.GetTempPath() + "winconfig_export.xls");
                xlsBook.Save(output_path);

                // The saved file is opened with the shell's default handler for .xls files; a
                // failed open is only logged, the export stands.
                try { System.Diagnostics.Process.Start(output_path); }
                catch (Exception ex) { log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error); }

                // Reached only when every sheet was written and the file saved; every failure path
                // returns false before this point.
                status.Status = e_process_status.completed;
                
                return true;
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[115].Value + ex.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            finally
                {
                }

            }

        /// <summary>
        /// Writes one sheet per settings section in a fixed order, followed by the devices.
        /// Sections that are null are skipped and get no sheet. The first helper that fails stops
        /// the export with false, and the workbook is left unsaved. Each section is paired with the
        /// matching section of the texts template, which controls the keys written and the
        /// description column.
        /// </summary>
        bool ExportAll()
            {
            // Sheet names used here are the ones ImportAll reads back, so renaming one here breaks
            // re-import of that section.
            try
                {

                #region base attributes and tables

                //info
                if (myXMLSource.Info != null)
                    if (!ExportAttributes("Info", myXMLSource.Info, (myXMLtexts == null ? null : myXMLtexts.Info))) return false;

                //board
                if (myXMLSource.Board != null)
                    if (!ExportAttributes("Board", myXMLSource.Board, (myXMLtexts == null ? null : myXMLtexts.Board))) return false;

                //board params
                if (myXMLSource.BoardParams != null)
                    if (!ExportAttributes("Board params", myXMLSource.BoardParams, (myXMLtexts == null ? null : myXMLtexts.BoardParams))) return false;

                //software
                if (myXMLSource.Software != null)
                    if (!ExportAttributes("Software", myXMLSource.Software, (myXMLtexts == null ? null : myXMLtexts.Software))) return false;

                //debug
                if (myXMLSource.SoftwareDebug != null)
                    if (!ExportAttributes("Debug", myXMLSource.SoftwareDebug, (myXMLtexts == null ? null : myXMLtexts.SoftwareDebug))) return false;

                //converter errors
                if (myXMLSource.ConverterErrors != null)
                    if (!ExportTables("Converter errors", myXMLSource.ConverterErrors, (myXMLtexts == null ? null : myXMLtexts.ConverterErrors))) return false;

                //timesync params
                if (myXMLSource.TimesyncParams != null)
                    if (!ExportAttributes("Time sync.", myXMLSource.TimesyncParams, (myXMLtexts == null ? null : myXMLtexts.TimesyncParams))) return false;

                //protocols
                if (myXMLSource.Protocols != null)
                    if (!ExportArrays("Protocols", myXMLSource.Protocols)) return false;

                //protocols params
                foreach (string app in myXMLSource.Protocols ?? new string[0])
                    {
                    // Each protocol listed in the source gets up to four sheets named "Protocol
                    // NAME ...". Each one is written only when both its table and the protocol's
                    // entry in it exist.
                    if (myXMLSource.ProtocolsParams != null)
                        if (myXMLSource.ProtocolsParams[app] != null)
                            if (!ExportAttributes("Protocol " + app + " params", (Hashtable)myXMLSource.ProtocolsParams[app], (myXMLtexts == null ? null : (Hashtable)myXMLtexts.ProtocolsParams[app]))) return false;

                    if (myXMLSource.ProtocolsKeepAlive != null)
                        if (myXMLSource.ProtocolsKeepAlive[app] != null)
                            if (!ExportAttributes("Protocol " + app + " keepalive", (Hashtable)myXMLSource.ProtocolsKeepAlive[app], (myXMLtexts == null ? null : (Hashtable)myXMLtexts.ProtocolsKeepAlive[app]))) return false;

                    if (myXMLSource.ProtocolsTCPParams != null)
                        if (myXMLSource.ProtocolsTCPParams[app] != null)
                            if (!ExportAttributes("Protocol " + app + " tcp", (Hashtable)myXMLSource.ProtocolsTCPParams[app], (myXMLtexts == null ? null : (Hashtable)myXMLtexts.ProtocolsTCPParams[app]))) return false;

                    // Remote IPs are a plain string list, so they go through ExportArrays without
                    // texts.
                    if (myXMLSource.ProtocolsRemoteIPs != null)
                        if ((string[])myXMLSource.ProtocolsRemoteIPs[app] != null)
                            if (!ExportArrays("Protocol " + app + " rem. IPs", (string[])myXMLSource.ProtocolsRemoteIPs[app])) return false;
                    }

                ////filetransfer
                if (myXMLSource.FileTransfer != null)
                    if (!ExportAttributes("FileTransfer", myXMLSource.FileTransfer, (myXMLtexts == null ? null : myXMLtexts.FileTransfer))) return false;

                //recifiles
                if (myXMLSource.ReciFiles != null)
                    if (!ExportAttributes("ReciFiles", myXMLSource.ReciFiles, (myXMLtexts == null ? null : myXMLtexts.ReciFiles))) return false;

                //eordfiles
                if (myXMLSource.EorDFiles != null)
                    if (!ExportAttributes("EorDFiles", myXMLSource.EorDFiles, (myXMLtexts == null ? null : myXMLtexts.EorDFiles))) return false;

                //iec104channels
                if (myXMLSource.IEC104Channels != null)
                    {
                    // Channel tables have several rows, so they use the table layout with keys in
                    // row 0 and descriptions in row 1.
                    if (!ExportTables("Protocol IEC104 channels", myXMLSource.IEC104Channels, (myXMLtexts == null ? null : myXMLtexts.IEC104Channels))) return false;
                    }

                //csssetup
                if (myXMLSource.CSChannels != null)
                    {
                    if (!ExportTables("Comserver channels", myXMLSource.CSChannels, (myXMLtexts == null ? null : myXMLtexts.CSChannels))) return false;
                    }

                //cslogging
                if (myXMLSource.CSlogging != null)
                    {
                    if (!ExportAttributes("Comserver logging", myXMLSource.CSlogging, (myXMLtexts == null ? null : myXMLtexts.CSlogging))) return false;
                    }

                //cscontroller
                if (myXMLSource.CScontroller != null)
                    {
                    if (!ExportAttributes("Comserver controller", myXMLSource.CScontroller, (myXMLtexts == null ? null : myXMLtexts.CScontroller))) return false;
                    }

                //chtrg params
                if (myXMLSource.Trg != null)
                    if (!ExportAttributes("trigger params", myXMLSource.Trg, (myXMLtexts == null ? null : myXMLtexts.Trg))) return false;
                //chtrg device
                if (myXMLSource.Trgdevice != null)
                    if (!ExportAttributes("trigger device", myXMLSource.Trgdevice, (myXMLtexts == null ? null : myXMLtexts.Trgdevice))) return false;
                //chtrg logging
                if (myXMLSource.Trglogging != null)
                    if (!ExportAttributes("trigger logging", myXMLSource.Trglogging, (myXMLtexts == null ? null : myXMLtexts.Trglogging))) return false;
                //chtrg timing
                if (myXMLSource.Trgtiming != null)
                    if (!ExportAttributes("trigger timing", myXMLSource.Trgtiming, (myXMLtexts == null ? null : myXMLtexts.Trgtiming))) return false;
                //chtrg goose
                if (myXMLSource.Trggoose != null)
                    if (!ExportAttributes("trigger goose", myXMLSource.Trggoose, (myXMLtexts == null ? null : myXMLtexts.Trggoose))) return false;

                //cse params
                if (myXMLSource.CSE != null)
                    if (!ExportAttributes("CSE params", myXMLSource.CSE, (myXMLtexts == null ? null : myXMLtexts.CSE))) return false;
                //cse device
                if (myXMLSource.CSEdevice != null)
                    if (!ExportAttributes("CSE device", myXMLSource.CSEdevice, (myXMLtexts == null ? null : myXMLtexts.CSEdevice))) return false;
                //cse logging
                if (myXMLSource.CSElogging != null)
                    if (!ExportAttributes("CSE logging", myXMLSource.CSElogging, (myXMLtexts == null ? null : myXMLtexts.CSElogging))) return false;
                //cse listenport
                if (myXMLSource.CSElistenport != null)
                    if (!ExportAttributes("CSE listenport", myXMLSource.CSElistenport, (myXMLtexts == null ? null : myXMLtexts.CSElistenport))) return false;
                //cse sendports
                if (myXMLSource.CSEsendports != null)
                    if (!ExportTables("CSE sendports", myXMLSource.CSEsendports, (myXMLtexts == null ? null : myXMLtexts.CSEsendports))) return false;

                //cmdorigin
                if (myXMLSource.CmdOrigin != null)
                    if (!ExportAttributes("Commands origin", myXMLSource.CmdOrigin, (myXMLtexts == null ? null : myXMLtexts.CmdOrigin))) return false;

                //adapters
                if (myXMLSource.Adapters != null)
                    if (!ExportAttributes("Adapters", myXMLSource.Adapters, (myXMLtexts == null ? null : myXMLtexts.Adapters))) return false;


                //dcf77 params
                if (myXMLSource.DCF77 != null)
                    if (!ExportAttributes("DCF77 params", myXMLSource.DCF77, (myXMLtexts == null ? null : myXMLtexts.DCF77))) return false;
                //dcf77 device
                if (myXMLSource.DCF77device != null)
                    if (!ExportAttributes("DCF77 device", myXMLSource.DCF77device, (myXMLtexts == null ? null : myXMLtexts.DCF77device))) return false;
                //dcf77 logging
                if (myXMLSource.DCF77logging != null)
                    if (!ExportAttributes("DCF77 logging", myXMLSource.DCF77logging, (myXMLtexts == null ? null : myXMLtexts.DCF77logging))) return false;

                //devices params
                if (myXMLSource.CommonDevicesParams != null)
                    if (!ExportAttributes("Devices params", myXMLSource.CommonDevicesParams, (myXMLtexts == null ? null : myXMLtexts.CommonDevicesParams))) return false;

                //unassigned commands
                if (myXMLSource.DevicesCommands != null)
                    {
                    // The unassigned commands sheet is written only when there is at least one
                    // command. An empty list gives no sheet, and ImportAll then leaves the section
                    // null.
                    if (myXMLSource.DevicesCommands.Length != 0)
                        {
                        if (!ExportTables("Commands unassigned", myXMLSource.DevicesCommands,
                            (myXMLtexts == null ? null : (Hashtable[])myXMLtexts.DevicesCollatedCommands["A:0"]))) return false;
                        }
                    }

                //pmus
                if (myXMLSource.PMUs != null)
                    {
                    // The PMU list sheet is written first; then each PMU with parameters gets its
                    // own sheet. All of them share the template entry keyed "101".
                    if (!ExportArrays("PMUs", myXMLSource.PMUs)) return false;

                    foreach (string pmu in myXMLSource.PMUs)
                        {
                        if (myXMLSource.PMUsParams != null)
                            if (myXMLSource.PMUsParams[pmu] != null)
                                {
                                if (!ExportAttributes("PMU " + pmu.Trim() + " params", 
                                    (Hashtable)myXMLSource.PMUsParams[pmu],
                                    (myXMLtexts == null ? null : (Hashtable)myXMLtexts.PMUsParams["101"]))) return false;
                                }
                        }
                    }

                #endregion

                #region devices

                //devices
                if (myXMLSource.Devices != null)
                    {
                    // Because this sheet is named "Devices", ExportArrays numbers each line ("1.
                    // name"), and ImportSheetAsStringArray strips that prefix again on import.
                    if (!ExportArrays("Devices", myXMLSource.Devices)) return false;

                    //devices attributes
                    if (myXMLSource.DevicesAttribs != null)
                        if (!ExportAttributes("Devices attributes", myXMLSource.DevicesAttribs,
                            (myXMLtexts == null ? null : myXMLtexts.DevicesAttribs))) return false;

                    //devices contents
                    int i_dev = 0;
                    // i_dev is the device's 0-based position. The device text plus i_dev is the
                    // key into every per-device table, and i_dev + 1 is the number in the sheet
                    // names.
                    foreach (string device in myXMLSource.Devices)
                        {

                        // Reset for each device, so a device without a poll_type parameter does
                        // not inherit the previous device's value.
                        PollType = -1;

                        //devices params
                        if (myXMLSource.DevicesParams != null)
                            if (myXMLSource.DevicesParams[device + i_dev.ToString()] != null)
                                {
                                if (!ExportAttributes((i_dev + 1).ToString() + ". device " + device.Replace(":", "").Trim() + " params",
                                    (Hashtable)myXMLSource.DevicesParams[device + i_dev.ToString()],
                                    (myXMLtexts == null ? null : (Hashtable)myXMLtexts.DevicesParams["A:0"]))) return false;

                                // The poll type is read after the params sheet is written and
                                // before the indications sheet, which is the only table that
                                // receives it.
                                if (((Hashtable)myXMLSource.DevicesParams[device + i_dev.ToString()]).ContainsKey("poll_type"))
                                    {
                                    PollType = Convert.ToInt32(((Hashtable)myXMLSource.DevicesParams[device + i_dev.ToString()])["poll_type"]);
                                    }
                                }

                        //devices datapoints array
                        if (myXMLSource.DevicesDatapoints != null)
                            if (myXMLSource.DevicesDatapoints[device + i_dev.ToString()] != null)
                                if (!ExportTables((i_dev + 1).ToString() + ". device " + device.Replace(":", "").Trim() + " indications",
                                    (Hashtable[])myXMLSource.DevicesDatapoints[device + i_dev.ToString()],
                                    (myXMLtexts == null ? null : (Hashtable[])myXMLtexts.DevicesDatapoints["A:0"]), PollType)
                                    ) return false;

                        //devices collated commands array
                        if (myXMLSource.DevicesCollatedCommands != null)
                            if (myXMLSource.DevicesCollatedCommands[device + i_dev.ToString()] != null)
                                if (!ExportTables((i_dev + 1).ToString() + ". device " + device.Replace(":", "").Trim() + " commands",
                                    (Hashtable[])myXMLSource.DevicesCollatedCommands[device + i_dev.ToString()],
                                    (myXMLtexts == null ? null : (Hashtable[])myXMLtexts.DevicesCollatedCommands["A:0"]))) return false;

                        //devices errors (statuses) array

                        if (myXMLSource.DevicesErrors != null)
                            if (myXMLSource.DevicesErrors[device + i_dev.ToString()] != null)
                                {
                                // Error tables get a sheet name that depends on the board and
                                // protocol. The listed boards with IEC103 use " faults"; TK400,
                                // TK517 and TK509 with any application other than DNP3 use "
                                // status". For other combinations, no error sheet is written even
                                // when the device has error data.
                                if (
                                    (myXMLSource.Board["type"].ToString() == "TK860" || myXMLSource.Board["type"].ToString() == "TK885" || myXMLSource.Board["type"].ToString() == "TK885-1" || myXMLSource.Board["type"].ToString() == "TK8xx")
                                    &&
                                    myXMLSource.Software["application"].ToString() == "IEC103"
                                    )
                                    {
                                    if (!ExportTables((i_dev + 1).ToString() + ". device " + device.Replace(":", "").Trim() + " faults",
                                        (Hashtable[])myXMLSource.DevicesErrors[device + i_dev.ToString()],
                                        (myXMLtexts == null ? null : (Hashtable[])myXMLtexts.DevicesErrors["A:0"]))) return false;
                                    }
                                else
                                    {
                                    if (
                                        (myXMLSource.Board["type"].ToString() == "TK400" || myXMLSource.Board["type"].ToString() == "TK517" || myXMLSource.Board["type"].ToString() == "TK509")
                                        &&
                                        myXMLSource.Software["application"].ToString() != "DNP3"
                                        )
                                        {
                                        if (!ExportTables((i_dev + 1).ToString() + ". device " + device.Replace(":", "").Trim() + " status",
                                            (Hashtable[])myXMLSource.DevicesErrors[device + i_dev.ToString()],
                                            (myXMLtexts == null ? null : (Hashtable[])myXMLtexts.DevicesErrors["A:0"]))) return false;
                                        }
                                    }
                                }

                        i_dev++;
                        }
                    }

                #endregion

                // Same finish as in ExportToExcel. The completed status is set here, and
                // ExportToExcel passes this method's result straight back.
                foreach (XLSheet sht in xlsBook.Sheets)
                    {
                    XMLsettings.AutoSizeColumns(sht, xlsBook);
                    }

                string full_path = XMLsettings.GetUniqueFilename(Path.GetTempPath() + "winconfig_export.xls");                    

                xlsBook.Save(full_path);

                // As in ExportToExcel, a file that cannot be opened is only logged.
                try { System.Diagnostics.Process.Start(full_path); }
                catch (Exception ex) { log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error); }

                status.Status = e_process_status.completed;
                
                return true;
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[115].Value + ex.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            finally
                {
                }
            }

        /// <summary>
        /// Writes a key/value section as three columns (Attribute, Description, Value) with a
        /// header in row 0 and one row per key. ImportSheetAsHashtable reads keys from column 0 and
        /// values from column 2, starting at row 1, so the layouts must stay in step. Rows follow
        /// the Hashtable's enumeration order, not the order the entries were added.
        /// </summary>
        bool ExportAttributes(string sheet_name, Hashtable source, Hashtable texts)
            {
            try
                {
                XLSheet xlsSheet = xlsBook.Sheets.Add(sheet_name);

                XLCell xlsCell;
                //headers
                int row = 0;
                xlsCell = xlsSheet[row, 0];
                xlsCell.Value = "Attribute";
                xlsCell.Style = styleHead;

                xlsCell = xlsSheet[row, 1];
                xlsCell.Value = "Description";
                xlsCell.Style = styleHead;

                // Post-increment on the last header cell moves row to 1, where the data starts.
                xlsCell = xlsSheet[row++, 2];
                xlsCell.Value = "Value";
                xlsCell.Style = styleHead;

                XmlNode node = null;

                // With no source, a template sheet is written instead: keys and descriptions from
                // the texts, with the value column left empty. With neither source nor texts, only
                // the header row is written.
                if (source == null)
                    {
                    //fake
                    if (texts != null)
                        {
                        foreach (DictionaryEntry de in texts)
                            {
                            xlsCell = xlsSheet[row, 0];
                            xlsCell.Value = de.Key.ToString();
                            xlsCell.Style = styleCell;


                            xlsCell = xlsSheet[row++, 1];
                            node = null;
                            try
                            {
                                node = xmlRoot.SelectSingleNode("//*[@id='" + texts[de.Key].ToString() + "']/@text");
                            }
                            catch { }
                            if (node != null) xlsCell.Value = node.Value;
                            xlsCell.Style = styleCell;
                            }
                        }
                    return true;
                    }

                //insert new attributes' descriptions
                foreach (DictionaryEntry de in source)
                    {
                    // When texts exist, they act as a filter: source keys missing from the
                    // template are not exported. Without texts, every key is written.
                    if (texts != null) {
                        if (!texts.ContainsKey(de.Key)) { continue; }
                    }
                    
                    xlsCell = xlsSheet[row, 0];
                    xlsCell.Value = de.Key.ToString();
                    xlsCell.Style = styleCell;


                    xlsCell = xlsSheet[row, 1];
                    node = null;
                    if (texts != null)
                    {
                        try
                        {
                            node = xmlRoot.SelectSingleNode("//*[@id='" + texts[de.Key].ToString() + "']/@text");
                        }
                        catch { }
                    }
                    // An empty description is written explicitly, so every row has all three cells
                    // filled.
                    if (node == null) xlsCell.Value = "";
                    if (node != null) xlsCell.Value = node.Value;
                    xlsCell.Style = styleCell;

                    xlsCell = xlsSheet[row++, 2];
                    // A null value in the source makes ToString throw, which ends this section and
                    // the whole export through the catch below.
                    xlsCell.Value = de.Value.ToString();
                    xlsCell.Style = styleCell;                                        
                    }

                return true;
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[115].Value + ex.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            }

        /// <summary>
        /// Tables without a poll type pass -1, the same value PollType holds when no device
        /// parameter sets it.
        /// </summary>
        bool ExportTables(string sheet_name, Hashtable[] source, Hashtable[] texts)
            {
            return ExportTables(sheet_name, source, texts, -1);
            }
        /// <summary>
        /// Writes a table of records: keys in row 0, descriptions in row 1, and one record per row
        /// from row 2. ImportCommands, ImportDatapoints and ImportSheetAsHashtables skip rows 0 and
        /// 1 and use row 0 as the attribute names, so this layout is what makes a round trip work.
        /// </summary>
        bool ExportTables(string sheet_name, Hashtable[] source, Hashtable[] texts, int poll_type)
            {
            try
                {
                XLSheet xlsSheet = xlsBook.Sheets.Add(sheet_name);

                XLCell xlsCell;

                bool isEmpty = false;

                int row = 0;
                int col = 0;
                // A null or empty source gives the same result: a sheet with header rows only.
                if (source == null) isEmpty = true;
                else if (source.Length == 0) isEmpty = true;

                XmlNode node = null;

                if (isEmpty)
                    {
                    //table structure is missing - create "fake" empty table             
                    if (texts != null)
                        if (texts.Length != 0)
                            {
                            // Both header rows come from the template's first record. An empty
                            // sheet therefore still shows the expected columns, and importing it
                            // gives null because it has only two rows.
                            foreach (DictionaryEntry de in texts[0])
                                {
                                xlsCell = xlsSheet[row, col];
                                xlsCell.Value = de.Key.ToString();
                                xlsCell.Style = styleHead;

                                xlsCell = xlsSheet[row + 1, col++];
                                node = null;
                                try
                                {
                                    node = xmlRoot.SelectSingleNode("//*[@id='" + texts[0][de.Key].ToString() + "']/@text");
                                }
                                catch { }
                                if (node != null) xlsCell.Value = node.Value;
                                xlsCell.Style = styleHead;
                                }
                            }
                    return true;
                    }
                
                // Column headers are taken from the first row's keys. Every value is written
                // under the header of its key; a key the first row lacks gets a column of its own.
                foreach (DictionaryEntry de in source[0])
                    { //headers
                    // With a template, columns for keys the template does not know are left out.
                    // The same filter is applied to the values below, so no value is written
                    // without its column.
                    if (texts != null)
                        if (texts.Length != 0)
                            if (texts[0] != null)
                                if (!texts[0].ContainsKey(de.Key)) continue;

                    xlsCell = xlsSheet[row, col];
                    xlsCell.Value = de.Key.ToString();
                    xlsCell.Style = styleHead;

                    xlsCell = xlsSheet[row + 1, col++];
                    node = null;
                    // With no texts, the description row stays empty. With an empty texts array,
                    // the loop moves on after the header has been written.
                    if (texts == null) { }
                    else
                        {
                        if (texts.Length == 0) continue;
                        try
                        {
                            node = xmlRoot.SelectSingleNode("//*[@id='" + texts[0][de.Key].ToString() + "']/@text");
                        }
                        catch { }
                        if (node != null) xlsCell.Value = node.Value;
                        xlsCell.Style = styleHead;
                        }
                    
                    }

                // Data starts at row 2, below the key row and the description row.
                row++;row++;

                for (int i = 0; i < source.Length; i++)
                    {//cell values
                    col = 0;
                    foreach (DictionaryEntry de in source[i])
                        {
                        if (texts != null)
                            if (texts.Length != 0)
                                if (texts[0] != null)
                                    if (!texts[0].ContainsKey(de.Key)) continue;

                        // The column for a value is found by scanning row 0 for its key. With
                        // headers "a" and "b" in columns 0 and 1, key "b" lands in column 1, while
                        // an unseen key "c" scans to the end and becomes column 2. A column added
                        // this way has no description.
                        col = 0;
                        while (col < xlsSheet.Columns.Count && Convert.ToString(xlsSheet[0, col].Value) != de.Key.ToString()) col++;
                        if (col == xlsSheet.Columns.Count) { xlsSheet[0, col].Value = de.Key.ToString(); xlsSheet[0, col].Style = styleHead; }
                        xlsCell = xlsSheet[row, col];

                        //fix for IEC103
                        if (application == "IEC103" && de.Key.ToString() == "ioa")
                        {
                            // For IEC103, ioa values are passed through XMLsettings.SwapHiLo
                            // before writing. The import side applies the same function to ioa
                            // cells, whose headers come from row 0.
                            xlsCell.Value = XMLsettings.SwapHiLo(de.Value.ToString().Trim()).Trim();
                        }
                        else
                        {
                            xlsCell.Value = de.Value.ToString();
                        }
                        xlsCell.Style = styleCell;
                        }

                    // Each record takes exactly one row, even if all its keys were filtered out.
                    row++;
                    }

                return true;
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[115].Value + ex.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            }

        /// <summary>
        /// Writes a string list down column 0 with no header row, one entry per row.
        /// ImportSheetAsStringArray reads it back from row 0.
        /// </summary>
        bool ExportArrays(string sheet_name, string[] source)
            {
            try
                {
                XLSheet xlsSheet = xlsBook.Sheets.Add(sheet_name);

                XLCell xlsCell;

                int row = 0;
                foreach (string entry in source)
                    {
                    xlsCell = xlsSheet[row++, 0];
                    if (sheet_name == "Devices")
                        {
                        // row has already been incremented, so the numbering is 1-based: the first
                        // entry "AB" becomes "1. AB".
                        xlsCell.Value = Convert.ToString(row) + ". " + entry;
                        }
                    else
                        {
                        xlsCell.Value = entry;
                        }
                    xlsCell.Style = styleCell;
                    }

                return true;
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[115].Value + ex.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            }

        /// <summary>
        /// Replaces one device's whole commands table with the rows of an exported commands sheet.
        /// The device is found by comparing the trimmed sdevto with each trimmed key. The key that
        /// was actually used is returned through sdn, so the caller can write just that part of the
        /// XML.
        /// </summary>
        bool ImportCommands(XLSheet sheet, string sdevto, string application, out string sdn)
            {
            try
                {
                Hashtable ht;

                string key = "";
                foreach (DictionaryEntry de in myXMLSource.DevicesCollatedCommands)
                    {
                    if (de.Key.ToString().Trim() == sdevto.Trim())
                        {
                        key = de.Key.ToString();
                        break;
                        }
                    }
                // Rows 0 and 1 are the key and description rows, so a sheet with 5 rows gives 3
                // commands. A sheet with fewer than two rows makes the array size negative, which
                // ends in the catch.
                myXMLSource.DevicesCollatedCommands[key] = new Hashtable[sheet.Rows.Count - 2];

                for (int i = 2; i < sheet.Rows.Count; i++)
                    {
                    ht = new Hashtable();

                    // Row 0 of each column supplies the attribute name. Two columns with the same
                    // header make Hashtable.Add throw, and the import of this device fails.
                    for (int j = 0; j < sheet.Columns.Count; j++)
                        {
                        // A blank cell gives no attribute; a cell holding an empty text gives "".
                        if (sheet[i, j].Value == null) continue;
                        // Uses the application parameter, not the field, to decide whether ioa
                        // values are converted back.
                        if (application == "IEC103" && sheet[0, j].Value.ToString().Trim() == "ioa")
                        {
                            ht.Add(sheet[0, j].Value.ToString(), XMLsettings.SwapHiLo(Convert.ToString(sheet[i, j].Value)));
                        }
                        else
                        {
                            ht.Add(sheet[0, j].Value.ToString(), Convert.ToString(sheet[i, j].Value));
                        }
                        }

                    ((Hashtable[])myXMLSource.DevicesCollatedCommands[key])[i - 2] = ht;
                    }

                // sdn is set on both paths, because an out parameter must be assigned before
                // returning.
                sdn = key;
                return true;
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[123].Value + ex.Message);
                sdn = "";

                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            }
        /// <summary>
        /// Finds the protocol a workbook was exported for. A full export has a Software sheet,
        /// where the "application" row (matched without regard to case, from row 1) holds its value
        /// in column 2. A partial export has only the Info sheet, where the "Protocol" label is in
        /// column 0 and its value in column 1. With neither sheet, or no matching row, it returns
        /// an empty string.
        /// </summary>
        string GetApplication()
            {
            try
                {
                if (xlsBook.Sheets.Contains("Software"))
                    {
                    for (int row = 1; row < xlsBook.Sheets["Software"].Rows.Count; row++)
                        {
                        if (xlsBook.Sheets["Software"][row, 0].Value.ToString().ToLower() == "application")
                            return Convert.ToString(xlsBook.Sheets["Software"][row, 2].Value);
                        }
                    }
                else
                    {
                    if (xlsBook.Sheets.Contains("Info"))
                        {
                        for (int row = 0; row < xlsBook.Sheets["Info"].Rows.Count; row++)
                            {
                            if (xlsBook.Sheets["Info"][row, 0].Value.ToString().ToLower() == "protocol")
                                return Convert.ToString(xlsBook.Sheets["Info"][row, 1].Value);
                            }
                        }
                    }

                return "";
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[123].Value + ex.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return "";
                }
            }
        /// <summary>
        /// headers is a comma-separated list. The sheet must have exactly that many columns, and
        /// each header in row 0 must match some list entry, ignoring case and order. "ioa,name"
        /// accepts columns "NAME","IOA" but rejects a third column. Any exception counts as a
        /// mismatch and is only logged; the caller sets the status.
        /// </summary>
        bool CompareHeaders(string headers, XLSheet sheet)
            {
            try
                {
                string[] headers_arr = headers.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                if (sheet.Columns.Count != headers_arr.Length) return false;
                for (int i = 0; i <= sheet.Columns.Count - 1; i++)
                    {
                    bool is_ok = false;
                    foreach (string h_a in headers_arr)
                        {
                        if (sheet[0, i].Value.ToString().ToUpper() == h_a.ToUpper())
                            {
                            is_ok = true;
                            break;
                            }
                        }
                    if (!is_ok) return false;
                    }
                return true;
                }
            catch (Exception ex)
                {
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                return false;
                }
            
            }

        /// <summary>
        /// The application parameter hides the field of the same name in this method and is
        /// compared with what the workbook says. XMLfile is both the file read (in partial modes)
        /// and the file written.
        /// </summary>
        public bool ImportFromExcel(
            e_export_modes emode, 
            string XMLfile,
            string commands_headers,
            string datapoints_headers,
            string devices,
            string application
            )
            {
            try
                {
                string[] tmp;
                int[] devs;

                string key = "";

                switch (emode)
                    {
                    case e_export_modes.export_all:
                        // A full import starts from an empty settings object, so every section
                        // comes only from the workbook. Sheets that are missing leave their
                        // sections null in the written XML.
                        myXMLSource = new XMLsettings("", Texts, log);

                        status.Status = e_process_status.transfer_data;
                        
                        // Devices and Protocols are required; every other section sheet is
                        // optional.
                        if (!xlsBook.Sheets.Contains("Devices") || !xlsBook.Sheets.Contains("Protocols"))
                            {
                            status.SetErrorStatus(Texts[133].Value);
                            return false;
                            }
                        
                        if (!ImportAll()) return false;
                        
                        myXMLSource.CreateXML(XMLfile);
                        
                        break;

                    case e_export_modes.export_commands:
                        // A partial import loads the existing XML file first, so only the selected
                        // device's table is replaced, and CreatePartialXML is told which key
                        // changed.
                        myXMLSource = new XMLsettings(XMLfile, Texts, log);
                        // The workbook must have been exported for the same application that the
                        // caller names; GetApplication returns an empty string when it cannot
                        // tell.
                        if (application != GetApplication())
                            {
                            status.SetErrorStatus(Texts[132].Value);
                            return false;
                            }

                        if (commands_headers == null || devices == null)
                            {
                            status.SetErrorStatus(Texts[116].Value);
                            return false;
                            }
                        if (commands_headers == "" || devices == "")
                            {
                            status.SetErrorStatus(Texts[116].Value);
                            return false;
                            }

                        // Exactly two non-empty entries are required: the device in the XML first,
                        // then the sheet's device as listed by GetDevicesFromExcel.
                        tmp = devices.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tmp.Length != 2)
                            {
                            status.SetErrorStatus(Texts[118].Value);
                            return false;
                            }
                        devs = new int[2];
                        // The device string is two "name:index" entries joined by '#'; the index
                        // follows the last ":" and the name comes before it. The first entry's
                        // index is raised by one here and lowered again when the key is built, so
                        // it ends up unchanged.
                        devs[0] = Convert.ToInt16(tmp[0].Substring(tmp[0].LastIndexOf(':') + 1)) + 1;
                        // Worked example: devices "AB:3#CD:2" gives devs 4 and 2 and names "AB"
                        // and "CD". The sheet "2. device CD commands" is imported into the device
                        // whose key trims to "AB:3".
                        devs[1] = Convert.ToInt16(tmp[1].Substring(tmp[1].LastIndexOf(':') + 1));
                        tmp[0] = tmp[0].Substring(0, tmp[0].LastIndexOf(':')).Trim();
                        tmp[1] = tmp[1].Substring(0, tmp[1].LastIndexOf(':')).Trim();

                        // The sheet name is built exactly as the export wrote it, from the sheet
                        // number and the name with ':' removed.
                        if (!xlsBook.Sheets.Contains(devs[1].ToString() + ". device " + tmp[1] + " commands"))
                            {
                            status.SetErrorStatus(Texts[119].Value);
                            return false;
                            }

                        // The header check runs before any change to the settings, so a mismatched
                        // sheet leaves myXMLSource untouched.
                        if (!CompareHeaders(commands_headers, xlsBook.Sheets[devs[1].ToString() + ". device " + tmp[1] + " commands"]))
                            {
                            status.SetErrorStatus(Texts[120].Value);
                            return false;
                            }

                        // transfer_data is reported only after every check has passed.
                        status.Status = e_process_status.transfer_data;

                        if (!ImportCommands(xlsBook.Sheets[devs[1].ToString() + ". device " + tmp[1] + " commands"], 
                            tmp[0] + ":" + Convert.ToString(devs[0] - 1),
                            application,
                            out key)) return false;

                        myXMLSource.CreatePartialXML(XMLfile, emode, key);
                        break;

                    case e_export_modes.export_datapoints:
                        // Same steps as the commands branch, using the indications sheet and
                        // DevicesDatapoints.
                        myXMLSource = new XMLsettings(XMLfile, Texts, log);
                        if (application != GetApplication())
                            {
                            status.SetErrorStatus(Texts[132].Value);
                            return false;
                            }

                        if (datapoints_headers == null || devices == null)
                            {
                            status.SetErrorStatus(Texts[116].Value);
                            return false;
                            }
                        // The empty case here reports a different message from the null case.
                        if (datapoints_headers == "" || devices == "")
                            {
                            status.SetErrorStatus(Texts[117].Value);
                            return false;
                            }

                        tmp = devices.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tmp.Length != 2)
                            {
                            status.SetErrorStatus(Texts[118].Value);
                            return false;
                            }
                        devs = new int[2];
                        // This parses the '#'-joined device pair the same way as the commands
                        // branch.
                        devs[0] = Convert.ToInt16(tmp[0].Substring(tmp[0].LastIndexOf(':') + 1)) + 1;
                        devs[1] = Convert.ToInt16(tmp[1].Substring(tmp[1].LastIndexOf(':') + 1));
                        tmp[0] = tmp[0].Substring(0, tmp[0].LastIndexOf(':')).Trim();
                        tmp[1] = tmp[1].Substring(0, tmp[1].LastIndexOf(':')).Trim();

                        if (!xlsBook.Sheets.Contains(devs[1].ToString() + ". device " + tmp[1] + " indications"))
                            {
                            status.SetErrorStatus(Texts[121].Value);
                            return false;
                            }

                        if (!CompareHeaders(datapoints_headers, xlsBook.Sheets[devs[1].ToString() + ". device " + tmp[1] + " indications"]))
                            {
                            status.SetErrorStatus(Texts[122].Value);
                            return false;
                            }

                        status.Status = e_process_status.transfer_data;

                        // The key that ImportDatapoints really matched is what CreatePartialXML
                        // receives.
                        if (!ImportDatapoints(xlsBook.Sheets[devs[1].ToString() + ". device " + tmp[1] + " indications"],
                            tmp[0] + ":" + Convert.ToString(devs[0] - 1),
                            application,
                            out key)) return false;

                        myXMLSource.CreatePartialXML(XMLfile, emode, key);
                        break;
                    }
                
                // Also reached for a mode that no case handles; in that case nothing is imported
                // but the status still becomes completed.
                status.Status = e_process_status.completed;

                return true;
                }
            catch (Exception ex)
                {
                // Only the localized message goes to the status here; the exception text goes to
                // the log alone.
                status.SetErrorStatus(Texts[123].Value);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            finally
                {
                }
            }

        /// <summary>
        /// Reads an attribute sheet written by ExportAttributes: keys from column 0 and values from
        /// column 2, from row 1 on; descriptions in column 1 are ignored. It returns null when the
        /// sheet is missing or has only the header row. A blank value cell gives an empty string,
        /// since Convert.ToString turns null into an empty string. Nothing is caught here, so a
        /// repeated key or a blank key cell goes to the caller's catch.
        /// </summary>
        Hashtable ImportSheetAsHashtable(string sheetname)
            {
            if (!xlsBook.Sheets.Contains(sheetname)) return null;
            if (xlsBook.Sheets[sheetname].Rows.Count <= 1) return null;

            Hashtable ht = new Hashtable();
            for (int i = 1; i < xlsBook.Sheets[sheetname].Rows.Count; i++)
                {
                ht.Add(xlsBook.Sheets[sheetname][i, 0].Value.ToString(), Convert.ToString(xlsBook.Sheets[sheetname][i, 2].Value));
                }

            return ht;
            }
        /// <summary>
        /// Reads a table sheet written by ExportTables. It returns null when the sheet is missing
        /// or has no row below the two header rows, so an exported empty table comes back as null,
        /// not as an empty array.
        /// </summary>
        Hashtable[] ImportSheetAsHashtables(string sheetname)
            {
            if (!xlsBook.Sheets.Contains(sheetname)) return null;
            if (xlsBook.Sheets[sheetname].Rows.Count <= 2) return null;

            Hashtable[] ht = new Hashtable[xlsBook.Sheets[sheetname].Rows.Count - 2];

            for (int i = 2; i < xlsBook.Sheets[sheetname].Rows.Count; i++)
                {
                Hashtable ht2 = new Hashtable();
                for (int j = 0; j < xlsBook.Sheets[sheetname].Columns.Count; j++)
                    {                        
                    // A blank cell gives no attribute, as in ImportCommands.
                    if (xlsBook.Sheets[sheetname][i, j].Value == null) continue;
                    // Reads the application field, which ImportAll fills before any table is
                    // imported.
                    if (application == "IEC103" && xlsBook.Sheets[sheetname][0, j].Value.ToString() == "ioa")
                    {
                        ht2.Add(xlsBook.Sheets[sheetname][0, j].Value.ToString(), XMLsettings.SwapHiLo(Convert.ToString(xlsBook.Sheets[sheetname][i, j].Value)));
                    }
                    else
                    {
                        ht2.Add(xlsBook.Sheets[sheetname][0, j].Value.ToString(), Convert.ToString(xlsBook.Sheets[sheetname][i, j].Value));
                    }
                    }
                ht[i - 2] = ht2;
                }

            return ht;
            }
        /// <summary>
        /// Reads column 0 of every row, from row 0, since list sheets have no header.
        /// </summary>
        string[] ImportSheetAsStringArray(string sheetname)
            {
            if (!xlsBook.Sheets.Contains(sheetname)) return null;
            if (xlsBook.Sheets[sheetname].Rows.Count <= 0) return null;

            string[] sa = new string[0];

            for (int i = 0; i < xlsBook.Sheets[sheetname].Rows.Count; i++)
                {
                // The array grows by one element per row.
                Array.Resize(ref sa, sa.Length + 1);
                if (sheetname == "Devices")
                    {
                    string tmp = xlsBook.Sheets[sheetname][i, 0].Value.ToString();
                    
                    // Devices lines carry the "n. " prefix added by ExportArrays; everything after
                    // the first ". " is kept, so "12. AB" gives "AB". A line without ". " loses
                    // its first three characters instead.
                    int dot = tmp.IndexOf(". ");
                    sa[sa.Length - 1] = dot >= 0 ? tmp.Substring(dot + 2) : tmp.Substring(3, tmp.Length - 3);
                    }
                else sa[sa.Length - 1] = xlsBook.Sheets[sheetname][i, 0].Value.ToString();
                }

            return sa;
            }
        
        /// <summary>
        /// Fills every section of the fresh settings object from the sheet names that ExportAll
        /// writes. Missing sheets give null sections. Any exception, including one from a helper,
        /// ends the whole import with false, and ImportFromExcel then skips writing the XML.
        /// </summary>
        bool ImportAll()
            {
            try
                {

                #region base attributes and tables

                // Board must be read before the device loop, which chooses the error sheet name
                // from Board["type"].
                myXMLSource.Board = ImportSheetAsHashtable("Board");
                myXMLSource.BoardParams = ImportSheetAsHashtable("Board params");
                //software
                myXMLSource.Software = ImportSheetAsHashtable("Software");
                // Software has been read just above, so the application can be taken from it. This
                // needs a Software sheet with an "application" row whenever the field is still
                // empty, as it is for a fresh import-mode instance.
                if (application == "") application = myXMLSource.Software["application"].ToString();
                //debug
                myXMLSource.SoftwareDebug = ImportSheetAsHashtable("Debug");
                //info
                myXMLSource.Info = ImportSheetAsHashtable("Info");
                //timesync params
                myXMLSource.TimesyncParams = ImportSheetAsHashtable("Time sync.");
                //converter errors
                myXMLSource.ConverterErrors = ImportSheetAsHashtables("Converter errors");

                //devices params
                myXMLSource.CommonDevicesParams = ImportSheetAsHashtable("Devices params");

                //protocols
                myXMLSource.Protocols = ImportSheetAsStringArray("Protocols");
                myXMLSource.Devices = ImportSheetAsStringArray("Devices");

                // These two tables always exist after a full import, even if empty. The keep-alive
                // and TCP tables are created only when a matching sheet is found.
                myXMLSource.ProtocolsParams = new Hashtable();
                myXMLSource.ProtocolsRemoteIPs = new Hashtable();

                // The comserver, channel and file-transfer sections are read only when the
                // Protocols sheet gave a list.
                if (myXMLSource.Protocols != null)
                    {
                    myXMLSource.CSChannels = ImportSheetAsHashtables("Comserver channels");
                    myXMLSource.CSlogging = ImportSheetAsHashtable("Comserver logging");
                    myXMLSource.CScontroller = ImportSheetAsHashtable("Comserver controller");

                    foreach (string proto in myXMLSource.Protocols)
                        {
                        Hashtable ht;
                        // Sheet names are built from each protocol name exactly as ExportAll built
                        // them, so the protocol list decides which sheets are searched.
                        ht = ImportSheetAsHashtable("Protocol " + proto + " params");
                        if (ht != null) myXMLSource.ProtocolsParams.Add(proto, ht);
                        ht = ImportSheetAsHashtable("Protocol " + proto + " keepalive");
                        if (ht != null)
                            {
                            if (myXMLSource.ProtocolsKeepAlive == null) myXMLSource.ProtocolsKeepAlive = new Hashtable();
                            myXMLSource.ProtocolsKeepAlive.Add(proto, ht);
                            }
                        ht = ImportSheetAsHashtable("Protocol " + proto + " tcp");
                        if (ht != null)
                            {
                            if (myXMLSource.ProtocolsTCPParams == null) myXMLSource.ProtocolsTCPParams = new Hashtable();
                            myXMLSource.ProtocolsTCPParams.Add(proto, ht);
                            }

                        String[] sa = ImportSheetAsStringArray("Protocol " + proto + " rem. IPs");
                        if (sa != null) myXMLSource.ProtocolsRemoteIPs.Add(proto, sa);
                        }

                    myXMLSource.IEC104Channels = ImportSheetAsHashtables("Protocol IEC104 channels");
                    myXMLSource.FileTransfer = ImportSheetAsHashtable("FileTransfer");
                    myXMLSource.ReciFiles = ImportSheetAsHashtable("ReciFiles");
                    myXMLSource.EorDFiles = ImportSheetAsHashtable("EorDFiles");
                    }
                
                myXMLSource.Trg = ImportSheetAsHashtable("trigger params");
                myXMLSource.Trgdevice = ImportSheetAsHashtable("trigger device");
                myXMLSource.Trglogging = ImportSheetAsHashtable("trigger logging");
                myXMLSource.Trgtiming = ImportSheetAsHashtable("trigger timing");
                myXMLSource.Trggoose = ImportSheetAsHashtable("trigger goose");

                myXMLSource.CSE = ImportSheetAsHashtable("CSE params");
                myXMLSource.CSEdevice = ImportSheetAsHashtable("CSE device");
                myXMLSource.CSElogging = ImportSheetAsHashtable("CSE logging");
                myXMLSource.CSElistenport = ImportSheetAsHashtable("CSE listenport");
                myXMLSource.CSEsendports = ImportSheetAsHashtables("CSE sendports");

                myXMLSource.CmdOrigin = ImportSheetAsHashtable("Commands origin");

                myXMLSource.Adapters = ImportSheetAsHashtable("Adapters");
                myXMLSource.DCF77 = ImportSheetAsHashtable("DCF77 params");
                myXMLSource.DCF77device = ImportSheetAsHashtable("DCF77 device");
                myXMLSource.DCF77logging = ImportSheetAsHashtable("DCF77 logging");

                // Empty per-device tables are created first. The loop below adds one entry per
                // device even when its sheet is missing, storing null under that device's key.
                myXMLSource.DevicesParams = new Hashtable();
                myXMLSource.DevicesDatapoints = new Hashtable();
                myXMLSource.DevicesCollatedCommands = new Hashtable();
                myXMLSource.DevicesErrors = new Hashtable();

                myXMLSource.DevicesCommands = ImportSheetAsHashtables("Commands unassigned");

                #endregion

                #region devices
                
                //devices
                if (myXMLSource.Devices != null)
                    {
                    //devices attributes
                    myXMLSource.DevicesAttribs = ImportSheetAsHashtable("Devices Attributes");

                    //devices contents
                    int i_dev = 0;
                    // The key is the device text plus its 0-based position, the same key ExportAll
                    // used, and the sheet number is that position plus one.
                    foreach (string device in myXMLSource.Devices)
                        {
                        //devices params
                        myXMLSource.DevicesParams.Add(device + i_dev.ToString(), ImportSheetAsHashtable(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " params"));

                        //devices datapoints array
                        myXMLSource.DevicesDatapoints.Add(device + i_dev.ToString(), ImportSheetAsHashtables(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " indications"));

                        //devices collated commands array
                        myXMLSource.DevicesCollatedCommands.Add(device + i_dev.ToString(), ImportSheetAsHashtables(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " commands"));

                        //devices errors (statuses) array
                        if (
                                    (myXMLSource.Board["type"].ToString() == "TK860" || myXMLSource.Board["type"].ToString() == "TK885" || myXMLSource.Board["type"].ToString() == "TK885-1" || myXMLSource.Board["type"].ToString() == "TK8xx")
                            &&
                                    myXMLSource.Software["application"].ToString() == "IEC103"
                            )
                            {
                            // The same board/protocol test as in ExportAll picks " faults". Every
                            // other combination reads a " status" sheet, which is null when that
                            // sheet is missing.
                            myXMLSource.DevicesErrors.Add(
                                device + i_dev.ToString(),
                                ImportSheetAsHashtables(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " faults"));
                            }
                        else
                            {
                            myXMLSource.DevicesErrors.Add(
                                device + i_dev.ToString(), 
                                ImportSheetAsHashtables(Convert.ToString(i_dev + 1) + ". device " + device.Replace(":", "").Trim() + " status")
                                );
                            }

                        i_dev++;
                        }
                    }

                //pmus
                myXMLSource.PMUs = ImportSheetAsStringArray("PMUs");
                // PMUsParams is created only when a PMU list exists; otherwise both PMU sections
                // stay null.
                if (myXMLSource.PMUs != null)
                    {
                    myXMLSource.PMUsParams = new Hashtable();

                    foreach (string pmu in myXMLSource.PMUs)
                        {
                        // The table key is the PMU entry as read, while the sheet name uses the
                        // trimmed entry, matching how ExportAll named it.
                        myXMLSource.PMUsParams.Add(pmu.ToString(), ImportSheetAsHashtable("PMU " + pmu.Trim() + " params"));
                        }
                    }
                #endregion

                return true;
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[123].Value + ex.Message);
                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            finally
                {
                }
            }

        /// <summary>
        /// Counterpart of ImportCommands for indication tables: it finds the device key in
        /// DevicesDatapoints, replaces that device's whole array with the sheet's rows from row 2,
        /// and returns the key through sdn.
        /// </summary>
        bool ImportDatapoints(XLSheet sheet, string sdevto, string application, out string sdn)
            {
            try
                {
                Hashtable ht;

                string key = "";
                foreach (DictionaryEntry de in myXMLSource.DevicesDatapoints)
                    {
                    if (de.Key.ToString().Trim() == sdevto.Trim())
                        {
                        key = de.Key.ToString();
                        break;
                        }
                    }
                // Two header rows are skipped, so the new array has one element per data row.
                myXMLSource.DevicesDatapoints[key] = new Hashtable[sheet.Rows.Count - 2];

                for (int i = 2; i < sheet.Rows.Count; i++)
                    {
                    ht = new Hashtable();

                    for (int j = 0; j < sheet.Columns.Count; j++)
                        {
                        // A blank cell gives no attribute, as in ImportCommands.
                        if (sheet[i, j].Value == null) continue;
                        // The ioa conversion depends on the application parameter passed down from
                        // ImportFromExcel.
                        if (application == "IEC103" && sheet[0, j].Value.ToString().Trim() == "ioa")
                        {
                            ht.Add(sheet[0, j].Value.ToString(), XMLsettings.SwapHiLo(Convert.ToString(sheet[i, j].Value)));
                        }
                        else
                        {
                            ht.Add(sheet[0, j].Value.ToString(), Convert.ToString(sheet[i, j].Value));
                        }
                        }

                    ((Hashtable[])myXMLSource.DevicesDatapoints[key])[i - 2] = ht;
                    }

                sdn = key;
                return true;
                }
            catch (Exception ex)
                {
                status.SetErrorStatus(Texts[123].Value + ex.Message);
                sdn = "";

                log.Write(System.Reflection.MethodBase.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);

                return false;
                }
            }


        /// <summary>
        /// Forwards each change of the internal TaskStatus to this object's subscribers, passing on
        /// the original sender and arguments. Subscribers run while the lock is held, so a second
        /// status change from another thread waits until they return.
        /// </summary>
        void status_StatusChanged(object sender, TaskStatusEventArgs event_args)
            {
            lock (lock_status_event)
                {

                if (statusChangedHandlers != null)
                    {
                    //forward the status changed event
                    statusChangedHandlers(sender, event_args);
                    }
                }
            }
        }
    }
