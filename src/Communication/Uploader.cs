using System;
using System.Collections.Generic;
using System.IO;
using Alvotra.Extensions;
using Alvotra.FirmwareManager.Communication;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// The link to the unit in bootloader mode that the wizard holds: the serial port that
    /// ComPortTools.SelectComPort opened, the routing on a CCR and the jobs (status, firmware,
    /// licence). A request on a closed port opens the last port again.
    /// </summary>
    public class Uploader
    {
        /// <summary>
        /// Image bytes in one BPROT_MSG_WRITE_PAGE; licence bytes in one licence request.
        /// </summary>
        public const int PageSize = 256, LicensePageSize = 128;

        public int BaudRate = 115200;

        /// <summary>
        /// Pause in microseconds between the pieces of SendFreedomDataBy bytes of a frame.
        /// </summary>
        public int FdDelayValue = 0;

        /// <summary>
        /// Pause in microseconds after each page.
        /// </summary>
        public int FdDelayPageValue = 0;

        public int SendFreedomDataBy = 64;

        /// <summary>
        /// How many times IncDelays slowed the sending down.
        /// </summary>
        public int IncDelaysCount { get; private set; }

        private readonly object sync = new object();
        private SerialLink link;
        private string portName;

        /// <summary>
        /// dstAddr of the requests: 0 for the unit on the cable, see BprotLink.Route.
        /// </summary>
        private uint route;

        public bool IsOpen
        {
            get { return link != null; }
        }

        /// <summary>
        /// Opens the port at BaudRate with routing off; false when it cannot be opened.
        /// </summary>
        public bool OpenPort(string name)
        {
            lock (sync)
            {
                ClosePort();
                try
                {
                    link = new SerialLink(name, BaudRate);
                    portName = name;
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.WarnFormat(86010, "Cannot open {0}: {1}", name, ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Closes the port and turns routing off.
        /// </summary>
        public void ClosePort()
        {
            lock (sync)
            {
                route = 0;
                if (link == null)
                    return;
                try
                {
                    link.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.WarnFormat(86011, "Closing {0}: {1}", portName, ex.Message);
                }
                link = null;
            }
        }

        /// <summary>
        /// Slows the sending down after a failed write: longer pauses between pieces and pages,
        /// within the values CheckSerialPort offers.
        /// </summary>
        public void IncDelays()
        {
            IncDelaysCount++;
            FdDelayValue = Math.Min(FdDelayValue + 500, 4000);
            FdDelayPageValue = FdDelayPageValue < 1000 ? 1000 : Math.Min(FdDelayPageValue + 500, 4000);
            Logger.InfoFormat(86012, "Sending slowed down ({0}): delay {1} us, page delay {2} us", IncDelaysCount, FdDelayValue, FdDelayPageValue);
        }

        /// <summary>
        /// Requests go to the unit on routing path path of the CCR: "0" the handset, "1" the
        /// second control unit, "1.0" its handset.
        /// </summary>
        public void EnableRouting(string path)
        {
            route = BprotLink.Route(path);
            Logger.InfoFormat(86013, "Routing to {0}", path);
        }

        /// <summary>
        /// Requests go to the unit on the cable.
        /// </summary>
        public void DisableRouting()
        {
            route = 0;
        }

        /// <summary>
        /// True when the unit on the cable answers, whatever the routing.
        /// </summary>
        public bool PingLiberty()
        {
            return GetStatusInfo(0, out _);
        }

        /// <summary>
        /// Status of the unit the routing leads to; false when it does not answer.
        /// </summary>
        public bool GetStatusInfo(out BPROT_STATUSINFO statusInfo)
        {
            return GetStatusInfo(route, out statusInfo);
        }

        /// <summary>
        /// Status of the unit at dstAddr; false when it does not answer.
        /// </summary>
        public bool GetStatusInfo(uint dstAddr, out BPROT_STATUSINFO statusInfo)
        {
            statusInfo = null;
            try
            {
                var data = Request(dstAddr, BProtocolCommandType.BPROT_MSG_STATUSINFO, new byte[0]);
                if (data.Length < BPROT_STATUSINFO.BPROT_STATUSINFO_sizeof)
                    return false;
                statusInfo = new BPROT_STATUSINFO
                {
                    devtype = (DeviceType)data[0],
                    fver = data.GetUInt16(1),
                    bver = data.GetUInt16(3),
                    floadtime = data.GetUInt32(5),
                    flen = data.GetUInt32(9),
                    scpu = data.GetUInt32(13),
                };
                return true;
            }
            catch (Exception ex)
            {
                Logger.WarnFormat(86014, "No status: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the image: BPROT_MSG_WRITE_START with its header, the image with its filler in
        /// pages (BPROT_MSG_WRITE_PAGE_ENC for an encrypted *.enc image, sent as it is), then
        /// BPROT_MSG_WRITE_FINISH, at which the unit checks size and CRC. Reports 100 % only when
        /// the unit took the image; throws when a step is refused or not answered.
        /// </summary>
        public void WriteFirmware(string fileName, WriteBackgroundWorker worker)
        {
            var image = File.ReadAllBytes(fileName);
            var header = FirmwareHeaderInfo.Decode(image);
            if (header == null)
                throw new InvalidDataException("Not a firmware image: " + fileName);
            var pageMsg = fileName.EndsWith(".enc", StringComparison.OrdinalIgnoreCase) ? BProtocolCommandType.BPROT_MSG_WRITE_PAGE_ENC : BProtocolCommandType.BPROT_MSG_WRITE_PAGE;
            int toSend = image.Length - t_firmware_hdr.t_firmware_hdr_sizeof;
            Logger.InfoFormat(86015, "Writing {0} ({1} {2}.{3}.{4}, {5:N0} B)", Path.GetFileName(fileName), header.Subsystem, header.Major, header.Minor, header.Build, toSend);
            worker?.Report(0, 0, toSend);

            var hdr = new byte[t_firmware_hdr.t_firmware_hdr_sizeof];
            Buffer.BlockCopy(image, 0, hdr, 0, hdr.Length);
            Request(route, BProtocolCommandType.BPROT_MSG_WRITE_START, hdr);
            for (int sent = 0; sent < toSend;)
            {
                int count = Math.Min(PageSize, toSend - sent);
                var page = new byte[4 + count];
                page.Put(0, (uint)sent, 4);
                Buffer.BlockCopy(image, t_firmware_hdr.t_firmware_hdr_sizeof + sent, page, 4, count);
                Request(route, pageMsg, page);
                sent += count;
                SerialLink.Delay(FdDelayPageValue);
                worker?.Report((int)(sent * 99L / toSend), sent, toSend);
            }
            Request(route, BProtocolCommandType.BPROT_MSG_WRITE_FINISH, new byte[0]);
            Logger.InfoFormat(86016, "The unit took {0}", Path.GetFileName(fileName));
            worker?.Report(100, toSend, toSend);
        }

        /// <summary>
        /// Starts what the unit was last given: a main firmware runs (the unit stops answering),
        /// a bootloader restarts the unit. False when the unit refused or did not answer.
        /// </summary>
        public bool RunFirmware()
        {
            try
            {
                Request(route, BProtocolCommandType.BPROT_MSG_RUNFW, new byte[0]);
                Logger.Info(86017, "Firmware started");
                return true;
            }
            catch (Exception ex)
            {
                Logger.WarnFormat(86018, "Running the firmware: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the licence file in pieces (BPROT_MSG_WRITE_LICENSE), then
        /// BPROT_MSG_LICENSE_FINISH, at which the unit checks it. Throws when a step is refused.
        /// </summary>
        public void WriteLicense(string fileName, WriteBackgroundWorker worker)
        {
            var licence = File.ReadAllBytes(fileName);
            if (License.Decode(licence) == null)
                throw new InvalidDataException("Not a licence: " + fileName);
            worker?.Report(0, 0, licence.Length);
            for (int sent = 0; sent < licence.Length;)
            {
                int count = Math.Min(LicensePageSize, licence.Length - sent);
                var piece = new byte[4 + count];
                piece.Put(0, (uint)sent, 4);
                Buffer.BlockCopy(licence, sent, piece, 4, count);
                Request(route, BProtocolCommandType.BPROT_MSG_WRITE_LICENSE, piece);
                sent += count;
                worker?.Report((int)(sent * 99L / licence.Length), sent, licence.Length);
            }
            Request(route, BProtocolCommandType.BPROT_MSG_LICENSE_FINISH, new byte[0]);
            Logger.InfoFormat(86019, "The unit took the licence {0}", Path.GetFileName(fileName));
            worker?.Report(100, licence.Length, licence.Length);
        }

        /// <summary>
        /// Reads the unit's licence into the file, with progress; throws when the unit holds none.
        /// </summary>
        public void ReadLicense(string fileName, ReadLicenseBackgroundWorker worker)
        {
            var licence = ReadLicense(worker);
            if (licence.Length == 0)
                throw new InvalidDataException("The unit holds no licence");
            File.WriteAllBytes(fileName, licence);
            Logger.InfoFormat(86020, "Licence saved to {0}", fileName);
            worker?.Report(100, licence.Length, licence.Length);
        }

        /// <summary>
        /// Reads the unit's licence into the buffer (empty when it holds none), and into the file
        /// when one is named. False, with no buffer, when the unit did not answer.
        /// </summary>
        public bool ReadLicense(string fileName, out byte[] buffer)
        {
            buffer = null;
            try
            {
                buffer = ReadLicense((ReadLicenseBackgroundWorker)null);
                if (!string.IsNullOrEmpty(fileName))
                    File.WriteAllBytes(fileName, buffer);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WarnFormat(86021, "Reading the licence: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// BPROT_MSG_READ_LICENSE takes offset (u32) and count (u16) and answers the licence's
        /// whole length (u16, 0 when the unit holds none) and the bytes asked for.
        /// </summary>
        private byte[] ReadLicense(ReadLicenseBackgroundWorker worker)
        {
            var licence = new List<byte>();
            while (true)
            {
                var ask = new byte[6];
                ask.Put(0, (uint)licence.Count, 4);
                ask.Put(4, LicensePageSize, 2);
                var data = Request(route, BProtocolCommandType.BPROT_MSG_READ_LICENSE, ask);
                int total = data.GetUInt16(0);
                for (int i = 2; i < data.Length; i++)
                    licence.Add(data[i]);
                if (licence.Count >= total || data.Length == 2)
                    return licence.ToArray();
                worker?.Report((int)(licence.Count * 99L / total), licence.Count, total);
            }
        }

        /// <summary>
        /// Reads the header of an image; false when there is no file or its header is bad.
        /// </summary>
        public bool DecodeFirmware(string fileName, out FirmwareHeaderInfo header)
        {
            header = null;
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return false;
            var data = new byte[t_firmware_hdr.t_firmware_hdr_sizeof];
            using (var stream = File.OpenRead(fileName))
            {
                if (stream.Read(data, 0, data.Length) < data.Length)
                    return false;
            }
            header = FirmwareHeaderInfo.Decode(data);
            return header != null;
        }

        /// <summary>
        /// The licence in the file; null when there is none.
        /// </summary>
        public License DecodeLicense(string fileName)
        {
            return string.IsNullOrEmpty(fileName) || !File.Exists(fileName) ? null : License.Decode(File.ReadAllBytes(fileName));
        }

        public License DecodeLicense(byte[] buffer)
        {
            return License.Decode(buffer);
        }

        /// <summary>
        /// Sends a request on the port, opening the last port again when it was closed.
        /// </summary>
        private byte[] Request(uint dstAddr, BProtocolCommandType msg, byte[] data)
        {
            lock (sync)
            {
                if (link == null)
                {
                    if (portName == null)
                        throw new IOException("No port selected");
                    var keep = route;
                    if (!OpenPort(portName))
                        throw new IOException("Cannot open " + portName);
                    route = keep;
                }
                var current = link;
                var bprot = new BPROT
                {
                    devId = 0,
                    send = payload => current.Send(payload, SendFreedomDataBy, FdDelayValue),
                    recv = current.Receive,
                    packet_repeat = 2,
                    tmo = 250,
                };
                return BprotLink.Request(bprot, dstAddr, msg, data);
            }
        }
    }
}
