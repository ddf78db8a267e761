/*
 * Loads each settings file, writes it with CreateXML and loads the result again. The reloaded
 * settings must keep the application, the order of the devices and every table. A missing settings
 * file must throw with the expected outer and inner texts.
 */
using System;
using PRIDALIN.JalviRel;
using Xunit;

namespace PRIDALIN.JalviRel.Tests
{
    public class XMLsettingsTests
    {
        [Theory]
        [InlineData("settings_iec101_tk400.xml", "D1")]
        // A device without data points and commands before one that has them.
        [InlineData("settings_iec101_sparse.xml", "D2 D1")]
        public void SettingsWrittenByCreateXMLLoadAsTheSameSettings(string file, string devices)
        {
            XMLsettings loaded = new XMLsettings(Helpers.Input(file), Helpers.Texts, Helpers.Log);
            string written = Helpers.TempFile(".xml");
            loaded.CreateXML(written);

            XMLsettings reloaded = new XMLsettings(written, Helpers.Texts, Helpers.Log);

            Assert.Equal("IEC101", reloaded.Software["application"]);
            // In the sparse file, Devices keeps the file's order: D2 before D1.
            Assert.Equal(devices.Split(' '), reloaded.Devices);
            Helpers.AssertSameSettings(loaded, reloaded);
        }

        [Fact]
        public void MissingSettingsFileFailsWithItsText()
        {
            ApplicationException error = Assert.Throws<ApplicationException>(
                () => new XMLsettings(Helpers.TempFile(".xml"), Helpers.Texts, Helpers.Log));

            Assert.Equal(Helpers.Texts[103].Value, error.Message);
            // The outer message equals text 103 exactly. The inner exception's message starts with
            // text 102.
            Assert.StartsWith(Helpers.Texts[102].Value, error.InnerException.Message);
        }
    }
}
