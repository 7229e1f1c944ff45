using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using Alvotra.Extensions;

namespace Alvotra.FirmwareManager.Communication
{
    /// <summary>
    /// An open serial port to a unit, carrying p1 frames (see p1 in BPROT.cs): Send and Receive
    /// are the P1_send and P1_receive of the link.
    /// </summary>
    public class SerialLink : IDisposable
    {
        private readonly SerialPort port;
        private readonly List<byte> received = new List<byte>();
        private readonly byte[] readBuffer = new byte[512];

        /// <summary>
        /// Time the last frame and its answer take on the wire at the port's baud rate, added to
        /// the answer's time-out.
        /// </summary>
        private int wireTime;

        public SerialLink(string portName, int baudRate)
        {
            port = new SerialPort(portName, baudRate) { ReadTimeout = 100, WriteTimeout = 5000 };
            port.Open();
        }

        /// <summary>
        /// Frames the payload and writes the frame chunk bytes at a time with a pause of delayUs
        /// microseconds between the chunks. Whatever came in before is dropped, so a late answer
        /// to an earlier packet is not taken for the answer to this one.
        /// </summary>
        public bool Send(byte[] payload, int chunk, int delayUs)
        {
            var frame = Frame(payload);
            received.Clear();
            port.DiscardInBuffer();
            chunk = Math.Max(1, chunk);
            for (int i = 0; i < frame.Length; i += chunk)
            {
                if (i > 0)
                    Delay(delayUs);
                port.Write(frame, i, Math.Min(chunk, frame.Length - i));
            }
            wireTime = (int)((frame.Length + p1.P1_MAX_PAYLOAD / 4) * 10000L / port.BaudRate);
            return true;
        }

        /// <summary>
        /// The payload of the next frame, or null when no whole frame came within timeout ms (plus
        /// the wire time) or the frame's CRC is wrong.
        /// </summary>
        public byte[] Receive(ushort timeout)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeout + wireTime);
            while (true)
            {
                var payload = Take(received, out bool crcError);
                if (payload != null || crcError)
                    return payload;
                var left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                    return null;
                port.ReadTimeout = left;
                try
                {
                    int count = port.Read(readBuffer, 0, readBuffer.Length);
                    for (int i = 0; i < count; i++)
                        received.Add(readBuffer[i]);
                }
                catch (TimeoutException)
                {
                    return null;
                }
            }
        }

        public void Dispose()
        {
            port.Close();
        }

        /// <summary>
        /// The frame that carries the payload.
        /// </summary>
        public static byte[] Frame(byte[] payload)
        {
            var frame = new byte[payload.Length + p1.P1_OVERHEAD];
            frame[0] = p1.P1_START;
            frame.Put(1, (uint)payload.Length, 2);
            Buffer.BlockCopy(payload, 0, frame, 3, payload.Length);
            frame.Put(3 + payload.Length, frame.Crc16(1, payload.Length + 2), 2);
            return frame;
        }

        /// <summary>
        /// Takes the first whole frame out of the bytes received and returns its payload; null
        /// when they hold no whole frame yet. Bytes before a start byte are dropped; a frame whose
        /// CRC is wrong is dropped up to its start byte and sets crcError.
        /// </summary>
        public static byte[] Take(List<byte> bytes, out bool crcError)
        {
            crcError = false;
            while (true)
            {
                int start = bytes.IndexOf(p1.P1_START);
                if (start < 0)
                {
                    bytes.Clear();
                    return null;
                }
                bytes.RemoveRange(0, start);
                if (bytes.Count < 3)
                    return null;
                int length = bytes[1] | bytes[2] << 8;
                if (length > p1.P1_MAX_PAYLOAD)
                {
                    bytes.RemoveAt(0);
                    continue;
                }
                if (bytes.Count < length + p1.P1_OVERHEAD)
                    return null;
                var frame = bytes.GetRange(0, length + p1.P1_OVERHEAD).ToArray();
                if (frame.Crc16(1, length + 2) != frame.GetUInt16(length + 3))
                {
                    bytes.RemoveAt(0);
                    crcError = true;
                    return null;
                }
                bytes.RemoveRange(0, frame.Length);
                var payload = new byte[length];
                Buffer.BlockCopy(frame, 3, payload, 0, length);
                return payload;
            }
        }

        /// <summary>
        /// Waits the given microseconds.
        /// </summary>
        public static void Delay(int microseconds)
        {
            if (microseconds <= 0)
                return;
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedTicks * 1000000L / Stopwatch.Frequency < microseconds)
                Thread.SpinWait(20);
        }
    }
}
