// Stand-in for the manager's installer (AlreTecSetup.exe on the update server). It installs
// nothing: it only records that it ran, so a run or a test can see that DownloadManager
// downloaded and started it. make_site.py compiles it with mcs into the sample site.
//
// The record is one line "<time> AlreTecSetup ran from <its path> <arguments>", appended to the
// file named by the environment variable ALRETEC_SETUP_MARKER, else to AlreTecSetup.ran beside
// the program.
using System;
using System.IO;
using System.Reflection;

internal static class AlreTecSetup
{
    private static void Main(string[] args)
    {
        var self = Assembly.GetExecutingAssembly().Location;
        var marker = Environment.GetEnvironmentVariable("ALRETEC_SETUP_MARKER");
        if (string.IsNullOrEmpty(marker))
            marker = Path.Combine(Path.GetDirectoryName(self), "AlreTecSetup.ran");
        File.AppendAllText(marker, string.Format("{0:yyyy-MM-dd HH:mm:ss} AlreTecSetup ran from {1} {2}{3}", DateTime.Now, self, string.Join(" ", args), Environment.NewLine));
    }
}
