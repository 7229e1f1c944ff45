namespace Alvotra.FirmwareManager {
    /// <summary>
    /// Status bytes that the device returns in protocol replies; only 200 means success.
    /// </summary>
    public enum BProtocolState {
        BPROT_MSG_SUCCESS = 200,

        BPROT_MSG_ERROR = 255,

        BPROT_MSG_CRCERROR = 254,

        BPROT_MSG_FWCRCERROR = 253,

        BPROT_MSG_HDRCRCERROR = 252,
    }
    
    /// <summary>
    /// Firmware part that an image is meant for.
    /// </summary>
    public enum firmware_subsystem {
        
        SUBSYSTEM_MAIN_FW = 0,
        
        SUBSYSTEM_BOOTLOADER = 1,
        
        SUBSYSTEM_BOOTUPDATER = 2,
        
        SUBSYSTEM_FONTS = 3,
        
        SUBSYSTEM_TEXTS = 4,
        
        SUBSYSTEM_PROTSTACK = 5,
    }
    
    public enum firmware_variant {
        
        FWV_RELEASE = 0,
        
        FWV_CANDIDATE = 1,
        
        FWV_BETA = 2,
        
        FWV_ALFA = 3,
    }
    
    public enum firmware_format {
        
        FW_FMT_IMAGE = 0,
        
        FW_FMT_NRF = 1,
    }
    
    public enum firmware_compression {
        
        FW_COMPRESSION_NONE = 0,
        
        FW_COMPRESSION_LZS = 1,
    }
    
    /// <summary>
    /// RSA public key as raw modulus and exponent bytes.
    /// </summary>
    public struct rsa_key {
        
        public byte[] modulus;
        
        public byte[] pub;
    }
    
    /// <summary>
    /// Command codes start at 100, so they stay apart from the status codes at 200 and above.
    /// </summary>
    public enum BProtocolCommandType {
        
        BPROT_MSG_STATUSINFO = 100,
        
        BPROT_MSG_WRITE_FINISH = 101,
        
        BPROT_MSG_WRITE_PAGE = 102,
        
        BPROT_MSG_READ_PAGE = 103,
        
        BPROT_MSG_ERASE_FLASH = 104,
        
        BPROT_MSG_RUNFW = 105,
        
        BPROT_MSG_LICENSE_FINISH = 106,
        
        BPROT_MSG_WRITE_LICENSE = 107,
        
        BPROT_MSG_READ_LICENSE = 108,
        
        BPROT_MSG_WRITE_START = 109,

        /// <summary>
        /// Encrypted counterpart of BPROT_MSG_WRITE_PAGE.
        /// </summary>
        BPROT_MSG_WRITE_PAGE_ENC = 110,
    }
    
    public struct BPROT_HEADER {
        
        public uint srcAddr;
        
        public uint dstAddr;
        
        public BProtocolCommandType msg;
        
        /// <summary>
        /// Payload length in bytes that follows the header.
        /// </summary>
        public ushort datalen;
    }
    
    public struct BPROT_PACKET {
        
        public BPROT_HEADER hdr;
        
        public BPROT_REQUEST request;
        
        public BPROT_RESPONSE response;
    }
    
    public struct BPROT {
        
        public byte devId;
        
        public p1.P1_receive recv;
        
        public p1.P1_send send;
        
        /// <summary>
        /// How many times a packet is sent again before the exchange gives up.
        /// </summary>
        public uint packet_repeat;
        
        public ushort tmo;
    }

    /// <summary>
    /// Status of a unit as BPROT_MSG_STATUSINFO returns it (17 bytes on the wire, little-endian:
    /// devtype u8, fver u16, bver u16, floadtime u32, flen u32, scpu u32).
    /// </summary>
    public class BPROT_STATUSINFO {
        
        public DeviceType devtype;
        
        /// <summary>
        /// Main firmware version: major in the high byte, minor in the low byte.
        /// </summary>
        public ushort fver;
        
        /// <summary>
        /// Bootloader version, coded as fver.
        /// </summary>
        public ushort bver;
        
        /// <summary>
        /// Time of the last successful write, seconds since 1970; 0 when never written.
        /// </summary>
        public uint floadtime;
        
        /// <summary>
        /// Size in bytes of the main firmware the unit holds.
        /// </summary>
        public uint flen;
        
        /// <summary>
        /// Identifier of the unit's CPU.
        /// </summary>
        public uint scpu;
        
        public const int BPROT_STATUSINFO_sizeof = 17;
    }
    
    /// <summary>
    /// Payload that follows the header of a request.
    /// </summary>
    public struct BPROT_REQUEST {
        
        public byte[] data;
    }
    
    /// <summary>
    /// A reply: its first payload byte is the state, the rest is the data.
    /// </summary>
    public struct BPROT_RESPONSE {
        
        public BProtocolState state;
        
        public byte[] data;
    }
    
    /// <summary>
    /// Link layer. A frame is P1_START, the payload length (u16, little-endian), the payload (a
    /// BPROT packet) and the CRC-16/CCITT (polynomial 0x1021, start 0xFFFF, u16 little-endian) of
    /// the length bytes and the payload.
    /// </summary>
    public class p1 {
        
        public const byte P1_START = 0x7E;
        
        /// <summary>
        /// Bytes a frame adds to its payload: start, length and CRC.
        /// </summary>
        public const int P1_OVERHEAD = 5;
        
        public const int P1_MAX_PAYLOAD = 1024;
        
        /// <summary>
        /// Sends one frame with the payload; false when it could not be sent.
        /// </summary>
        public delegate bool P1_send(byte[] data);
        
        /// <summary>
        /// The payload of the next good frame, or null when none came within timeout ms.
        /// </summary>
        public delegate byte[] P1_receive(ushort timeout);
    }
    
    /// <summary>
    /// Header of a firmware image, 64 bytes, little-endian; the image follows, padded with 0xFF
    /// to a multiple of 8.
    /// </summary>
    public struct t_firmware_hdr {
        
        public const int t_firmware_hdr_sizeof = 64;
        
        public const uint FIRMWARE_MAGIC = 0x57464C41;
        
        /// <summary>
        /// Offset 0.
        /// </summary>
        public uint magic;
        
        /// <summary>
        /// Offset 4: the DeviceType the image is for.
        /// </summary>
        public byte devtype;
        
        /// <summary>
        /// Offset 5: a firmware_subsystem.
        /// </summary>
        public byte subsystem;
        
        /// <summary>
        /// Offset 6: a firmware_variant.
        /// </summary>
        public byte variant;
        
        /// <summary>
        /// Offset 7: a firmware_format.
        /// </summary>
        public byte format;
        
        /// <summary>
        /// Offset 8: a firmware_compression; offset 9 is reserved.
        /// </summary>
        public byte compression;
        
        /// <summary>
        /// Offsets 10, 12 and 14.
        /// </summary>
        public ushort major, minor, build;
        
        /// <summary>
        /// Offset 16: seconds since 1970-01-01 UTC.
        /// </summary>
        public uint released;
        
        /// <summary>
        /// Offset 20: image bytes before the filler.
        /// </summary>
        public uint size;
        
        /// <summary>
        /// Offset 24: CRC-32 (zlib) of the size image bytes; offsets 28 to 59 are zero.
        /// </summary>
        public uint crc;
        
        /// <summary>
        /// Offset 60: CRC-32 (zlib) of header bytes 0 to 59.
        /// </summary>
        public uint hdrcrc;
    }
}
