using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alvotra.FirmwareManager.Communication;
using Xunit;

namespace Alvotra.FirmwareManager.Tests
{
    /// <summary>
    /// Rules of the device link: frames, replies, repeats, image headers and CCR routing.
    /// </summary>
    public class DeviceLinkTests
    {
        /// <summary>
        /// The state byte is placed ahead of the data, so the reply's payload starts with the state
        /// and the given bytes follow it; dstAddr is 0, as in a reply to the host.
        /// </summary>
        private static byte[] Reply(uint src, BProtocolCommandType msg, BProtocolState state, params byte[] data)
        {
            var hdr = new BPROT_HEADER { srcAddr = src, dstAddr = 0, msg = msg };
            return BprotLink.Encode(new BPROT_PACKET { hdr = hdr, request = new BPROT_REQUEST { data = new[] { (byte)state }.Concat(data).ToArray() } });
        }

        /// <summary>A link whose unit answers with the given payloads in turn (null: silence).</summary>
        private static BPROT Link(List<byte[]> sent, params byte[][] answers)
        {
            // Each recv call takes the next answer whatever timeout it is given; once the queue is
            // empty every recv returns null, which Request counts as a time-out.
            var queue = new Queue<byte[]>(answers);
            return new BPROT
            {
                send = packet => { sent.Add(packet); return true; },
                recv = timeout => queue.Count > 0 ? queue.Dequeue() : null,
                packet_repeat = 2,
                tmo = 10,
            };
        }

        [Fact]
        public void FrameWithWrongCrcIsDroppedAndTheNextFrameIsTaken()
        {
            var damaged = SerialLink.Frame(new byte[] { 1, 2, 3 });
            // Flips one bit inside the first frame so that its CRC no longer matches; the two
            // bytes added ahead of it are junk that Take must skip.
            damaged[4] ^= 0x40;
            var bytes = new List<byte> { 0x00, 0x55 };
            bytes.AddRange(damaged);
            bytes.AddRange(SerialLink.Frame(new byte[] { 9, 8 }));

            // The first Take consumes the junk and the damaged frame and reports a CRC error with
            // no payload; the second yields the intact frame, after which the list is empty.
            Assert.Null(SerialLink.Take(bytes, out bool crcError));
            Assert.True(crcError);
            Assert.Equal(new byte[] { 9, 8 }, SerialLink.Take(bytes, out crcError));
            Assert.False(crcError);
            Assert.Empty(bytes);
        }

        [Fact]
        public void RequestIsRepeatedAfterTimeOutAndDamagedFrameUntilPacketRepeatRunsOut()
        {
            var sent = new List<byte[]>();
            // The unit answers with silence, then a CRC-error reply, then success: three sends in
            // all, one first try plus a repeat for each failure.
            var link = Link(sent, null, Reply(0, 0, BProtocolState.BPROT_MSG_CRCERROR),
                Reply(0x0102, BProtocolCommandType.BPROT_MSG_STATUSINFO, BProtocolState.BPROT_MSG_SUCCESS, 7));
            // The result is the payload without its state byte, so the success reply carrying 7
            // gives { 7 }.
            Assert.Equal(new byte[] { 7 }, BprotLink.Request(link, BprotLink.Route("1.0"), BProtocolCommandType.BPROT_MSG_STATUSINFO, new byte[0]));
            Assert.Equal(3, sent.Count);
            // The route for "1.0" is 0x0102, and it is read back from bytes 4 to 7 of the last
            // packet sent.
            Assert.Equal(0x0102u, BitConverter.ToUInt32(sent[2], 4));

            sent.Clear();
            // With no answers at all the request is sent 1 + packet_repeat = 3 times before
            // TimeoutException.
            Assert.Throws<TimeoutException>(() => BprotLink.Request(Link(sent), 0, BProtocolCommandType.BPROT_MSG_RUNFW, new byte[0]));
            Assert.Equal(3, sent.Count);
        }

        [Fact]
        public void RefusedStateThrowsWithoutRepeat()
        {
            var sent = new List<byte[]>();
            // A success reply is queued after the refusal, but a single send shows that a refused
            // state, unlike a CRC error, is not repeated.
            var link = Link(sent, Reply(0, BProtocolCommandType.BPROT_MSG_WRITE_FINISH, BProtocolState.BPROT_MSG_FWCRCERROR),
                Reply(0, BProtocolCommandType.BPROT_MSG_WRITE_FINISH, BProtocolState.BPROT_MSG_SUCCESS));
            var ex = Assert.Throws<IOException>(() => BprotLink.Request(link, 0, BProtocolCommandType.BPROT_MSG_WRITE_FINISH, new byte[0]));
            Assert.Contains("BPROT_MSG_FWCRCERROR", ex.Message);
            Assert.Single(sent);
        }

