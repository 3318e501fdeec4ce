/*
 * Runs the built WelvoBex.exe under Mono from a copy of the test output folder, with its own
 * WelvoBex.exe.config, stubs/ first on PATH and the given standard input, and returns what it
 * printed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WelvoBex.Tests
{
    static class ProgramRun
    {
        public static readonly string Stubs = FindStubs();

        static string FindStubs()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        /// <summary>
        /// Copies the program and its libraries to a new folder and writes the two settings there.
        /// </summary>
        public static string Install(string baseAddress, string clientCode)
        {
            string dir = Path.Combine(Path.GetTempPath(), "welvobex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (file.EndsWith(".dll") || file.EndsWith(".exe"))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(dir, "WelvoBex.exe.config"),
                "<configuration><appSettings>" +
                "<add key=\"BASEADDRESS\" value=\"" + baseAddress + "\" />" +
                "<add key=\"CLIENTCODE\" value=\"" + clientCode + "\" />" +
                "</appSettings></configuration>");
            return dir;
        }

        public static string Run(string args, string input, string baseAddress = "http://127.0.0.1:1", string clientCode = "1001")
        {
            string dir = Install(baseAddress, clientCode);
            var psi = new ProcessStartInfo("mono", "WelvoBex.exe " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Directory.Delete(dir, true);
                return output;
            }
        }
    }
}
