using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PRIDALIN.JalviRel;
using Xunit;

namespace PRIDALIN.JalviRel.Tests
{
    /// <summary>
    /// DownloadData and UploadData with the board stand-in answering. One class, so that the jobs
    /// run one after another: the IEC image goes through fixed temp file names.
    /// </summary>
    public class DeviceLinkTests
    {
        [Theory]
        [InlineData("settings_dnp_tk400.xml")]
        [InlineData("settings_iec101_tk400.xml")]
        // Commands without text, and an IEC device without data points.
        [InlineData("settings_dnp_sparse.xml")]
        [InlineData("settings_iec101_sparse.xml")]
        public void SettingsOverEthernetComeBackAsTheSameImage(string settings)
        {
            using (Board board = Board.Tcp())
                Link.AssertRoundTrip(board, Helpers.Input(settings), Link.Ethernet(board), "code_tk400.hex");
        }

        [Fact]
        public void SettingsConvertedFromAnIniFileComeBackAsTheSameImage()
        {
            string xml = Helpers.TempFile(".xml");
            Link.Run(tools => tools.ConvertIniToXML(null, new CommParameters(e_cards.TK400, e_protocols.none, Helpers.Input("dnp3.ini"), xml), "dnp3.ini"));
            using (Board board = Board.Tcp())
                Link.AssertRoundTrip(board, xml, Link.Ethernet(board), "code_tk400.hex");
        }

        [Fact]
        public void SettingsOfATK509OnATK400LinkComeBackWhole()
        {
            // A TK509 at 11.0592 MHz with its devices at 1200 baud: its image holds converter type
            // 0, not the TK400's 3.
            string settings = Helpers.TempFile(".xml"), as_tk400 = Helpers.TempFile(".xml"), as_tk509 = Helpers.TempFile(".xml"), image;
            File.WriteAllText(settings, File.ReadAllText(Helpers.Input("settings_iec101_tk517.xml"))
                .Replace("type=\"TK517\"><params frequency=\"18.432\"", "type=\"TK509\"><params frequency=\"11.0592\"").Replace("baud=\"38400\"", "baud=\"1200\""));
            using (Board board = Board.Tcp())
            {
                Link.AssertCompleted(Link.Run(tools => tools.DownloadData(null, Link.Ethernet(board)(settings, ""), e_data_type.settings_no_code)));
                Link.AssertCompleted(Link.Run(tools => tools.UploadData(null, Link.Ethernet(board)(as_tk400, ""), e_data_type.settings)));
                Link.AssertCompleted(Link.Run(tools => tools.UploadData(null, new CommParametersEthernet(e_cards.TK509, as_tk509, "",
                    IPAddress.Loopback, IPAddress.Loopback, (ushort)board.Port), e_data_type.settings)));
                image = Encoding.GetEncoding(28591).GetString(board.Settings.Split('\n').Where(line => line.StartsWith(":") && line.Substring(7, 2) == "00")
                    .SelectMany(line => Enumerable.Range(0, Convert.ToInt32(line.Substring(1, 2), 16)).Select(i => Convert.ToByte(line.Substring(9 + 2 * i, 2), 16))).ToArray());
            }
            // D3's record: id, poll type 0, 24 bytes of poll string, then its count of program
            // fields: 4 for its p1_index 4, whatever D2 before it has.
            Assert.Equal(4, image[image.IndexOf(" D3\0") + 28]);
            // The protocol at 9600 and the devices at 1200 baud: the 11.0592 MHz words 0x3EE, 0x2E0.
            Assert.Contains("\u0003\u00EE\u0002\u00E0", image);
            Assert.Equal(new[] { "D1", "D2", "D3" }, new XMLsettings(as_tk400, Helpers.Texts, Helpers.Log).Devices);
            Assert.Equal("1200", new XMLsettings(as_tk509, Helpers.Texts, Helpers.Log).CommonDevicesParams["baud"]);
        }

        [Fact]
        public void UploadOfACutSettingsImageEndsInAnError()
        {
            using (Board board = Board.Tcp())
            {
                Link.AssertCompleted(Link.Run(tools => tools.DownloadData(null, Link.Ethernet(board)(Helpers.Input("settings_dnp_tk400.xml"), ""), e_data_type.settings_no_code)));
                // The board keeps only the first 64 bytes of a DNP3 image.
                string hex = Path.Combine(board.Folder, "settings.hex");
                File.WriteAllText(hex, string.Join("\r\n", File.ReadAllLines(hex).Take(5)) + "\r\n:00000001FF\r\n");
                TaskStatusEventArgs last = Link.Run(tools => tools.UploadData(null, Link.Ethernet(board)(Helpers.TempFile(".xml"), ""), e_data_type.settings)).Last();
                Assert.Equal(e_process_status.error, last.Status);
                Assert.Equal(Helpers.Texts[330].Value, last.Description);
            }
        }

