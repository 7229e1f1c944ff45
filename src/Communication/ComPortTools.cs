using System;
using System.IO.Ports;
using System.Linq;
using Alvotra.FirmwareManager.Communication;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Finds the serial port of the unit.
    /// </summary>
    public static class ComPortTools
    {
        private static string lastGoodPort, lastLiberty;

        /// <summary>
        /// Finds the port where a unit on the cable answers, the last good port first, and leaves
        /// it open in the uploader; a port that is open and answering is kept. The device type is
        /// that of the unit on the cable; when it is a CCR control unit, the other units of the
        /// CCR are read into Engine.LibertyDeviceInfo and Engine.LibertyMultipleUpload.
        /// </summary>
        public static bool SelectComPort(Uploader uploader, out DeviceType deviceType)
        {
            BPROT_STATUSINFO statusInfo;
            if (uploader.IsOpen && uploader.GetStatusInfo(0, out statusInfo))
            {
                deviceType = statusInfo.devtype;
                ReadLiberty(uploader, statusInfo);
                return true;
            }
            var names = PortNames();
            foreach (var name in names.OrderBy(n => n != lastGoodPort))
            {
                if (uploader.OpenPort(name) && uploader.GetStatusInfo(0, out statusInfo))
                {
                    if (name != lastGoodPort)
                        Logger.InfoFormat(86030, "{0} answers on {1}", statusInfo.devtype, name);
                    lastGoodPort = name;
                    deviceType = statusInfo.devtype;
                    ReadLiberty(uploader, statusInfo);
                    return true;
                }
            }
            uploader.ClosePort();
            Logger.WarnFormat(86031, "No unit answers on the ports: {0}", string.Join(", ", names));
            deviceType = DeviceType.UNDEFINED;
            return false;
        }

        /// <summary>
        /// With a control unit on the cable: the statuses of its handset ("0"), of a second control
        /// unit ("1") and of that one's handset ("1.0"; asked only when "1" answers), whatever
        /// the routing. The upload covers all units at once (All) when there is a second control
        /// unit and both handsets answer, all but the missing handset (OneHandset) when one does
        /// not, else one side at a time (Off). Without the first handset there is no
        /// LibertyDeviceInfo. Any other unit on the cable clears both. Logged when it changes.
        /// </summary>
        private static void ReadLiberty(Uploader uploader, BPROT_STATUSINFO cu)
        {
            if (cu.devtype != DeviceType.CCR_CU && cu.devtype != DeviceType.CCR_CU15)
            {
                Engine.LibertyDeviceInfo = null;
                Engine.LibertyMultipleUpload = null;
                return;
            }
            BPROT_STATUSINFO hs, cu2, hs2 = null;
            uploader.GetStatusInfo(BprotLink.Route("0"), out hs);
            if (uploader.GetStatusInfo(BprotLink.Route("1"), out cu2))
                uploader.GetStatusInfo(BprotLink.Route("1.0"), out hs2);
            Engine.LibertyDeviceInfo = hs == null ? null : new LibertyDeviceInfo(cu, hs, cu2, hs2);
            Engine.LibertyMultipleUpload = cu2 == null ? LibertyMultipleUploadType.Off : hs != null && hs2 != null ? LibertyMultipleUploadType.All : LibertyMultipleUploadType.OneHandset;
            var text = string.Format("CCR: {0}, handset {1}, second control unit {2}, its handset {3}: {4}", cu.devtype,
                hs?.devtype.ToString() ?? "-", cu2?.devtype.ToString() ?? "-", hs2?.devtype.ToString() ?? "-", Engine.LibertyMultipleUpload);
            if (text != lastLiberty)
                Logger.InfoFormat(86032, "{0}", text);
            lastLiberty = text;
        }

        /// <summary>
        /// A port where a unit is plugged in, answering or not; null when there is none.
        /// </summary>
        public static string GetPortName()
        {
            return PortNames().OrderBy(n => n != lastGoodPort).FirstOrDefault();
        }

        /// <summary>
        /// The ports a unit's USB cable can give: on Linux and macOS only USB serial ports
        /// (ttyUSB, ttyACM), as built-in serial ports are listed whether anything is plugged in
        /// or not.
        /// </summary>
        private static string[] PortNames()
        {
            var names = SerialPort.GetPortNames();
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                names = names.Where(n => n.Contains("ttyUSB") || n.Contains("ttyACM")).ToArray();
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
