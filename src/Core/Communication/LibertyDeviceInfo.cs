/*
 * Holds the status of up to four units and compares versions against a minimum. Each
 * BPROT_STATUSINFO becomes a DeviceInfo, and the second pair is optional. Parse turns dotted text
 * into a BprotVersion. IsOld orders versions by major, then minor, then build when both sides have
 * one.
 */
using System;

namespace Alvotra.FirmwareManager.Core.Communication
{
    public class LibertyDeviceInfo
    {
        /// <summary>
        /// Cu and Hs are built from their status, which must not be null. Cu2 and Hs2 stay null
        /// when their status is null.
        /// </summary>
        public DeviceInfo Cu, Hs, Cu2, Hs2;

        public LibertyDeviceInfo(BPROT_STATUSINFO statusinfoCu, BPROT_STATUSINFO statusinfoHs,
            BPROT_STATUSINFO statusinfoCu2, BPROT_STATUSINFO statusinfoHs2)
        {
            Cu = new DeviceInfo(statusinfoCu);
            Hs = new DeviceInfo(statusinfoHs);

            if (statusinfoCu2 != null)
                Cu2 = new DeviceInfo(statusinfoCu2);

            if (statusinfoHs2 != null)
                Hs2 = new DeviceInfo(statusinfoHs2);
        }

        public bool IsAnyBootloaderOld(BprotVersion minBootVer)
        {
            // A null-conditional call on an absent unit yields null, and null == true is false, so
            // only units that are present can make this true.
            return Cu?.BootVersion.IsOld(minBootVer) == true || Hs?.BootVersion.IsOld(minBootVer) == true
                || Cu2?.BootVersion.IsOld(minBootVer) == true || Hs2?.BootVersion.IsOld(minBootVer) == true;
        }
    }

    public class BprotVersion
    {
        public BprotVersion(UInt16 major, UInt16 minor, UInt16? build = null)
        {
            Major = major;
            Minor = minor;
            Build = build;
        }

        public UInt16 Major { get; set; }
        public UInt16 Minor { get; set; }
        public UInt16? Build { get; set; }

        public override string ToString()
        {
            // A 0.0 version prints as "-", yet a build is still appended: 0.0 with build 5 prints
            // "-.5", and 2.10 without a build prints "2.10".
            string version = (Major <= 0 && Minor <= 0) ? "-" : $"{Major}.{Minor}";
            return Build.HasValue ? $"{version}.{Build}" : version;
        }
    }

    public static class CfgVersionExtensions
    {
        public static BprotVersion Parse(this string value)
        {
            var version = new BprotVersion(0, 0, null);
            try
            {
                // Missing parts keep 0 or null, so "3" gives 3.0. "3.1.42 beta" gives 3.1.42
                // because only the text before the first space of the third part is read. A null
                // value, a non-number or a number above 65535 throws; the error is logged and
                // rethrown.
                string[] s = value.Split('.');
                if (s.Length > 0)
                {
                    version.Major = UInt16.Parse(s[0]);
                }
                if (s.Length > 1)
                {
                    version.Minor = UInt16.Parse(s[1]);
                }
                if (s.Length > 2)
                {
                    string[] sBuild = s[2].Split(' ');
                    if(sBuild.Length >0)
                    {
                        version.Build = UInt16.Parse(sBuild[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(83008, ex);
                throw;
            }
            return version;
        }

        public static bool IsOld(this BprotVersion deviceVersion, BprotVersion minVersion)
        {
            // A null on either side counts as not old.
            if (deviceVersion == null || minVersion == null)
                return false;

            if (deviceVersion.Major < minVersion.Major)
                return true;
            if (deviceVersion.Major > minVersion.Major)
                return false;
            if (deviceVersion.Minor < minVersion.Minor)
                return true;
            if (deviceVersion.Minor > minVersion.Minor)
                return false;

            int? deviceBuild = deviceVersion.Build;
            int? minBuild = minVersion.Build;

            // A build only matters when both versions have one. With a minimum of 1.2.5, device
            // 1.2.3 is old, while device 1.2 (no build) is not.
            if (deviceBuild < minBuild && deviceBuild != null && minBuild != null)
                return true;

            return false;
        }
    }
}
