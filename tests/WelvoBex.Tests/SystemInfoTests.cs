/*
 * Checks SystemInfo in two ways: the "show" command through a full program run, and direct calls
 * for the default-browser lookup, browser-code mapping and key format. The browser theory writes a
 * Progid value under the current user's http UserChoice key for each case and removes it
 * afterwards.
 */
using Microsoft.Win32;
using Xunit;

namespace WelvoBex.Tests
{
    public class SystemInfoTests
    {
        const string UserChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";

        [Fact]
        public void ShowPrintsTheMachineNameAndEachPair()
        {
            string output = ProgramRun.Run("show", "");
            // Each line is label, space, colon, value, with no space after the colon.
            Assert.StartsWith("System Name :" + System.Environment.MachineName + "\n", output);
            // The MAC must be six uppercase hex byte pairs joined by dashes.
            Assert.Matches("\nMAC1 :[0-9A-F]{2}(-[0-9A-F]{2}){5}\n", output);
            Assert.Matches("\nip_address1 :\\d+\\.\\d+\\.\\d+\\.\\d+\n", output);
        }

        [Theory]
        [InlineData(null, "OT")]
        [InlineData("ChromeHTML", "CH")]
        [InlineData("FirefoxURL-308046B0AF4A39CB", "FX")]
        [InlineData("SafariURL", "SF")]
        [InlineData("OperaStable", "CH")]
        [InlineData("MSEdgeHTM", "OT")]
        public void DefaultBrowserComesFromTheHttpUserChoice(string progId, string expected)
        {
            // CreateSubKey opens the key or creates it. Passing false to DeleteValue skips the
            // error when no Progid was set, as in the null case, and the finally block clears it
            // even after a failed assertion.
            using (var key = Registry.CurrentUser.CreateSubKey(UserChoice))
            {
                if (progId != null)
                    key.SetValue("Progid", progId);
                try
                {
                    Assert.Equal(expected, new SystemInfo().GetDefaultBrowser());
                }
                finally
                {
                    key.DeleteValue("Progid", false);
                }
            }
        }

        [Fact]
        public void BrowserCodesCollapseToTheStoredCodes()
        {
            var info = new SystemInfo();
            Assert.Equal("CH", info.GetBrowserCode("CH"));
            Assert.Equal("CH", info.GetBrowserCode("OP"));
            Assert.Equal("CH", info.GetBrowserCode("ED"));
            Assert.Equal("FX", info.GetBrowserCode("FX"));
            Assert.Equal("SF", info.GetBrowserCode("SF"));
            // Lower-case "ch" gives "OT", so the match is case-sensitive.
            Assert.Equal("OT", info.GetBrowserCode("ch"));
            Assert.Equal("OT", info.GetBrowserCode(null));
        }

        [Fact]
        public void EncryptedKeyIsTheKeysHexWithTheClientCode()
        {
            // "ab" becomes "6162" ('a' is 0x61, 'b' is 0x62), and the client code "7" is appended,
            // giving "61627".
            Assert.Equal("61627", new SystemInfo().GetEncryptedKey("7", "ab"));
        }
    }
}
