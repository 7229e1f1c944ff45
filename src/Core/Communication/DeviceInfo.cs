/*
 * Turns a raw BPROT_STATUSINFO into values ready to display. The firmware and bootloader versions
 * are split into major and minor, the last write time becomes an optional date, and the firmware
 * size gets a formatted text form.
 */
using System;

namespace Alvotra.FirmwareManager.Core.Communication
{
    public class DeviceInfo
    {
        public DeviceInfo(BPROT_STATUSINFO statusInfo)
        {
            DeviceType = statusInfo.devtype;
            // BitConverter.GetBytes follows the machine's byte order. On a little-endian host,
            // index 1 is the high byte, so fver 0x0203 becomes major 2, minor 3.
            byte[] fVersion = BitConverter.GetBytes(statusInfo.fver);
            byte[] bVersion = BitConverter.GetBytes(statusInfo.bver);

            FwVersion = new BprotVersion(fVersion[1], fVersion[0], null);
            BootVersion = new BprotVersion(bVersion[1], bVersion[0], null);
            Updated = new UpdatedType(statusInfo.floadtime);
            Size = new FwSize(statusInfo.flen);
            Scpu = (int)statusInfo.scpu;
        }
        public DeviceType DeviceType { get; set; }
        public BprotVersion FwVersion { get; set; }
        public BprotVersion BootVersion { get; set; }
        public UpdatedType Updated { get; set; }
        public FwSize Size { get; set; }
        public int Scpu { get; set; }

    }

    public class UpdatedType
    {
        public UpdatedType(long floadTime)
        {
            // A floadtime of 0 gives null, meaning never written. Otherwise the seconds are added
            // to midnight 1970-01-01, so 86400 gives 1970-01-02 00:00:00.
            Updated = floadTime > 0 ? DateTime.Parse("1970-01-01 00:00:00.000").AddSeconds(floadTime) : default(DateTime?);
        }

        public DateTime? Updated { get; set; }

        public override string ToString()
        {
            // Both null and exactly 2000-01-01 00:00:00 show the dashed placeholder instead of a
            // date.
            return Updated.HasValue && Updated != new DateTime(2000, 1, 1) ? Updated.Value.ToString("dd.MM.yyyy HH:mm:ss") : "--.--.---- --:--:--";
        }
    }

    public class FwSize
    {
        public UInt32 Size;

        public FwSize(uint size)
        {
            this.Size = size;
        }
        public override string ToString()
        {
            return string.Format("{0:N0} B", Size);
        }
    }
}
