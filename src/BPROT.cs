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
}
