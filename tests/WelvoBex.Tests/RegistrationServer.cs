/*
 * Starts stubs/register_server.py on a free loopback port for the tests of one class, counts the
 * registration requests it logs, and ends it when the tests are done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WelvoBex.Tests
{
    public class RegistrationServer : IDisposable
    {
        readonly Process server;
        int requests;

        public string BaseAddress { get; }

        public int Requests { get { return Volatile.Read(ref requests); } }

        public RegistrationServer()
        {
            // Port 0 lets the OS choose a free port, which is released again so the Python server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseAddress = "http://127.0.0.1:" + port;

            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(ProgramRun.Stubs, "register_server.py") + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            server = Process.Start(psi);
            // The handler runs on a reader thread, so it uses Interlocked here while Requests
            // reads with Volatile.
            server.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.Contains("POST /api/core/device/register"))
                    Interlocked.Increment(ref requests);
            };
            server.BeginErrorReadLine();

            // This probes up to 101 times, 100 ms apart. From i = 100 on, the filter no longer
            // catches the SocketException, so it escapes the constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var probe = new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Waiting after Kill ensures the server has exited before disposal returns.
            server.Kill();
            server.WaitForExit();
        }
    }
}
