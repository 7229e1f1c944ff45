using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager
{
    public static class Utils
    {
        /// <summary>
        /// Creates the folder when it is missing. A failure is shown to the user, since nothing can
        /// be logged before the log folder exists.
        /// </summary>
        public static bool CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Cannot create folder {0}: {1}", path, ex.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// True when lastVersion is newer than currentVersion. Both are dotted numbers; missing
        /// parts count as zero, and a version that cannot be read is never newer.
        /// </summary>
        public static bool CompareVersions(string currentVersion, string lastVersion)
        {
            Version current, last;
            if (!Version.TryParse(Pad(currentVersion), out current) || !Version.TryParse(Pad(lastVersion), out last))
                return false;
            return last > current;
        }

        private static string Pad(string version)
        {
            if (string.IsNullOrEmpty(version))
                return version;
            var parts = version.Trim().Split('.');
            return parts.Length == 1 ? parts[0] + ".0" : version.Trim();
        }

        public static ProductType DeviceTypeToProductType(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.FREEDOM:
                case DeviceType.FREEDOM_HUD:
                    return ProductType.FD;
                case DeviceType.FREEDOM3:
                    return ProductType.FD3;
                case DeviceType.FORCE:
                    return ProductType.Force;
                case DeviceType.CCR_CU:
                case DeviceType.CCR_CU15:
                case DeviceType.CCR_HS:
                case DeviceType.CCR_HS3:
                case DeviceType.CCR_HS3T:
                    return ProductType.CCR;
                default:
                    return ProductType.Unknown;
            }
        }

        /// <summary>
        /// Asks the server for the address without downloading it; any failure counts as missing.
        /// </summary>
        public static bool ExistsUri(Uri uri)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "HEAD";
                request.Timeout = 5000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Release time of a firmware image, in seconds since 1970.
        /// </summary>
        public static string GetFwDateTime(uint released)
        {
            return new DateTime(1970, 1, 1).AddSeconds(released).ToString("dd.MM.yyyy HH:mm:ss");
        }

        /// <summary>
        /// Time the unit's firmware was loaded, as the unit reports it.
        /// </summary>
        public static string GetLoadTime(uint loadTime)
        {
            return new Core.Communication.UpdatedType(loadTime).ToString();
        }
    }
}
