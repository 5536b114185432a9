using System;
using System.Configuration;
using System.IO;
using System.Threading;
using ElreRo.Common;
using ElreRo.Hub.Comunication;
using ElreRo.Hub.Comunication.ServiceService;

namespace ElreRo.Hub
{
    /// <summary>
    /// The start: hosts SsServer, runs the engine host (SsClient) in this process, then hosts
    /// SgServer for the GUI, and runs until Ctrl+C or a StopAll envelope.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Opens the hosts, the engine host and the stations; Main and the tests' hub start here.
        /// </summary>
        internal static SgServer Start()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // The cmd.exe stand-in goes first on PATH, so ShellHelper.ExecCmd never runs a real command.
                var cmd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cmd");
                Environment.SetEnvironmentVariable("PATH", cmd + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                Environment.SetEnvironmentVariable("ELRERO_WEB_PROXY_PORT", ConfigurationManager.AppSettings["WebProxyPort"]);
            }
            FileLogger.Log(LogType.FILE, "Program start");
            Action restart = () => FileLogger.Log(LogType.FILE, "Program restart requested");

            var ssServer = new SsServer(restart);
            var ssHost = new SsComunicatorInitializer().InitServerHost<ISsServer>(ssServer);
            var ssClient = new SsClient();
            var sgServer = new SgServer(restart);
            var sgHost = new SgComunicatorInitializer().InitServerHost<ISgServer>(sgServer);
            FileLogger.Log(LogType.FILE, "Program hosts opened");
            return sgServer;
        }

        static void Main()
        {
            var sgServer = Start();
            Console.WriteLine("ElreRo hub started, Ctrl+C stops it");

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();
            sgServer.Stop();
        }
    }
}
