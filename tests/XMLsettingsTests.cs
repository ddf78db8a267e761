using System;
using PRIDALIN.JalviRel;
using Xunit;

namespace PRIDALIN.JalviRel.Tests
{
    public class XMLsettingsTests
    {
        [Fact]
        public void SettingsWrittenByCreateXMLLoadAsTheSameSettings()
        {
            XMLsettings loaded = new XMLsettings(Helpers.Input("settings_iec101_tk400.xml"), Helpers.Texts, Helpers.Log);
            string written = Helpers.TempFile(".xml");
            loaded.CreateXML(written);

            XMLsettings reloaded = new XMLsettings(written, Helpers.Texts, Helpers.Log);

            Assert.Equal("IEC101", reloaded.Software["application"]);
            Assert.Equal(new[] { "D1" }, reloaded.Devices);
            Helpers.AssertSameSettings(loaded, reloaded);
        }

        [Fact]
        public void MissingSettingsFileFailsWithItsText()
        {
            ApplicationException error = Assert.Throws<ApplicationException>(
                () => new XMLsettings(Helpers.TempFile(".xml"), Helpers.Texts, Helpers.Log));

            Assert.Equal(Helpers.Texts[103].Value, error.Message);
            Assert.StartsWith(Helpers.Texts[102].Value, error.InnerException.Message);
        }
    }
}
