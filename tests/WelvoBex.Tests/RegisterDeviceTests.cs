/*
 * Runs the program end to end against one shared registration server, feeding a browser choice on
 * standard input and matching what it prints. Each Run installs a fresh copy with its own
 * BASEADDRESS and CLIENTCODE, so tests can vary the address and client code independently. The
 * last test instead loads the program into a separate AppDomain. It calls the non-public
 * RegisterDevice twice by reflection, reads the captured console text back through AppDomain data
 * and compares the server's request count before and after.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WelvoBex.Tests
{
    public class RegisterDeviceTests : IClassFixture<RegistrationServer>
    {
        const string Menu = "Please select an option and enter.";
        readonly RegistrationServer server;

        public RegisterDeviceTests(RegistrationServer server)
        {
            this.server = server;
        }

        [Fact]
        public void ChromeOpensTheAuthenticatorPageWithTheEncodedKey()
        {
            string output = ProgramRun.Run("", "C\n", server.BaseAddress);
            Assert.Contains(Menu, output);
            // The key part must be exactly 64 uppercase hex characters followed directly by the
            // client code 1001 with no separator, then a newline.
            Assert.Matches("chrome opened " + Regex.Escape(server.BaseAddress) + "/authenticatior/[0-9A-F]{64}1001\n", output);
        }

        [Fact]
        public void FirefoxOpensTheLoginPageWithKeyAuthKeyAndClient()
        {
            // Lower-case "f" is enough to pick Firefox, and both keys are 32 lower-case hex
            // characters.
            string output = ProgramRun.Run("", "f\n", server.BaseAddress);
            Assert.Matches("firefox opened " + Regex.Escape(server.BaseAddress) + "/account/login\\?key=[0-9a-f]{32}&authKey=[0-9a-f]{32}&client=1001\n", output);
        }

        [Fact]
        public void RefusedRegistrationShowsNoMenuAndOpensNoBrowser()
        {
            // With client code "0" the test expects neither the menu nor any browser line in the
            // output.
            string output = ProgramRun.Run("", "C\n", server.BaseAddress, "0");
            Assert.DoesNotContain(Menu, output);
            Assert.DoesNotContain("opened", output);
        }

        [Fact]
        public void UnreachableServerPrintsTheError()
        {
            string output = ProgramRun.Run("", "C\n");
            Assert.Equal("Connection refused", output.Trim());
        }

        [Fact]
        public void NonNumericClientCodePrintsTheFormatError()
        {
            // The expected message comes from the same runtime instead of a literal, so the
            // assertion follows that runtime's wording.
            string expected = Assert.Throws<FormatException>(() => Convert.ToDecimal("abc")).Message;
            string output = ProgramRun.Run("", "C\n", server.BaseAddress, "abc");
            Assert.Equal(expected, output.Trim());
        }

        [Fact]
        public void SecondRegistrationInOneProcessUsesTheCachedKey()
        {
            string dir = ProgramRun.Install(server.BaseAddress, "1001");
            // Pointing ConfigurationFile at the installed config lets the program's settings
            // lookups in this domain see this test's address and client code.
            var domain = AppDomain.CreateDomain("register", null, new AppDomainSetup
            {
                ApplicationBase = dir,
                ConfigurationFile = Path.Combine(dir, "WelvoBex.exe.config")
            });
            // Counting relative to a snapshot lets the other tests in this class share the server
            // without disturbing the result.
            int before = server.Requests;
            domain.DoCallBack(RegisterTwice);
            string output = (string)domain.GetData("output");
            AppDomain.Unload(domain);
            // Server log lines are read asynchronously, so the pause gives the register POST time
            // to reach the counter.
            Thread.Sleep(500);

            Assert.Equal(1, server.Requests - before);
            Assert.Single(Regex.Matches(output, Regex.Escape(Menu)));
            // Both calls end in a shell hand-off of the login URL, which Mono 6.8 reports as
            // "Cannot find the specified file": the first for input X, the second for the cached key.
            Assert.EndsWith("Cannot find the specified file\nCannot find the specified file\n", output);
        }

        /// <summary>
        /// Runs inside the new domain, so the console redirection stays there; the text crosses
        /// back as a string through SetData.
        /// </summary>
        static void RegisterTwice()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // A single line of input serves both calls.
            Console.SetIn(new StringReader("X\n"));
            // Each call returns a Task that is waited on, so both registrations finish before the
            // output is stored.
            MethodInfo register = typeof(Program).GetMethod("RegisterDevice", BindingFlags.NonPublic | BindingFlags.Static);
            ((Task)register.Invoke(null, null)).Wait();
            ((Task)register.Invoke(null, null)).Wait();
            AppDomain.CurrentDomain.SetData("output", output.ToString());
        }
    }
}
