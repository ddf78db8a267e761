/*
 * Runs the library's workbook jobs from start to finish. Each test prepares settings or parameter
 * files in the temp folder, runs an export, import or compare job, then loads what the job wrote
 * and checks it against its input. Saved takes a listing of the temp folder before and after a
 * job, so it finds the one workbook the job created and records it for Dispose to delete. Job and
 * the compare tests connect StatusChanged to the shared events list, and the tests read that list
 * after the calls return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using C1.C1Excel;
using PRIDALIN.JalviRel;
using Xunit;

namespace PRIDALIN.JalviRel.Tests
{
    /// <summary>
    /// The workbook jobs: export and import, compare, parameter files. They save into the temp
    /// folder under fixed names, so the tests of this one class run one after the other.
    /// </summary>
    public class SpreadsheetJobsTests : IDisposable
    {
        /// <summary>
        /// Settings holding devices A: and B:. Most tests build their inputs by regex or string
        /// replacement on this file's text, so those edits depend on the attributes and elements it
        /// contains.
        /// </summary>
        static readonly string TwoDevices = Helpers.Input("settings_iec101_two_devices.xml");
        /// <summary>
        /// Comma-separated attribute names passed to ImportFromExcel for partial command imports;
        /// full imports pass null here.
        /// </summary>
        const string CommandHeaders = "control_code,ioa,scale_exp,command_str,descr";
        const string DatapointHeaders = "obj_type,type,ioa,deviat,scale,bit,descr";

        /// <summary>
        /// xUnit creates a new instance of this class for each test, so this list and the events
        /// list start empty in every test.
        /// </summary>
        readonly List<string> saved = new List<string>();
        /// <summary>
        /// Collects each status event in the order it is raised; tests check both the statuses and
        /// how many events there are.
        /// </summary>
        readonly List<TaskStatusEventArgs> events = new List<TaskStatusEventArgs>();

        public void Dispose()
        {
            // xUnit calls Dispose after each test. Only the workbooks found by Saved are deleted
            // here.
            foreach (string file in saved) File.Delete(file);
        }

        /// <summary>Runs a job that saves a workbook into the temp folder; returns that file.</summary>
        string Saved(string pattern, Func<bool> job)
        {
            // The listing before the job lets Except leave only the files the job added, even if
            // older workbooks with the same pattern are still in the temp folder.
            string[] before = Directory.GetFiles(Path.GetTempPath(), pattern);
            bool done = job();
            string[] added = Directory.GetFiles(Path.GetTempPath(), pattern).Except(before).ToArray();
            // The files are recorded before the assertions, so they are deleted even when the job
            // fails or saves more than one file.
            saved.AddRange(added);
            Assert.True(done);
            // Single fails when the job saved no workbook or more than one.
            return added.Single();
        }

        /// <summary>
        /// dev_id "-1" goes with full exports. Partial exports pass an id with a number, such as
        /// "B:1".
        /// </summary>
        string Exported(string settings, e_export_modes mode, string dev_id)
        {
            return Saved("winconfig_export*.xls", () => Job(e_xml_to_excel_modes.export, settings).ExportToExcel(mode, dev_id));
        }

        XMLToExcelExportImport Job(e_xml_to_excel_modes mode, string path)
        {
            // The test instance is passed along with the shared texts and log. Every job
            // subscribes its events to the same list before the job is returned.
            XMLToExcelExportImport job = new XMLToExcelExportImport(mode, path, this, Helpers.Texts, Helpers.Log);
            job.StatusChanged += (sender, e) => events.Add(e);
            return job;
        }

        static C1XLBook Book(string file)
        {
            C1XLBook book = new C1XLBook();
            book.Load(file, true);
            return book;
        }

        static XMLsettings Settings(string file)
        {
            // Loading a missing file throws ApplicationException, as XMLsettingsTests shows.
            return new XMLsettings(file, Helpers.Texts, Helpers.Log);
        }

        static string TempCopy(string text)
        {
            // Each call gets a new GUID name, so edited copies never overwrite the shared inputs.
            string file = Helpers.TempFile(".xml");
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>The rows of a comparison whose source and target cells differ, as "sheet: source | target".</summary>
        static string[] Differences(C1XLBook book)
        {
            List<string> differences = new List<string>();
            foreach (XLSheet sheet in book.Sheets)
            {
                // The source column is the one whose header in row 0 equals language text 124. The
                // target value is in the next column to the right.
                int left = Enumerable.Range(0, sheet.Columns.Count).First(c => Equals(sheet[0, c].Value, Helpers.Texts[124].Value));
                // Row 0 holds the headers, so data rows start at 1.
                for (int r = 1; r < sheet.Rows.Count; r++)
                {
                    object source = sheet[r, left].Value, target = sheet[r, left + 1].Value;
                    // Rows where either cell is null are skipped. Blank sides still appear in
                    // expected lists such as "Devices: B: | ", so those cells hold a value rather
                    // than null.
                    if (source != null && target != null && !source.Equals(target))
                        differences.Add(sheet.Name + ": " + source + " | " + target);
                }
            }
            return differences.ToArray();
        }

        static void AssertSameRows(Hashtable[] expected, XmlNodeList actual)
        {
            // Rows are matched by position, so a different order fails as well.
            Assert.Equal(expected.Length, actual.Count);
            for (int i = 0; i < expected.Length; i++)
            {
                // Equal attribute counts plus equal values for each key means an extra or missing
                // attribute on the written element also fails.
                Assert.Equal(expected[i].Count, actual[i].Attributes.Count);
                foreach (DictionaryEntry de in expected[i])
                    Assert.Equal(de.Value, ((XmlElement)actual[i]).GetAttribute((string)de.Key));
            }
        }

        [Fact]
        public void ExportedSettingsImportBackAsTheSameSettings()
        {
            // A full export of both devices.
            string xls = Exported(TwoDevices, e_export_modes.export_all, "-1");
            string xml = Helpers.TempFile(".xml");

            // A full import passes null for both header lists and no device ids.
            Assert.True(Job(e_xml_to_excel_modes.import, xls).ImportFromExcel(e_export_modes.export_all, xml, null, null, null, ""));

            Assert.Equal(e_process_status.completed, events.Last().Status);
            XMLsettings imported = Settings(xml);
            Assert.Equal(new[] { "A:", "B:" }, imported.Devices);
            // AssertSameSettings treats an empty table the same as a missing one.
            Helpers.AssertSameSettings(Settings(TwoDevices), imported);
        }

        [Fact]
        public void OneDevicesCommandsImportAsPartialXml()
        {
            // Exports only the commands of the device given as B:1.
            string xls = Exported(TwoDevices, e_export_modes.export_commands, "B:1");
            // The target starts as a full copy; after the import it must hold only the commands
            // element.
            string xml = TempCopy(File.ReadAllText(TwoDevices));
            XMLToExcelExportImport import = Job(e_xml_to_excel_modes.import, xls);

            // The workbook reports B:2 for the device exported as B:1. The import then gets both
            // ids joined with '#'.
            Assert.Equal("B:2", import.GetDevicesFromExcel("commands"));
            Assert.True(import.ImportFromExcel(e_export_modes.export_commands, xml, CommandHeaders, null, "B:1#B:2", "IEC101"));

            XmlDocument partial = new XmlDocument();
            partial.Load(xml);
            Assert.Equal(1, partial.DocumentElement.ChildNodes.Count);
            // The rows written must equal B:1's collated commands from the original settings, in
            // the same order.
            AssertSameRows((Hashtable[])Settings(TwoDevices).DevicesCollatedCommands["B:1"], partial.SelectNodes("/winconfig/commands/cmd"));
        }

        [Fact]
        public void CompareShowsExactlyTheDifferences()
        {
            string text = File.ReadAllText(TwoDevices);
            // The target loses device B and changes one protocol value and one datapoint
            // description. That gives exactly three differences.
            string target = TempCopy(Regex.Replace(text, "<device dev_id=\"B:\">.*?</device>", "", RegexOptions.Singleline)
                .Replace("baud=\"9600\"", "baud=\"19200\"").Replace("descr=\"Current\"", "descr=\"Voltage\""));
            XMLComparer comparer = new XMLComparer(TwoDevices, target, this, Helpers.Texts, Helpers.Log);
            comparer.StatusChanged += (sender, e) => events.Add(e);

            string xls = Saved("winconfig_compare*.xls", () => comparer.Compare(""));

            // A successful compare raises one event and nothing else.
            Assert.Equal(new[] { e_process_status.completed }, events.Select(e => e.Status).ToArray());
            // Each entry is "sheet: source | target". The removed device shows an empty target
            // side.
            Assert.Equal(new[] {
                "Protocol IEC101 params: baud=9600 | baud=19200",
                "Devices: B: | ",
                "1. device A indications: 0/1/0-descr=Current | 0/1/0-descr=Voltage" }, Differences(Book(xls)));
        }

        [Fact]
        public void ADnp3FileImportedFromItsWorkbookDownloadsAsTheConvertedOne()
        {
            // The analog point of dnp3.ini has no bit: its cell stays blank in the workbook.
            string converted = Helpers.TempFile(".xml"), imported = Helpers.TempFile(".xml");
            // Converts dnp3.ini into an XML settings file, with card TK400 and no protocol set.
            Link.Run(tools => tools.ConvertIniToXML(null, new CommParameters(e_cards.TK400, e_protocols.none, Helpers.Input("dnp3.ini"), converted), "dnp3.ini"));
            string xls = Exported(converted, e_export_modes.export_all, "-1");
            Assert.True(Job(e_xml_to_excel_modes.import, xls).ImportFromExcel(e_export_modes.export_all, imported, null, null, null, ""));

            // The round trip through the workbook must give the same tables as the conversion.
            Helpers.AssertSameSettings(Settings(converted), Settings(imported));
            using (Board board = Board.Tcp())
            {
                Link.AssertCompleted(Link.Run(tools => tools.DownloadData(null, Link.Ethernet(board)(converted, ""), e_data_type.settings_no_code)));
                string image = board.Settings;
                // Deleting the first image's file means the second comparison cannot pass on a
                // file left over from the first download.
                File.Delete(Path.Combine(board.Folder, "settings.hex"));
                Link.AssertCompleted(Link.Run(tools => tools.DownloadData(null, Link.Ethernet(board)(imported, ""), e_data_type.settings_no_code)));
                // Both files must produce the same settings image on the board.
                Assert.Equal(image, board.Settings);
            }
        }

        [Fact]
        public void ParameterFileWrittenBackFromItsWorkbookEqualsTheInput()
        {
            string prm = Helpers.TempFile(".prm"), written = Helpers.TempFile(".prm");
            // Covers an empty value, a key with no '=', a value that itself contains '=', and
            // blank lines. All of them must come back unchanged.
            File.WriteAllLines(prm, new[] { "[GENERAL]", "name=station 1", "descr=", "simulate", "",
                "[SERIAL]", "baud=9600", "frame=8N1", "", "[TIMES]", "cycle=10", "poll=a=b", "" });
            PRMfile read = new PRMfile(prm, Helpers.Texts, Helpers.Log);
            // The method group read.ExportToExcel serves as the Func<bool> job.
            string xls = Saved("winconfig_prm_export*.xls", read.ExportToExcel);

            // Built without a file, so its contents come only from the workbook.
            PRMfile imported = new PRMfile(Helpers.Texts, Helpers.Log);
            Assert.True(imported.ImportFromExcel(xls));
            Assert.True(imported.WriteToFile(written));

            Assert.Equal(File.ReadAllLines(prm), File.ReadAllLines(written));
        }

        [Fact]
        public void ImportFromAMissingOrBrokenWorkbookFailsWithItsText()
        {
            // A workbook path that does not exist. The next file exists but is not a workbook.
            Job(e_xml_to_excel_modes.import, Helpers.TempFile(".xls"));
            string broken = Helpers.TempFile(".xls");
            File.WriteAllText(broken, "not a workbook");
            Job(e_xml_to_excel_modes.import, broken);

            Assert.Equal(new[] { e_process_status.error, e_process_status.error }, events.Select(e => e.Status).ToArray());
            // A missing file reports text 110 exactly. A broken file reports text 111 followed by
            // more detail, hence StartsWith.
            Assert.Equal(Helpers.Texts[110].Value, events[0].Description);
            Assert.StartsWith(Helpers.Texts[111].Value, events[1].Description);
        }

        // The rules and error paths that the jobs rest on follow.

        [Fact]
        public void ExportWritesEveryValueUnderTheHeaderOfItsKey()
        {
            // The two datapoints of D1 have different attributes.
            string input = Helpers.Input("settings_iec101_tk400.xml");
            // The sheet name uses the device's position (1) and its id.
            XLSheet sheet = Book(Exported(input, e_export_modes.export_all, "-1")).Sheets["1. device D1 indications"];

            Hashtable[] datapoints = (Hashtable[])Settings(input).DevicesDatapoints["D10"];
            for (int i = 0; i < datapoints.Length; i++)
                foreach (DictionaryEntry de in datapoints[i])
                {
                    // Single fails if a header is missing or repeated. Datapoint i is read from
                    // row i + 2.
                    int col = Enumerable.Range(0, sheet.Columns.Count).Single(c => Equals(sheet[0, c].Value, de.Key));
                    Assert.Equal(de.Value, sheet[i + 2, col].Value);
                }
        }

        [Fact]
        public void FullExportOfSettingsWithoutProtocolsHoldsTheRest()
        {
            // Removes every protocol element, so no Protocols sheet is expected.
            string settings = TempCopy(Regex.Replace(File.ReadAllText(TwoDevices), "<protocol .*?</protocol>", "", RegexOptions.Singleline));

            C1XLBook book = Book(Exported(settings, e_export_modes.export_all, "-1"));

            Assert.False(book.Sheets.Contains("Protocols"));
            // The device sheets must still be written without protocols.
            Assert.True(book.Sheets.Contains("2. device B commands"));
        }

        [Fact]
        public void ParameterFileKeepsASectionWithARepeatedKey()
        {
            string prm = Helpers.TempFile(".prm"), written = Helpers.TempFile(".prm");
            File.WriteAllLines(prm, new[] { "[GENERAL]", "name=station 1", "name=station 2", "", "[SERIAL]", "baud=9600", "" });

            Assert.True(new PRMfile(prm, Helpers.Texts, Helpers.Log).WriteToFile(written));

            // Of the two name lines, only the first is written back.
            Assert.Equal(new[] { "[GENERAL]", "name=station 1", "", "[SERIAL]", "baud=9600", "" }, File.ReadAllLines(written));
        }

        [Fact]
        public void PartialImportFindsADeviceWithATwoDigitIndex()
        {
            // Adds devices C to K, nine in all, after A and B, so K is the eleventh device. Each
            // has one datapoint and one command.
            string devices = string.Concat("CDEFGHIJK".Select(d => "<device dev_id=\"" + d + ":\"><params poll_type=\"1\"/><datapoints>"
                + "<dp obj_type=\"1\" type=\"1\" ioa=\"0/9/" + d + "\" deviat=\"0\" scale=\"1\" bit=\"1\" descr=\"" + d + "\"/></datapoints><commands>"
                + "<cmd control_code=\"3\" ioa=\"0/8/" + d + "\" scale_exp=\"0\" command_str=\"ON\" descr=\"" + d + "\"/></commands></device>"));
            string settings = TempCopy(File.ReadAllText(TwoDevices).Replace("</devices>", devices + "</devices>"));
            XMLsettings source = Settings(settings);

            // Exporting with K:10 leads GetDevicesFromExcel to report K:11. Both ids must then be
            // matched to find the device's rows.
            string xls = Exported(settings, e_export_modes.export_commands, "K:10");
            XMLToExcelExportImport import = Job(e_xml_to_excel_modes.import, xls);
            Assert.Equal("K:11", import.GetDevicesFromExcel("commands"));
            string xml = TempCopy(File.ReadAllText(settings));
            Assert.True(import.ImportFromExcel(e_export_modes.export_commands, xml, CommandHeaders, null, "K:10#K:11", "IEC101"));
            XmlDocument partial = new XmlDocument();
            partial.Load(xml);
            AssertSameRows((Hashtable[])source.DevicesCollatedCommands["K:10"], partial.SelectNodes("/winconfig/commands/cmd"));

            xls = Exported(settings, e_export_modes.export_datapoints, "K:10");
            xml = TempCopy(File.ReadAllText(settings));
            // Datapoint import passes its header list in the fourth argument and null for the
            // commands.
            Assert.True(Job(e_xml_to_excel_modes.import, xls).ImportFromExcel(e_export_modes.export_datapoints, xml, null, DatapointHeaders, "K:10#K:11", "IEC101"));
            partial.Load(xml);
            AssertSameRows((Hashtable[])source.DevicesDatapoints["K:10"], partial.SelectNodes("/winconfig/datapoints/dp"));
        }

        [Fact]
        public void CompareFindsTheTablesOfADeviceAfterARemovedOne()
        {
            string text = File.ReadAllText(TwoDevices);
            // Removing A makes B the first device of the target while it stays second in the
            // source.
            string target = TempCopy(Regex.Replace(text, "<device dev_id=\"A:\">.*?</device>", "", RegexOptions.Singleline)
                .Replace("descr=\"Isolator\"", "descr=\"Earthing\""));
            XMLComparer comparer = new XMLComparer(TwoDevices, target, this, Helpers.Texts, Helpers.Log);

            C1XLBook book = Book(Saved("winconfig_compare*.xls", () => comparer.Compare("")));

            Assert.Equal(new[] {
                "Devices: A: | ",
                "2. device B indications: 0/3/1-descr=Isolator | 0/3/1-descr=Earthing" }, Differences(book));
            Assert.True(book.Sheets.Contains("2. device B commands"));
        }

        [Fact]
        public void CompareWithAMissingFileGivesItsCallerTheError()
        {
            // The target path does not exist. Compare must return false instead of throwing.
            XMLComparer comparer = new XMLComparer(TwoDevices, Helpers.TempFile(".xml"), this, Helpers.Texts, Helpers.Log);
            comparer.StatusChanged += (sender, e) => events.Add(e);

            Assert.False(comparer.Compare(""));

            Assert.Equal(e_process_status.error, events.Single().Status);
            // Only one event is raised, an error starting with text 126.
            Assert.StartsWith(Helpers.Texts[126].Value, events.Single().Description);
        }

        [Fact]
        public void CompareHandlesWhatOnlyOneFileHasAndReportsItsFailure()
        {
            // The source alone has device A, a keepalive and a remote IP list; the target alone
            // has device C, in A's place, so that B is the second device of both, and a PMU list.
            string text = File.ReadAllText(TwoDevices);
            // The keepalive and remote IP elements are inserted after the element ending in
            // tcp_led_time.
            string source = TempCopy(text.Replace("tcp_led_time=\"5\"/>", "tcp_led_time=\"5\"/><keepalive period=\"30\"/><remote_ip>10.0.0.7</remote_ip>"));
            // Renaming A to C keeps B second in both files. The PMU list is added only to the
            // target.
            string target = TempCopy(text.Replace("dev_id=\"A:\"", "dev_id=\"C:\"").Replace("reject_unknown_addr=\"1\"/>", "reject_unknown_addr=\"1\"/><pmus><pmu stat_idx=\"1\"/></pmus>"));
            XMLComparer comparer = new XMLComparer(source, target, this, Helpers.Texts, Helpers.Log);
            comparer.StatusChanged += (sender, e) => events.Add(e);

            C1XLBook book = Book(Saved("winconfig_compare*.xls", () => comparer.Compare("")));

            Assert.Equal(new[] { e_process_status.completed }, events.Select(e => e.Status).ToArray());
            Assert.Equal(new[] {
                "Protocol comserver keepalive: period=30 | ",
                "Protocol comserver rem. IPs: 10.0.0.7 | ",
                "PMUs:  | 1",
                "Devices: A: | ",
                "Devices:  | C:" }, Differences(book));
            Assert.True(book.Sheets.Contains("2. device B commands"));

            // The same comparer, called with null instead of "", fails and reports an error
            // starting with text 127.
            Assert.False(comparer.Compare(null));
            Assert.Equal(e_process_status.error, events.Last().Status);
            Assert.StartsWith(Helpers.Texts[127].Value, events.Last().Description);
        }
    }
}