        [Fact]
        public void ImageHeaderAndLicenceDecoding()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fwm-link-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var uploader = new Uploader();
                var image = DeviceFixture.Make(Path.Combine(dir, "FD_BOOTUPD.bin.enc"), "firmware --type FREEDOM --subsystem bootloader --version 2.3.4 --released 2024-05-01 --size 3001");
                Assert.True(uploader.DecodeFirmware(image, out FirmwareHeaderInfo header));
                Assert.Equal(new object[] { DeviceType.FREEDOM, firmware_subsystem.SUBSYSTEM_BOOTLOADER, (ushort)2, (ushort)3, (ushort)4, 1714521600u, 3001u, false },
                    new object[] { header.DeviceType, header.Subsystem, header.Major, header.Minor, header.Build, header.Released, header.Size, header.Compressed });
                // The file is 64 bytes longer than a body of 3008 bytes, which exceeds the 3001
                // given as size.
                Assert.Equal(64 + 3008, new FileInfo(image).Length);

                var bytes = File.ReadAllBytes(image);
                // Changing one bit at offset 12 makes decoding fail with header set to null; a
                // missing file and a null path also return false rather than throw.
                bytes[12] ^= 1;
                File.WriteAllBytes(image, bytes);
                Assert.False(uploader.DecodeFirmware(image, out header));
                Assert.Null(header);
                Assert.False(uploader.DecodeFirmware(Path.Combine(dir, "none.bin.enc"), out header));
                Assert.False(uploader.DecodeFirmware(null, out header));

                var licence = DeviceFixture.Make(Path.Combine(dir, "a.lic"), "licence --product Freedom --description \"Freedom 2\" --serial FD-7 --owner \"Jane Diver\"");
                Assert.Equal("Jane Diver", uploader.DecodeLicense(licence).owner.Trim());
                // An empty array and a licence cut to its first 255 bytes both decode to null.
                Assert.Null(uploader.DecodeLicense(new byte[0]));
                Assert.Null(uploader.DecodeLicense(File.ReadAllBytes(licence).Take(255).ToArray()));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RoutingReachesEachUnitOfTheCcr()
        {
            // The cable unit is a CCR_CU15, behind it routes 0 and 1, and 1.0 lies behind unit 1.
            using (DeviceFixture.Plugged("--unit cable CCR_CU15 1.3 1.1", "--unit 0 CCR_HS3 1.3 1.0", "--unit 1 CCR_CU 1.2 1.1", "--unit 1.0 CCR_HS3T 1.2 1.0"))
            {
                var uploader = new Uploader();
                try
                {
                    // Port selection talks to the cable unit, so no routing is enabled yet.
                    Assert.True(ComPortTools.SelectComPort(uploader, out DeviceType type));
                    Assert.Equal(DeviceType.CCR_CU15, type);
                    var seen = new List<DeviceType>();
                    foreach (var path in new[] { "0", "1", "1.0" })
                    {
                        uploader.EnableRouting(path);
                        Assert.True(uploader.GetStatusInfo(out BPROT_STATUSINFO status));
                        seen.Add(status.devtype);
                    }
                    Assert.Equal(new[] { DeviceType.CCR_HS3, DeviceType.CCR_CU, DeviceType.CCR_HS3T }, seen.ToArray());

                    // The second control unit runs its firmware: its handset is cut off, the rest answers.
                    uploader.EnableRouting("1");
                    Assert.True(uploader.RunFirmware());
                    uploader.EnableRouting("1.0");
                    Assert.False(uploader.GetStatusInfo(out _));
                    Assert.True(uploader.PingLiberty());
                    // With routing off, requests go to the cable unit again.
                    uploader.DisableRouting();
                    Assert.True(uploader.GetStatusInfo(out BPROT_STATUSINFO cu) && cu.devtype == DeviceType.CCR_CU15);
                }
                finally
                {
                    // The finally block runs before the using block disposes the fixture, so the
                    // port is closed before socat is stopped.
                    uploader.ClosePort();
                }
            }
        }
    }
}
