/*
 * Runs ConvertIniToXML on test INI files through Link.Run and checks the last status event
 * together with the XML it writes, which is read back through XMLsettings. LastStatusOfConversion
 * gives the outcome of one plain conversion. ConvertedWith edits a copy of an input INI by one
 * text replacement, converts it and loads the result, so each case differs from a known file by a
 * single key. TK509 files skip ConvertIniToXML and go straight to the XMLsettings converter.
 */
using System.Collections;
using System.IO;
using System.Linq;
using PRIDALIN.JalviRel;
using Xunit;

namespace PRIDALIN.JalviRel.Tests
{
    public class ConvertIniToXMLTests
    {
        /// <summary>
        /// Each call gets a fresh ConfigManagerTools from Link.Run and passes protocol none rather
        /// than naming one. Only the final event is returned, because it carries the outcome and,
        /// on failure, the description.
        /// </summary>
        static TaskStatusEventArgs LastStatusOfConversion(string ini, e_cards card, string xml)
        {
            return Link.Run(tools => tools.ConvertIniToXML(null, new CommParameters(card, e_protocols.none, ini, xml), "board.ini")).Last();
        }

        /// <summary>
        /// Each row gives the input, the card, and the expected device id, application, board type,
        /// ident and time-sync parameter count. The same dnp3.ini gives 4 time-sync parameters on a
        /// TK400 but 0 on a TK517.
        /// </summary>
        [Theory]
        [InlineData("dnp3.ini", e_cards.TK400, "RG1", "DNP3", "TK400", "REG-P DNP-REGsys(Fendevex) 1.1", 4)]
        [InlineData("dnp3.ini", e_cards.TK517, "RG1", "DNP3", "TK517", "REG-P DNP-REGsys(Fendevex) 1.1", 0)]
        [InlineData("iec101.ini", e_cards.TK517, "REG1", "IEC101", "TK517", "REG-P IEC101-REG(Fendevex) 1.0", 0)]
        [InlineData("iec104.ini", e_cards.TK885, "REG1", "IEC104", "TK885", "REG-PE IEC104-REG(Fendevex)SW1.0", 0)]
        public void IniConvertsToSettingsOfItsDetectedProtocol(string ini, e_cards card, string device, string application, string board, string ident, int time_sync_params)
        {
            string xml = Helpers.TempFile(".xml");

            TaskStatusEventArgs last = LastStatusOfConversion(Helpers.Input(ini), card, xml);

            Assert.Equal(e_process_status.completed, last.Status);
            XMLsettings settings = new XMLsettings(xml, Helpers.Texts, Helpers.Log);
            Assert.Equal(application, settings.Software["application"]);
            Assert.Equal(board, settings.Board["type"]);
            // Info["descr"] holds the third argument of ConvertIniToXML, "board.ini", not the path
            // of the INI file.
            Assert.Equal("board.ini", settings.Info["descr"]);
            Assert.Equal(new[] { device }, settings.Devices);
            // The settings image holds a 30-byte ident, and a TK400 download reads time_sync.
            Assert.Equal(ident, settings.Software["ident"]);
            // A missing TimesyncParams counts as 0, so the rows that expect 0 pass whether the
            // list is absent or empty.
            Assert.Equal(time_sync_params, settings.TimesyncParams == null ? 0 : settings.TimesyncParams.Count);
        }

        [Fact]
        public void ConversionFailsWithTheTextOfItsCause()
        {
            // The file has a General section and one key, yet the test expects the conversion to
            // fail with text id 333.
            string undetectable = Helpers.TempFile(".ini");
            File.WriteAllText(undetectable, "[General]\r\nwEventQueueSize=256\r\n");
            string xml = Helpers.TempFile(".xml");

            TaskStatusEventArgs no_protocol = LastStatusOfConversion(undetectable, e_cards.TK517, xml);
            // The test never writes this temp name, so the conversion gets an INI file that does
            // not exist and should fail with text id 302.
            TaskStatusEventArgs no_ini = LastStatusOfConversion(Helpers.TempFile(".ini"), e_cards.TK517, xml);
            // TK887 passes the IEC 104 card check, but the converter knows no such board.
            TaskStatusEventArgs other_board = LastStatusOfConversion(Helpers.Input("iec104.ini"), e_cards.tk887, xml);

            Assert.Equal(e_process_status.error, no_protocol.Status);
            // Each description is compared with the text of the same id in the loaded language
            // file, so the checks hold for whichever language Helpers.Texts reads.
            Assert.Equal(Helpers.Texts[333].Value, no_protocol.Description);
            Assert.Equal(e_process_status.error, no_ini.Status);
            Assert.Equal(Helpers.Texts[302].Value, no_ini.Description);
            Assert.Equal(e_process_status.error, other_board.Status);
            Assert.Equal(Helpers.Texts[106].Value, other_board.Description);
            // All three failing runs share one output path, and none of them may leave an XML file
            // there.
            Assert.False(File.Exists(xml));
        }

        /// <summary>The settings that a copy of a test INI file, with one text replaced, converts to.</summary>
        static XMLsettings ConvertedWith(string ini, string text, string by, e_cards card)
        {
            string edited = Helpers.TempFile(".ini"), xml = Helpers.TempFile(".xml");
            // Replace changes every occurrence of the text. Passing the same text for both, as the
            // first P6 call does, gives an unchanged copy that still goes through the same path as
            // its edited twin.
            File.WriteAllText(edited, File.ReadAllText(Helpers.Input(ini)).Replace(text, by));
            // The XMLsettings built with an empty path serves only to reach the converter method.
            // Its output is read back from xml below, like the output of the other cases.
            if (card == e_cards.TK509) // the 11.0592 MHz board, which ConvertIniToXML does not offer
                new XMLsettings("", Helpers.Texts, Helpers.Log).CreateXMLFromINI_IECTK5xxTK400(card, edited, xml, "board.ini");
            else
                Assert.Equal(e_process_status.completed, LastStatusOfConversion(edited, card, xml).Status);
            return new XMLsettings(xml, Helpers.Texts, Helpers.Log);
        }

        [Fact]
        public void IecIniConvertsEachKeyAsWritten()
        {
            // An 11.0592 MHz board with serial 1 at 1200 baud.
            XMLsettings serial1_1200 = ConvertedWith("iec101.ini", "wBaudrateSerial1Reg=3F1", "wBaudrateSerial1Reg=2E0", e_cards.TK509);
            Assert.Equal("1200", serial1_1200.CommonDevicesParams["baud"]);
            Assert.Equal("5", serial1_1200.CommonDevicesParams["interchar"]);

            // A file without the P6 jumperless flags holds their default, 104.
            Helpers.AssertSameSettings(ConvertedWith("iec101.ini", "byJumerlessP6Flags=104", "byJumerlessP6Flags=104", e_cards.TK517), ConvertedWith("iec101.ini", "byJumerlessP6Flags=104", "", e_cards.TK517));

            // Spaces around a device id inside its markers: a command loses only the id.
            XMLsettings spaced_id = ConvertedWith("iec104.ini", ">REG1<", "> REG1 <", e_cards.TK885);
            // DevicesCollatedCommands holds a Hashtable array for each key, so the cast comes
            // before indexing the first command's command_str. The expected value keeps the space
            // that stood before SET K1.
            Assert.Equal(" SET K1", ((Hashtable[])spaced_id.DevicesCollatedCommands["REG10"])[0]["command_str"]);
        }
    }
}
