using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Alvotra.FirmwareManager.Tests
{
    /// <summary>
    /// Plugs the device stand-in (stubs/Device/device.py) in as /dev/ttyUSB&lt;n&gt; through socat
    /// and unplugs it on Dispose; the units keep what they hold in State. The test process must
    /// run with the pty shim: LD_PRELOAD=stubs/ptyshim/libptyshim.so.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public static readonly string Repo = FindRepo();

        /// <summary>Where the units keep what they hold; deleted on Dispose.</summary>
        public readonly string State = Path.Combine(Path.GetTempPath(), "fwm-unit-" + Guid.NewGuid().ToString("N"));

        public string Port { get; private set; }
        private static int lastPort = 39;
        private Process socat;

        public DeviceFixture()
        {
            if (!File.ReadAllText("/proc/self/maps").Contains("libptyshim"))
                throw new InvalidOperationException("Run the tests with LD_PRELOAD=" + Path.Combine(Repo, "stubs/ptyshim/libptyshim.so") + " (gcc -shared -fPIC -o libptyshim.so ptyshim.c -ldl)");
            Directory.CreateDirectory(State);
        }

        /// <summary>A stand-in plugged in with the arguments, e.g. "--unit cable FREEDOM 2.1 1.0".</summary>
        public static DeviceFixture Plugged(params string[] arguments)
        {
            var device = new DeviceFixture();
            device.Plug(arguments);
            return device;
        }

        public void Plug(params string[] arguments)
        {
            // A port name is not used twice in a run, so an uploader left from an earlier test
            // cannot open the port of a later test's unit.
            int n = Interlocked.Increment(ref lastPort);
            while (File.Exists("/dev/ttyUSB" + n) || Directory.Exists("/dev/ttyUSB" + n))
                n = Interlocked.Increment(ref lastPort);
            Port = "/dev/ttyUSB" + n;
            var command = string.Format("python3 {0} --state {1} {2} --log {1}/device.log", Path.Combine(Repo, "stubs/Device/device.py"), State, string.Join(" ", arguments));
            socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} \"EXEC:{1}\"", Port, command)) { UseShellExecute = false });
            var end = DateTime.Now.AddSeconds(10);
            // The stand-in makes its units' folders when it starts.
            while (!(File.Exists(Port) && File.Exists(Path.Combine(State, "cable", "unit.json"))) && DateTime.Now < end)
                Thread.Sleep(20);
        }

        public void Unplug()
        {
            if (socat == null)
                return;
            using (var kill = Process.Start("kill", "-TERM " + socat.Id))
                kill.WaitForExit();
            socat.WaitForExit(5000);
            socat.Dispose();
            socat = null;
        }

        public void Dispose()
        {
            Unplug();
            Directory.Delete(State, true);
        }

        /// <summary>A number of the unit's unit.json (devtype, fver, bver, floadtime, flen, scpu).</summary>
        public long Status(string field, string route = "cable")
        {
            var json = File.ReadAllText(Path.Combine(State, route, "unit.json"));
            return long.Parse(Regex.Match(json, "\"" + field + "\": (\\d+)").Groups[1].Value);
        }

        /// <summary>A file the unit holds (firmware.bin, bootloader.bin, licence.lic); null when none.</summary>
        public byte[] Held(string name, string route = "cable")
        {
            var path = Path.Combine(State, route, name);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>Runs stubs/Device/make_image.py with the arguments; returns the --out file.</summary>
        public static string Make(string output, string arguments)
        {
            using (var maker = Process.Start(new ProcessStartInfo("python3", string.Format("{0} {1} --out \"{2}\"", Path.Combine(Repo, "stubs/Device/make_image.py"), arguments, output)) { UseShellExecute = false }))
            {
                maker.WaitForExit();
                if (maker.ExitCode != 0)
                    throw new InvalidOperationException("make_image.py " + arguments);
            }
            return output;
        }

        private static string FindRepo()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "Device", "device.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir ?? throw new InvalidOperationException("No stubs/Device above " + AppDomain.CurrentDomain.BaseDirectory + ", " + Assembly.GetExecutingAssembly().Location);
        }
    }
}