        /// <summary>The code's own waits make each serial run take tens of seconds.</summary>
        [Theory]
        [InlineData("ADT7441", "tk400", "settings_dnp_tk400.xml", "code_tk400.hex")]
        [InlineData("ADT9005", "tk5xx", "settings_iec101_tk517.xml", null)]
        public void SettingsOverASerialLineComeBackAsTheSameImage(string card, string memory, string settings, string code)
        {
            e_cards card_type = (e_cards)Enum.Parse(typeof(e_cards), card);
            using (Board board = Board.Serial(memory))
                Link.AssertRoundTrip(board, Helpers.Input(settings), (file, code_file) => new CommParametersSerial(card_type, file, code_file, board.Tty), code);
        }

        [Fact]
        public void CodeDownloadedAndUploadedIsTheSameIntelHex()
        {
            string code = Helpers.Input("code_tk400.hex"), uploaded = Helpers.TempFile(".hex");
            using (Board board = Board.Tcp())
            {
                Link.AssertCompleted(Link.Run(tools => tools.DownloadData(null, Link.Ethernet(board)(code, ""), e_data_type.code)));
                Link.AssertCompleted(Link.Run(tools => tools.UploadData(null, Link.Ethernet(board)(uploaded, ""), e_data_type.code)));
            }
            Assert.Equal(File.ReadAllText(code), File.ReadAllText(uploaded));
        }

        [NamespaceFact]
        public void WithAMacAddressTheBoardIsResetAndGivenItsAddressBeforeTheDownload()
        {
            string code = Helpers.Input("code_tk400.hex");
            List<TaskStatusEventArgs> statuses = null;
            using (Board board = Board.InNamespace("0A1B2C3D4E5F"))
            {
                CommParametersEthernet parameters = new CommParametersEthernet(e_cards.TK400, code, "", IPAddress.Loopback,
                    PhysicalAddress.Parse("0A1B2C3D4E5F"), IPAddress.Loopback, IPAddress.Parse("255.0.0.0"), IPAddress.Loopback, (ushort)board.Port);
                board.Inside(() => statuses = Link.Run(tools => tools.DownloadData(null, parameters, e_data_type.code)));
                Link.AssertCompleted(statuses);
                Assert.Equal(File.ReadAllText(code), board.Code);
            }
            List<e_process_status> order = statuses.Select(status => status.Status).Distinct().ToList();
            Assert.True(order.IndexOf(e_process_status.resetting) >= 0 && order.IndexOf(e_process_status.resetting) < order.IndexOf(e_process_status.connecting), string.Join(", ", order));
        }

        [Fact]
        public void DownloadFailsWithTheTextOfItsCause()
        {
            string missing = Helpers.TempFile(".xml");
            TaskStatusEventArgs last = Link.Run(tools => tools.DownloadData(null, new CommParametersEthernet(e_cards.TK400, missing, "",
                IPAddress.Loopback, IPAddress.Loopback, 1), e_data_type.settings)).Last();
            Assert.Equal(e_process_status.error, last.Status);
            Assert.Equal(Helpers.Texts[308].Value + missing, last.Description);

            // A board that takes the request and hangs up without answering it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task mute = Task.Run(() => { using (TcpClient client = listener.AcceptTcpClient()) client.GetStream().Read(new byte[13], 0, 13); });
            last = Link.Run(tools => tools.DownloadData(null, new CommParametersEthernet(e_cards.TK400, Helpers.Input("code_tk400.hex"), "",
                IPAddress.Loopback, IPAddress.Loopback, (ushort)((IPEndPoint)listener.LocalEndpoint).Port), e_data_type.code)).Last();
            mute.Wait();
            listener.Stop();
            Assert.Equal(e_process_status.error, last.Status);
            Assert.Equal(Helpers.Texts[310].Value, last.Description);

            // Device ids longer than their 3-byte field, and a deviation out of its point's range.
            foreach (string[] change in new[] {
                new[] { "settings_iec101_tk400.xml", "dev_id=\"D1\"", "dev_id=\"DEV1\"" },
                new[] { "settings_dnp_tk400.xml", "dev_id=\"A1\"", "dev_id=\"AB12\"" },
                new[] { "settings_dnp_tk400.xml", "deviat=\"-2\"", "deviat=\"-200\"" } })
            {
                string settings = Helpers.TempFile(".xml");
                File.WriteAllText(settings, File.ReadAllText(Helpers.Input(change[0])).Replace(change[1], change[2]));
                last = Link.Run(tools => tools.DownloadData(null, new CommParametersEthernet(e_cards.TK400, settings, "",
                    IPAddress.Loopback, IPAddress.Loopback, 1), e_data_type.settings_no_code)).Last();
                Assert.Equal(e_process_status.error, last.Status);
                Assert.Equal(Helpers.Texts[329].Value, last.Description);
            }
        }

