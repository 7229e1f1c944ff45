/*
 * P/Invoke declarations for Windows driver installation: DiInstallDriver and
 * UpdateDriverForPlugAndPlayDevices from newdev, and SetupCopyOEMInf from setupapi, together with
 * flag values these calls take.
 */
using System;
using System.Runtime.InteropServices;

namespace Alvotra.FirmwareManager {
    public static class NativeInterface {
        public const uint DIIRFLAG_FORCE_INF = 2u;

        /// <summary>
        /// The SPOST values go into the oemSourceMediaType argument of SetupCopyOEMInf. The SP_COPY
        /// values below are bit flags, combined with OR into copyStyle.
        /// </summary>
        public const uint SPOST_NONE = 0u;
        public const uint SPOST_PATH = 1u;
        public const uint SPOST_URL = 2u;
        public const uint SPOST_MAX = 3u;

        public const uint SP_COPY_DELETESOURCE = 1u;
        public const uint SP_COPY_REPLACEONLY = 2u;
        public const uint SP_COPY_NOOVERWRITE = 8u;
        public const uint SP_COPY_OEMINF_CATALOG_ONLY = 262144u;

        /// <summary>
        /// SetLastError = true keeps the Win32 error code, readable through
        /// Marshal.GetLastWin32Error after a false return. CharSet.Unicode selects the
        /// wide-character entry points.
        /// </summary>
        [DllImport("newdev", EntryPoint = "DiInstallDriver", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DiInstallDriver(IntPtr hwndParent, string fullInfPath, uint flags, IntPtr needReboot);

        [DllImport("setupapi", EntryPoint = "SetupCopyOEMInf", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupCopyOEMInf(string sourceInfFileName, string oemSourceMediaLocation, uint oemSourceMediaType, uint copyStyle, IntPtr destinationInfFileName, uint destinationInfFileNameSize, IntPtr requiredSize, IntPtr destinationInfFileNameComponent);

        [DllImport("newdev", EntryPoint = "UpdateDriverForPlugAndPlayDevices", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, string hardwareId, string fullInfPath, uint installFlags, IntPtr bRebootRequired);
    }
}
