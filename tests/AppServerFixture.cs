/*
 * Starts KSoTipvaServer.exe under mono as a child process on a free loopback port, collects each
 * line it writes to standard output, and lets tests wait for a given line. The constructor climbs
 * from the test binary folder to the folder holding KSoTipvaBD.slnx to find the built exe. Start
 * blocks until the listening line appears. Restart kills the process and relaunches it on the same
 * port, which drops every session and every table the process held in memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KSoTipvaBD.Tests
{
    //Arranca el sustituto del servidor de aplicaciones (stubs/KSoTipvaServer) bajo Mono en un puerto libre
    public sealed class AppServerFixture : IDisposable
    {
        private readonly string exe;
        private readonly List<string> lines = new List<string>();
        private Process server;

        public int Port { get; private set; }

        public AppServerFixture()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "KSoTipvaBD.slnx")))
                dir = Path.GetDirectoryName(dir);
            exe = Path.Combine(dir, "stubs", "KSoTipvaServer", "bin", "Debug", "net48", "KSoTipvaServer.exe");
            Port = FreePort();
            Start();
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose an unused port, which is read back and then
        /// released so the caller can bind it.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Start()
        {
            // Clearing first keeps Line from matching output of the previous process after a
            // Restart, such as an old ProgramLogin line.
            lock (lines)
                lines.Clear();
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port) { RedirectStandardOutput = true });
            server.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    lock (lines)
                        lines.Add(e.Data);
            };
            server.BeginOutputReadLine();
            Line("KSoTipvaServer listening");
        }

        //La ultima linea que el sustituto imprimio y que empieza con start
        public string Line(string start)
        {
            // Polls up to 600 times at 50 ms, about 30 seconds. The lock is shared with the output
            // handler, which adds lines on another thread. The newest match wins, so the line of a
            // later, repeated request shadows earlier ones.
            for (int i = 0; i < 600; i++)
            {
                lock (lines)
                {
                    string line = lines.LastOrDefault(l => l.StartsWith(start));
                    if (line != null)
                        return line;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("The app-server stand-in printed no line starting with " + start);
        }

        public void Restart()
        {
            Dispose();
            Start();
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
