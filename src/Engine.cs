using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// State the wizard pages share: paths, the chosen product, action, firmware and files, and
    /// what the connected unit reported.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// What the wizard does; the first is the default.
        /// </summary>
        public enum Action
        {
            WriteFirmwareFreedom,
            WriteLicence,
            ReadLicense,
            WriteFirmwareLibertyCu,
            WriteFirmwareLibertyHs,
            WriteBootloaderLibertyCu,
            WriteBootloaderLibertyHs,
        }

        /// <summary>
        /// Where the firmware comes from.
        /// </summary>
        public enum FwVersion
        {
            Latest,
            Previous,
            FromFile,
        }

        public const string ProductsFileName = "products.json";

        public static string StartupPath, ResourcesPath, LogPath, FirmwarePath, LicensePath, CfgPath, ReportFailureUrl;

        /// <summary>Set by the -configure argument.</summary>
        public static bool configure;

        public static bool UpdateShown, UpdateApp, ForceBootloaderUpdate, RunFirmwareAfterUpload;

        public static bool FreedomDone, Liberty1Done, Liberty2Done;

        public static List<Product> products;

        public static Product SelectedProduct;

        public static Firmware SelectedFirmware;

        /// <summary>Index of the selected firmware in the product's list.</summary>
        public static int SelectedFirmwareIndex;

        public static Action SelectedAction;

        public static FwVersion FirmwareVersion;

        /// <summary>The package or image chosen on the firmware page.</summary>
        public static string SelectedFWFileName;

        public static string SelectedLicense, SelectedOutputFileName;

        /// <summary>Images and bootloader images per unit type, filled from a package.</summary>
        public static string SelectedFilename, SelectedCu15Filename, SelectedHsFilename, SelectedHstFilename;

        public static string BootloaderFilename, BootloaderCu15Filename, BootloaderHsFilename, BootloaderHstFilename;

        /// <summary>The units of a CCR as the last port selection found them.</summary>
        public static LibertyDeviceInfo LibertyDeviceInfo;

        public static LibertyMultipleUploadType? LibertyMultipleUpload;

        private static ManagerVersion lastManagerVersion;

        public static void SelectProduct(string id)
        {
            SelectedProduct = products.FirstOrDefault(p => p.Id == id);
        }

        public static void SelectAction(Action action)
        {
            SelectedAction = action;
        }

        public static void SelectLicence(string fileName)
        {
            SelectedLicense = fileName;
        }

        /// <summary>
        /// Selects the selected product's firmware of the given version.
        /// </summary>
        public static void SelectFirmware(string version)
        {
            var list = SelectedProduct.Firmware;
            SelectedFirmwareIndex = Array.FindIndex(list, f => f.VersionString == version || f.Version.ToString() == version);
            SelectedFirmware = SelectedFirmwareIndex >= 0 ? list[SelectedFirmwareIndex] : null;
        }

        /// <summary>
        /// True when the update server answers.
        /// </summary>
        public static bool IsInternet
        {
            get { return Utils.ExistsUri(new Uri(Properties.Settings.Default.productsUrl)); }
        }

        private static string ProductsPath
        {
            get { return Path.Combine(CfgPath, ProductsFileName); }
        }

        /// <summary>
        /// Reads products.json from CfgPath; a missing or unreadable file gives an empty list.
        /// </summary>
        public static void ReadProducts()
        {
            try
            {
                using (var stream = File.OpenRead(ProductsPath))
                {
                    products = ((Product[])new DataContractJsonSerializer(typeof(Product[])).ReadObject(stream)).ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(86901, ex);
                products = new List<Product>();
            }
        }

        /// <summary>
        /// Age of the local products file; TimeSpan.MaxValue when there is none.
        /// </summary>
        public static TimeSpan GetProductsAge
        {
            get { return File.Exists(ProductsPath) ? DateTime.Now - File.GetLastWriteTime(ProductsPath) : TimeSpan.MaxValue; }
        }

        /// <summary>
        /// Downloads products.json into CfgPath and reads it. The old file stays when the
        /// download fails.
        /// </summary>
        public static void DownloadProducts(string url)
        {
            var temp = ProductsPath + ".download";
            using (var client = new WebClient())
            {
                client.DownloadFile(url, temp);
            }
            File.Copy(temp, ProductsPath, true);
            File.Delete(temp);
            Logger.InfoFormat(86902, "Products downloaded from {0}", url);
            ReadProducts();
        }

        /// <summary>
        /// The newest manager version: the first line of the version file, with its release
        /// time ("yyyy-MM-dd HH:mm:ss") on the second line when known.
        /// </summary>
        public class ManagerVersion
        {
            public string Version;
            public DateTime? Released;
        }

        public static ManagerVersion GetLastManagerVersion(string url, bool useCache)
        {
            if (useCache && lastManagerVersion != null)
                return lastManagerVersion;
            string text;
            using (var client = new WebClient())
            {
                text = client.DownloadString(url);
            }
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            DateTime released;
            lastManagerVersion = new ManagerVersion
            {
                Version = lines[0].Trim(),
                Released = lines.Length > 1 && DateTime.TryParse(lines[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out released) ? released : (DateTime?)null,
            };
            return lastManagerVersion;
        }

        /// <summary>
        /// Release time of the given manager version ("major.minor"), when the version file gave one.
        /// </summary>
        public static DateTime? GetReleased(string version)
        {
            var last = lastManagerVersion;
            return last != null && (last.Version == version || last.Version.StartsWith(version + ".")) ? last.Released : null;
        }

        private static string FirmwareFolder
        {
            get { return Path.Combine(FirmwarePath, "Firmware"); }
        }

        /// <summary>
        /// Local copy of a firmware package, named as on the server.
        /// </summary>
        private static string LocalPath(Firmware firmware)
        {
            return firmware == null || string.IsNullOrEmpty(firmware.Url) ? null : Path.Combine(FirmwareFolder, Path.GetFileName(new Uri(firmware.Url).LocalPath));
        }

        /// <summary>
        /// Where the selected firmware's package is downloaded to.
        /// </summary>
        public static string SelectedZipFileName
        {
            get
            {
                Directory.CreateDirectory(FirmwareFolder);
                return LocalPath(SelectedFirmware);
            }
        }

        public static bool IsFirmwareOnLocal(Firmware firmware)
        {
            var path = LocalPath(firmware);
            return path != null && File.Exists(path);
        }

        /// <summary>
        /// The downloaded package of the firmware, or null when it was never downloaded.
        /// </summary>
        public static string GetFirmwareZipPath(Firmware firmware)
        {
            return IsFirmwareOnLocal(firmware) ? LocalPath(firmware) : null;
        }

        /// <summary>
        /// Release notes that came in the folder of the selected images.
        /// </summary>
        private static string ReleaseNotesPath
        {
            get
            {
                var image = !string.IsNullOrEmpty(SelectedFilename) ? SelectedFilename : SelectedCu15Filename;
                if (string.IsNullOrEmpty(image) || !File.Exists(image))
                    return null;
                return Directory.GetFiles(Path.GetDirectoryName(image), "*.*", SearchOption.AllDirectories)
                    .FirstOrDefault(f => Path.GetFileName(f).StartsWith("ReleaseNotes", StringComparison.OrdinalIgnoreCase));
            }
        }

        public static bool ExistsReleaseNotes()
        {
            return ReleaseNotesPath != null;
        }

        public static void ViewReleaseNotes()
        {
            var path = ReleaseNotesPath;
            if (path == null)
                return;
            try
            {
                // Mono's shell execute never falls back to xdg-open, so on Linux that is started here.
                var start = Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false } : new ProcessStartInfo(path) { UseShellExecute = true };
                Process.Start(start)?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error(86903, ex);
            }
        }

        /// <summary>
        /// The main firmware image for a unit type; null when the package has none for it.
        /// </summary>
        public static string GetDeviceFilename(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.CCR_CU15:
                    return SelectedCu15Filename;
                case DeviceType.CCR_HS:
                case DeviceType.CCR_HS3:
                    return SelectedHsFilename;
                case DeviceType.CCR_HS3T:
                    return SelectedHstFilename;
                default:
                    return SelectedFilename;
            }
        }

        public static string GetDeviceBootloaderFilename(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.CCR_CU15:
                    return BootloaderCu15Filename;
                case DeviceType.CCR_HS:
                case DeviceType.CCR_HS3:
                    return BootloaderHsFilename;
                case DeviceType.CCR_HS3T:
                    return BootloaderHstFilename;
                default:
                    return BootloaderFilename;
            }
        }

        /// <summary>
        /// For an image chosen by hand, fills every slot from the images beside it, by the names
        /// that the packages use: bootloader prefixes before the image prefixes they begin with.
        /// </summary>
        public static void FindCoherentFirmwareFiles(string fileName)
        {
            SelectedFilename = SelectedCu15Filename = SelectedHsFilename = SelectedHstFilename = null;
            BootloaderFilename = BootloaderCu15Filename = BootloaderHsFilename = BootloaderHstFilename = null;
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(fileName)), "*.enc"))
            {
                var name = Path.GetFileName(file).ToUpperInvariant();
                if (name.StartsWith("CU15_BOOTUPD")) BootloaderCu15Filename = file;
                else if (name.StartsWith("CU_BOOTUPD")) BootloaderFilename = file;
                else if (name.StartsWith("HS3T_BOOTUPD")) BootloaderHstFilename = file;
                else if (name.StartsWith("HS3O_BOOTUPD") || name.StartsWith("HS3_BOOTUPD")) BootloaderHsFilename = file;
                else if (name.StartsWith("CU15")) SelectedCu15Filename = file;
                else if (name.StartsWith("CU.")) SelectedFilename = file;
                else if (name.StartsWith("HS3T")) SelectedHstFilename = file;
                else if (name.StartsWith("HS3")) SelectedHsFilename = file;
            }
        }

        /// <summary>
        /// True when the unit's bootloader is below the selected firmware's minimum.
        /// </summary>
        public static bool BootloaderIsOld(Uploader uploader)
        {
            BPROT_STATUSINFO statusInfo;
            if (!uploader.GetStatusInfo(out statusInfo))
                return false;
            var version = BitConverter.GetBytes(statusInfo.bver);
            return new BprotVersion(version[1], version[0]).IsOld(SelectedFirmware?.MinBootloaderVersion);
        }

        /// <summary>
        /// True when a present unit of the CCR has a bootloader below the minimum for its type.
        /// </summary>
        public static bool BootloaderLibertyIsOld(Uploader uploader)
        {
            var info = LibertyDeviceInfo;
            return info != null && new[] { info.Cu, info.Hs, info.Cu2, info.Hs2 }.Any(unit => unit != null && unit.BootVersion.IsOld(MinBootloaderVersion(unit.DeviceType)));
        }

        /// <summary>
        /// The selected firmware's minimum bootloader for a CCR unit type, else its general one.
        /// </summary>
        private static BprotVersion MinBootloaderVersion(DeviceType deviceType)
        {
            var firmware = SelectedFirmware;
            if (firmware == null)
                return null;
            BprotVersion min;
            switch (deviceType)
            {
                case DeviceType.CCR_CU: min = firmware.MinBootloaderVersionCu; break;
                case DeviceType.CCR_CU15: min = firmware.MinBootloaderVersionCu15; break;
                case DeviceType.CCR_HS3T: min = firmware.MinBootloaderVersionHst; break;
                default: min = firmware.MinBootloaderVersionHs; break;
            }
            return min ?? firmware.MinBootloaderVersion;
        }
    }
}
