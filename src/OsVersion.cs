using System;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Version of the operating system the program runs on, for the start lines of the log.
    /// </summary>
    public class OsVersion
    {
        public OsVersion()
        {
            var version = Environment.OSVersion.Version;
            MajorVersion = version.Major;
            MinorVersion = version.Minor;
        }

        public int MajorVersion { get; }

        public int MinorVersion { get; }
    }
}
