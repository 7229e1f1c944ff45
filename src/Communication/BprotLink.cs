using System;
using System.IO;
using Alvotra.Extensions;

namespace Alvotra.FirmwareManager.Communication
{
    /// <summary>
    /// BPROT packets over a p1 link. A packet is BPROT_HEADER (srcAddr u32, dstAddr u32, msg u8,
    /// datalen u16; little-endian, 11 bytes) and datalen bytes of payload. A request's payload is
    /// BPROT_REQUEST.data; a reply has srcAddr and dstAddr swapped, the msg of the request, and as
    /// payload the state (a BProtocolState byte) and then BPROT_RESPONSE.data.
    /// dstAddr routes a request on a CCR: 0 is the unit on the cable; each hop of a routing path
    /// ("0", "1", "1.0") is one byte, hop number + 1, the first hop in the lowest byte.
    /// </summary>
    public static class BprotLink
    {
        public const int BPROT_HEADER_sizeof = 11;

        /// <summary>
        /// The bytes of a request packet: its header and request data.
        /// </summary>
        public static byte[] Encode(BPROT_PACKET request)
        {
            var payload = request.request.data;
            var packet = new byte[BPROT_HEADER_sizeof + payload.Length];
            packet.Put(0, request.hdr.srcAddr, 4);
            packet.Put(4, request.hdr.dstAddr, 4);
            packet[8] = (byte)request.hdr.msg;
            packet.Put(9, (uint)payload.Length, 2);
            Buffer.BlockCopy(payload, 0, packet, BPROT_HEADER_sizeof, payload.Length);
            return packet;
        }

        /// <summary>
        /// The reply in a p1 payload; false when it is no whole reply packet.
        /// </summary>
        public static bool DecodeReply(byte[] payload, out BPROT_PACKET packet)
        {
            packet = new BPROT_PACKET();
            if (payload.Length < BPROT_HEADER_sizeof + 1 || payload.GetUInt16(9) != payload.Length - BPROT_HEADER_sizeof)
                return false;
            packet.hdr = new BPROT_HEADER
            {
                srcAddr = payload.GetUInt32(0),
                dstAddr = payload.GetUInt32(4),
                msg = (BProtocolCommandType)payload[8],
                datalen = payload.GetUInt16(9),
            };
            packet.response.state = (BProtocolState)payload[BPROT_HEADER_sizeof];
            packet.response.data = new byte[payload.Length - BPROT_HEADER_sizeof - 1];
            Buffer.BlockCopy(payload, BPROT_HEADER_sizeof + 1, packet.response.data, 0, packet.response.data.Length);
            return true;
        }

        /// <summary>
        /// The routing address of a path such as "1.0"; null or empty is the unit on the cable.
        /// </summary>
        public static uint Route(string path)
        {
            uint address = 0;
            if (string.IsNullOrEmpty(path))
                return address;
            var hops = path.Split('.');
            for (int i = 0; i < hops.Length; i++)
                address |= (uint)(byte.Parse(hops[i]) + 1) << (8 * i);
            return address;
        }

        /// <summary>
        /// Sends the request to dstAddr and returns the data of the reply. The packet is sent again,
        /// up to packet_repeat more times, when no good reply comes within tmo ms or the unit
        /// answers BPROT_MSG_CRCERROR (it got a damaged frame). Throws TimeoutException when no
        /// reply came at all and IOException when the unit refused the request with another state.
        /// </summary>
        public static byte[] Request(BPROT bprot, uint dstAddr, BProtocolCommandType msg, byte[] data)
        {
            var request = Encode(new BPROT_PACKET
            {
                hdr = new BPROT_HEADER { srcAddr = bprot.devId, dstAddr = dstAddr, msg = msg, datalen = (ushort)data.Length },
                request = new BPROT_REQUEST { data = data },
            });
            for (uint attempt = 0; attempt <= bprot.packet_repeat; attempt++)
            {
                var payload = bprot.send(request) ? bprot.recv(bprot.tmo) : null;
                if (payload == null || !DecodeReply(payload, out BPROT_PACKET reply))
                {
                    Logger.WarnFormat(86001, "No answer to {0} (attempt {1})", msg, attempt + 1);
                    continue;
                }
                if (reply.response.state == BProtocolState.BPROT_MSG_CRCERROR)
                {
                    Logger.WarnFormat(86002, "The unit got a damaged frame of {0} (attempt {1})", msg, attempt + 1);
                    continue;
                }
                if (reply.hdr.msg != msg || reply.hdr.srcAddr != dstAddr)
                {
                    Logger.WarnFormat(86003, "Answer {0} from {1:X} does not fit {2} to {3:X}", reply.hdr.msg, reply.hdr.srcAddr, msg, dstAddr);
                    continue;
                }
                if (reply.response.state != BProtocolState.BPROT_MSG_SUCCESS)
                    throw new IOException(string.Format("The unit refused {0}: {1}", msg, reply.response.state));
                return reply.response.data;
            }
            throw new TimeoutException(string.Format("The unit did not answer {0}", msg));
        }
    }
}
