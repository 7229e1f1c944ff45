using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Alvotra.FirmwareManager.Tests
{
    /// <summary>
    /// The update server stand-in (stubs/UpdateServer) in this process, on a free 127.0.0.1 port,
    /// serving a copy of the sample site (stubs/UpdateServer/site, built by make_site.py) in a
    /// temporary folder, so a test may change it and read the reports it stored.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly UpdateServer.Server server;

        public readonly string Folder;

        static StandIn()
        {
            // The test host has no entry assembly, and StartPage reads the program's version from
            // it. Under Mono, running an assembly makes it the entry assembly of a domain that has
            // none: the stand-in, run without arguments, prints its usage and returns (version 1.0.0.0).
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(UpdateServer.Server).Assembly.Location);
        }

        public StandIn(string managerVersion)
        {
            Folder = Path.Combine(Path.GetTempPath(), "fwm-site-" + Guid.NewGuid().ToString("N"));
            Copy(SamplePath(""), Folder);
            File.WriteAllText(Path.Combine(Folder, "version.txt"), managerVersion);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new UpdateServer.Server(port, Folder);
            server.Start();
        }

        /// <summary>The server's address with a slash at the end, as WizardHarness.Start takes it.</summary>
        public string Url
        {
            get { return server.BaseUrl + "/"; }
        }

        /// <summary>A file of the sample site in the repository.</summary>
        public static string SamplePath(string name)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "FirmwareManager.slnx")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "UpdateServer", "site", name);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                if (Path.GetFileName(dir) != "reports")
                    Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>Stops answering; the address then counts as offline.</summary>
        public void Stop()
        {
            server.Dispose();
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>Waits until the program has exited: Application.Exit closed the wizard.</summary>
        public static void WaitForExit(WizardHarness h)
        {
            var end = DateTime.Now.AddSeconds(20);
            while (!h.Form.IsDisposed && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.True(h.Form.IsDisposed, "the program did not exit");
        }
    }

    /// <summary>
    /// Setup/ beside the running program (the test host here), where DownloadManager puts the
    /// setup file; removed again if the test made it.
    /// </summary>
    public sealed class SetupFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(Application.StartupPath, "Setup");

        private readonly bool existed;

        public SetupFolder()
        {
            existed = Directory.Exists(Path);
        }

        public void Dispose()
        {
            if (existed)
                File.Delete(System.IO.Path.Combine(Path, "AlreTecSetup.exe"));
            else if (Directory.Exists(Path))
                Directory.Delete(Path, true);
        }
    }
}
