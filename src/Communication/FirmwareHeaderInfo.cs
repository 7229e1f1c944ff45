using System.Text;
using Alvotra.Extensions;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// The header of a firmware image as the pages show it.
    /// </summary>
    public class FirmwareHeaderInfo
    {
        public t_firmware_hdr Header;

        public ushort Major { get { return Header.major; } }
        public ushort Minor { get { return Header.minor; } }
        public ushort Build { get { return Header.build; } }

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public uint Released { get { return Header.released; } }

        /// <summary>
        /// Image bytes before the filler.
        /// </summary>
        public uint Size { get { return Header.size; } }

        public bool Compressed { get { return Header.compression != (byte)firmware_compression.FW_COMPRESSION_NONE; } }

        public DeviceType DeviceType { get { return (DeviceType)Header.devtype; } }

        public firmware_subsystem Subsystem { get { return (firmware_subsystem)Header.subsystem; } }

        /// <summary>
        /// The header at the start of an image; null when the data is shorter than a header or
        /// its magic or header CRC is wrong.
        /// </summary>
        public static FirmwareHeaderInfo Decode(byte[] data)
        {
            if (data == null || data.Length < t_firmware_hdr.t_firmware_hdr_sizeof)
                return null;
            var hdr = new t_firmware_hdr
            {
                magic = data.GetUInt32(0),
                devtype = data[4],
                subsystem = data[5],
                variant = data[6],
                format = data[7],
                compression = data[8],
                major = data.GetUInt16(10),
                minor = data.GetUInt16(12),
                build = data.GetUInt16(14),
                released = data.GetUInt32(16),
                size = data.GetUInt32(20),
                crc = data.GetUInt32(24),
                hdrcrc = data.GetUInt32(60),
            };
            if (hdr.magic != t_firmware_hdr.FIRMWARE_MAGIC || hdr.hdrcrc != data.Crc32(0, 60))
                return null;
            return new FirmwareHeaderInfo { Header = hdr };
        }
    }

    /// <summary>
    /// A licence (*.lic, 256 bytes): fixed-width ASCII fields padded with spaces, product (16),
    /// description (32), serial (16) and owner (64), then the vendor's signature (128 bytes), which
    /// only the unit checks. The fields keep their padding.
    /// </summary>
    public class License
    {
        public const int License_sizeof = 256;

        public string product, description, serial, owner;

        /// <summary>
        /// The licence in the buffer; null when there is none (null, empty or short).
        /// </summary>
        public static License Decode(byte[] buffer)
        {
            if (buffer == null || buffer.Length < License_sizeof)
                return null;
            return new License
            {
                product = Encoding.ASCII.GetString(buffer, 0, 16),
                description = Encoding.ASCII.GetString(buffer, 16, 32),
                serial = Encoding.ASCII.GetString(buffer, 48, 16),
                owner = Encoding.ASCII.GetString(buffer, 64, 64),
            };
        }
    }
}
