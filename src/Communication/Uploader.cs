using System;
using System.ComponentModel;

namespace Alvotra.FirmwareManager
{
    public class Uploader
    {
        public int BaudRate = 115200;
        public int FdDelayValue = 0;
        public int FdDelayPageValue = 0;
        public int SendFreedomDataBy = 64;

        public int IncDelaysCount { get; private set; }

        public void IncDelays() { throw new NotImplementedException("Issue 4: device link (IncDelays)"); }
        public bool GetStatusInfo(out BPROT_STATUSINFO statusInfo) { throw new NotImplementedException("Issue 4: device link (GetStatusInfo)"); }
        public void WriteFirmware(string fileName, WriteBackgroundWorker worker) { throw new NotImplementedException("Issue 4: device link (WriteFirmware)"); }
        public bool RunFirmware() { throw new NotImplementedException("Issue 4: device link (RunFirmware)"); }
        public void WriteLicense(string fileName, WriteBackgroundWorker worker) { throw new NotImplementedException("Issue 4: device link (WriteLicense)"); }
        public void ReadLicense(string fileName, ReadLicenseBackgroundWorker worker) { throw new NotImplementedException("Issue 4: device link (ReadLicense)"); }
        public void ReadLicense(string fileName, out byte[] buffer) { throw new NotImplementedException("Issue 4: device link (ReadLicense)"); }
        public bool DecodeFirmware(string fileName, out FirmwareHeaderInfo header) { throw new NotImplementedException("Issue 4: device link (DecodeFirmware)"); }
        public License DecodeLicense(string fileName) { throw new NotImplementedException("Issue 4: device link (DecodeLicense)"); }
        public License DecodeLicense(byte[] buffer) { throw new NotImplementedException("Issue 4: device link (DecodeLicense)"); }
        public void EnableRouting(string path) { throw new NotImplementedException("Issue 5: CCR Liberty jobs (EnableRouting)"); }
        public void DisableRouting() { throw new NotImplementedException("Issue 4: device link (DisableRouting)"); }
        public bool PingLiberty() { throw new NotImplementedException("Issue 5: CCR Liberty jobs (PingLiberty)"); }
        public void ClosePort() { throw new NotImplementedException("Issue 4: device link (ClosePort)"); }
    }

    public static class ComPortTools
    {
        public static bool SelectComPort(Uploader uploader, out DeviceType deviceType) { throw new NotImplementedException("Issue 4: device link (SelectComPort)"); }
        public static string GetPortName() { throw new NotImplementedException("Issue 4: device link (GetPortName)"); }
    }

    public class WriteBackgroundWorker : BackgroundWorker
    {
        public long BytesSent, BytesToSend;
        public DeviceType DeviceType;
        public void Report(int percent, long bytesSent, long bytesToSend) { throw new NotImplementedException("Issue 4: device link (WriteBackgroundWorker.Report)"); }
    }

    public class ReadLicenseBackgroundWorker : BackgroundWorker
    {
        public long BytesRead, BytesToRead;
        public void Report(int percent, long bytesRead, long bytesToRead) { throw new NotImplementedException("Issue 4: device link (ReadLicenseBackgroundWorker.Report)"); }
    }

    public class FirmwareHeaderInfo
    {
        public ushort Major, Minor, Build;
        public uint Released, Size;
        public bool Compressed;
    }

    public class License
    {
        public string product, description, serial, owner;
    }

    public struct t_firmware_hdr
    {
        public const int t_firmware_hdr_sizeof = 64;
    }

    public class BPROT_STATUSINFO
    {
        public DeviceType devtype;
        public ushort fver, bver;
        public uint floadtime, flen, scpu;
    }

    public struct BPROT_REQUEST { }

    public struct BPROT_RESPONSE { }

    public class p1
    {
        public delegate bool P1_send(byte[] data);
        public delegate byte[] P1_receive(ushort timeout);
    }
}

namespace Alvotra.FirmwareManager.Communication
{
}

namespace Alvotra.Extensions
{
}
