/*
 * Shared enumerations: communication method, delay units, device and product kinds, firmware mode,
 * license kinds, log message levels and wizard page identifiers.
 */
namespace Alvotra.FirmwareManager {
    public enum CommunicationMethod {
        Unknown = 0,
        Basic = 1,
    }

    public enum DelayType {
        ms = 0,
        ticks = 1,
        us = 2,
    }

    /// <summary>
    /// Values have to match the device type codes that devices report in their status info,
    /// which is read into this type directly.
    /// </summary>
    public enum DeviceType {
        UNDEFINED = 0,
        CCR_CU = 1,
        FREEDOM = 2,
        CCR_HS = 3,
        CCR_HS3 = 4,
        FREEDOM3 = 5,
        CCR_HS3T = 6,
        IHUD = 7,
        FREEDOM_HUD = 8,
        FORCE = 9,
        CCR_CU15 = 10,
        BLE_BLUENRG = 11,
        BLE_UBLOX = 12,
    }

    public enum FirmwareMode {
        Unknown = 0,
        Test = 1,
        World = 2,
    }

    public enum LicenseType {
        UNDEFINED = 0,
        FREEDOM_V1 = 1,
        OEM_DEEP6 = 2,
    }

    /// <summary>
    /// Levels rise with severity, from Debug at 1 to Fatal at 5, with Unknown at 0.
    /// </summary>
    public enum MsgType {
        Unknown = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5,
    }

    /// <summary>
    /// Each wizard page passes its identifier to the WizardPage base, as UploadFile does with
    /// PageId.UploadFile. Unknown is -1, outside the 0 to 29 range of real pages, so a default of 0
    /// means StartPage rather than Unknown.
    /// </summary>
    public enum PageId {
        Unknown = -1,
        StartPage = 0,
        CheckManagerUpdate = 1,
        DownloadManager = 2,
        CheckInternet = 3,
        ChooseCurrentProduct = 4,
        DownloadFirmware = 5,
        ChooseAction = 6,
        ChooseFirmwareVersion = 7,
        ChooseLicence = 8,
        ChooseOutputFile = 9,
        CheckSerialPort = 10,
        ConnectDevice = 11,
        ConnectLiberty1 = 12,
        ConnectLiberty2 = 13,
        ShowFwVersion = 14,
        ShowFwVersionLiberty = 15,
        ShowLicense = 16,
        ShowLicense2 = 17,
        ReadLicense = 18,
        UploadFile = 19,
        UploadLicense = 20,
        UploadLiberty = 21,
        FinishPage = 22,
        UploadLibertySecondSideInit = 23,
        UploadLibertyAll = 24,
        ShowBootloaderVersion = 25,
        ShowBootloaderVersionLiberty = 26,
        UploadBootloader = 27,
        UploadBootloaderLiberty = 28,
        UploadBootloaderLibertyAll = 29,
    }

    public enum ProductType {
        Unknown = 0,
        CCR = 1,
        FD = 2,
        FD3 = 3,
        Force = 4,
    }
}