        [Fact]
        public void DownloadToABoardThatNeverAnswersEndsInAnError()
        {
            // A board that takes the connection and the request and stays silent.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<TcpClient> silent = listener.AcceptTcpClientAsync();
            Task<List<TaskStatusEventArgs>> job = Task.Run(() => Link.Run(tools => tools.DownloadData(null, new CommParametersEthernet(e_cards.TK400,
                Helpers.Input("code_tk400.hex"), "", IPAddress.Loopback, IPAddress.Loopback, (ushort)((IPEndPoint)listener.LocalEndpoint).Port), e_data_type.code)));

            bool ended = job.Wait(30000);
            silent.Result.Close();
            listener.Stop();
            Assert.True(ended, "The download still waits for an answer.");
            Assert.Equal(e_process_status.error, job.Result.Last().Status);
            Assert.StartsWith(Helpers.Texts[322].Value, job.Result.Last().Description);

            // A serial board that answers "break" but whose loader never answers "ver".
            using (Board board = Board.Serial("tk400 mute"))
            {
                TaskStatusEventArgs last = Link.Run(tools => tools.DownloadData(null, new CommParametersSerial(e_cards.ADT7441,
                    Helpers.Input("code_tk400.hex"), "", board.Tty), e_data_type.code)).Last();
                Assert.Equal(e_process_status.error, last.Status);
                Assert.StartsWith(Helpers.Texts[322].Value, last.Description);
                Assert.False(File.Exists(Path.Combine(board.Folder, "code.hex")));
            }
        }
    }

    /// <summary>A test that needs a network namespace of its own; skipped, saying so, where none can be made.</summary>
    public sealed class NamespaceFactAttribute : FactAttribute
    {
        public NamespaceFactAttribute()
        {
            if (!Board.CanMakeNamespace())
                Skip = "No network namespace can be made here (unshare -n failed), so the UDP reset broadcast is not run.";
        }
    }

    /// <summary>What a caller of the device link does: sets up a line, runs a job and follows its status.</summary>
    static class Link
    {
        /// <summary>The line to the board stand-in over TCP, for a settings or code file and a code file.</summary>
        public static Func<string, string, CommParameters> Ethernet(Board board)
        {
            return (file, code) => new CommParametersEthernet(e_cards.TK400, file, code, IPAddress.Loopback, IPAddress.Loopback, (ushort)board.Port);
        }

        /// <summary>Every status a job reports, the last one with its description.</summary>
        public static List<TaskStatusEventArgs> Run(Action<ConfigManagerTools> job)
        {
            List<TaskStatusEventArgs> statuses = new List<TaskStatusEventArgs>();
            ConfigManagerTools tools = new ConfigManagerTools(Helpers.Texts, Helpers.Log);
            tools.StatusChanged += (sender, status) => statuses.Add(status);
            job(tools);
            return statuses;
        }

        public static void AssertCompleted(List<TaskStatusEventArgs> statuses)
        {
            TaskStatusEventArgs last = statuses.Last();
            Assert.True(last.Status == e_process_status.completed, last.Status + ": " + last.Description);
        }

        /// <summary>
        /// Downloads a settings file (with a code file, or without code when there is none), uploads
        /// the settings into a new file and downloads that file: the board gets the same settings
        /// image both times.
        /// </summary>
        public static void AssertRoundTrip(Board board, string settings, Func<string, string, CommParameters> line, string code)
        {
            string uploaded = Helpers.TempFile(".xml"), code_file = code == null ? "" : Helpers.Input(code);
            e_data_type type = code == null ? e_data_type.settings_no_code : e_data_type.settings;
            AssertCompleted(Run(tools => tools.DownloadData(null, line(settings, code_file), type)));
            string image = board.Settings;
            AssertCompleted(Run(tools => tools.UploadData(null, line(uploaded, ""), e_data_type.settings)));
            File.Delete(Path.Combine(board.Folder, "settings.hex"));
            AssertCompleted(Run(tools => tools.DownloadData(null, line(uploaded, code_file), type)));
            Assert.Equal(image, board.Settings);
        }
    }
}
