/*
 * Wizard page that compares the bootloader files bundled for each connected device type with the
 * versions the devices report. Init takes Engine.LibertyDeviceInfo, decodes one bootloader file
 * per device type through MainParent.Uploader.DecodeFirmware, and marks a version as old when the
 * device's BootVersion.IsOld says so against the file's major.minor. ShowFirmwares draws the file
 * column and ShowLiberty draws one column per side, both building rows through helpers that share
 * a running y offset. If a second handset is expected but missing, the user is prompted in a loop
 * and the page rebuilds itself by calling OnPageInit again.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager.Pages
{
    internal class ShowBootloaderVersionLiberty : WizardPage
    {
        /// <summary>
        /// Set when the user accepts working with one handset; OnPageInit does not clear it, so
        /// after a rebuild the prompt is skipped and Next is allowed.
        /// </summary>
        private bool forceOneHandset;

        /// <summary>
        /// Vertical step between rows inside a group; ShowFirmware and ShowDevice add 10 more after
        /// each block.
        /// </summary>
        private readonly int _heightSepar = 20;

        public ShowBootloaderVersionLiberty()
            : base(PageId.ShowBootloaderVersionLiberty)
        {            
        }

        protected override void OnPageInit()
        {
            Text = "CCR Liberty bootloader version";
            AllowNext = false;
            AllowBack = false;

            Controls.Clear();

            if (null == Engine.SelectedProduct) return; // Product selected?

            var libertyDeviceInfo = Engine.LibertyDeviceInfo;

            // Without device info the page flags an error and enables Next, leaving the route to
            // the wizard.
            if (libertyDeviceInfo == null)
            {
                MessageBox.Show("No connection", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                return;
            }

            // Load bootloaders
            string fileName = Engine.GetDeviceBootloaderFilename(libertyDeviceInfo.Cu.DeviceType);
            FirmwareHeaderInfo cuBootloaderHeader;
            if (!MainParent.Uploader.DecodeFirmware(fileName, out cuBootloaderHeader))
            {
                MessageBox.Show("File not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                return;
            }

            string fileName2 = Engine.GetDeviceBootloaderFilename(libertyDeviceInfo.Hs.DeviceType);
            FirmwareHeaderInfo hsBootloaderHeader;
            if (!MainParent.Uploader.DecodeFirmware(fileName2, out hsBootloaderHeader))
            {
                MessageBox.Show("File not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                return;
            }

            FileInfo fileInfo = new FileInfo(fileName);
            long availableSize = fileInfo.Length - t_firmware_hdr.t_firmware_hdr_sizeof;

            Logger.InfoFormat(77785, "Extracted bootloader {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", fileInfo.Name, cuBootloaderHeader.Major, cuBootloaderHeader.Minor, cuBootloaderHeader.Build, Utils.GetFwDateTime(cuBootloaderHeader.Released), cuBootloaderHeader.Size.ToString("N0"));

            FileInfo fileInfo2 = new FileInfo(fileName2);
            long availableSize2 = fileInfo2.Length - t_firmware_hdr.t_firmware_hdr_sizeof;

            Logger.InfoFormat(77821, "Extracted bootloader {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", fileInfo2.Name, hsBootloaderHeader.Major, hsBootloaderHeader.Minor, hsBootloaderHeader.Build, Utils.GetFwDateTime(hsBootloaderHeader.Released), hsBootloaderHeader.Size.ToString("N0"));

            var minBootloaderVersion = Engine.SelectedFirmware?.MinBootloaderVersion;

            libertyDeviceInfo.IsAnyBootloaderOld(minBootloaderVersion);
            BprotVersion cuBootVer = new BprotVersion(cuBootloaderHeader.Major, cuBootloaderHeader.Minor);
            BprotVersion hs1BootVer = new BprotVersion(hsBootloaderHeader.Major, hsBootloaderHeader.Minor);
            // verHs2 and isHs2BootloaderOld start as copies of the first handset's values and stay
            // so when Hs2 is absent or has the same device type; only a differing type makes a
            // third file get decoded.
            BprotVersion verHs2 = hs1BootVer;
            bool isCuBootloaderOld = libertyDeviceInfo.Cu.BootVersion.IsOld(cuBootVer);
            bool isHs1BootloaderOld = libertyDeviceInfo.Hs.BootVersion.IsOld(hs1BootVer);
            bool isHs2BootloaderOld = isHs1BootloaderOld;
            // Stays null unless the third file is decoded, and then ShowFirmwares draws only two
            // entries.
            FirmwareHeaderInfo hsBootloader2Header = null;
            long availableSize3 = 0;
            if (libertyDeviceInfo.Hs2 != null && libertyDeviceInfo.Hs.DeviceType != libertyDeviceInfo.Hs2.DeviceType)
            {
                string fileName3 = Engine.GetDeviceBootloaderFilename(libertyDeviceInfo.Hs2.DeviceType);
                if (!MainParent.Uploader.DecodeFirmware(fileName3, out hsBootloader2Header))
                {
                    MessageBox.Show("File not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    MainParent.ErrorFlag = true;
                    AllowNext = true;
                    return;
                }

                FileInfo fileInfo3 = new FileInfo(fileName3);
                availableSize3 = fileInfo3.Length - t_firmware_hdr.t_firmware_hdr_sizeof;
                Logger.InfoFormat(85782, "Extracted bootloader {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", fileInfo3.Name, hsBootloader2Header.Major, hsBootloader2Header.Minor, hsBootloader2Header.Build, Utils.GetFwDateTime(hsBootloader2Header.Released), hsBootloader2Header.Size.ToString("N0"));

                verHs2 = new BprotVersion(hsBootloader2Header.Major, hsBootloader2Header.Minor);
                isHs2BootloaderOld = libertyDeviceInfo.Hs2.BootVersion.IsOld(verHs2);
            }

            ShowFirmwares(
                cuBootloaderHeader, 
                availableSize, 
                hsBootloaderHeader, 
                availableSize2, 
                hsBootloader2Header, 
                availableSize3,
                isCuBootloaderOld, 
                isHs1BootloaderOld,
                isHs2BootloaderOld
            );

            var upload = Engine.LibertyMultipleUpload;
            // With Off there is one column without a side in its title; any other mode titles it
            // "left" and may add a right column.
            string name = upload == LibertyMultipleUploadType.Off ? "CCR Liberty" : "CCR Liberty (left)";
            ShowLiberty(name, 220, libertyDeviceInfo.Cu, libertyDeviceInfo.Hs, cuBootVer, hs1BootVer);

            // Any mode numerically greater than Off adds a right column at x 410 built from Cu2
            // and Hs2, checked against the Cu file version and verHs2.
            if (upload > LibertyMultipleUploadType.Off)
            {
                ShowLiberty("CCR Liberty (right)", 410, libertyDeviceInfo.Cu2, libertyDeviceInfo.Hs2, cuBootVer, verHs2);
            }

            // In OneHandset mode Next stays off unless the user has accepted one handset; every
            // other mode enables it.
            this.AllowNext = upload != LibertyMultipleUploadType.OneHandset || this.forceOneHandset;
        }

        private void ShowFirmwares(FirmwareHeaderInfo header, long size, FirmwareHeaderInfo header2, long size2, FirmwareHeaderInfo header3, long size3, bool isCuBootloaderOld, bool isHs1BootloaderOld, bool isHs2BootloaderOld)
        {
            GroupBox panel = new GroupBox();
            panel.Text = "Bootloader";
            panel.Location = new Point(10, 0);
            panel.Width = 200;
            panel.Height = 250;
            panel.Controls.Clear();

            int y = 20;

            // y is passed by reference, so each block lands below the last: each takes 20 + 20 +
            // 30 = 70 pixels, and three blocks starting at 20 end at 230, inside the 250-high
            // group.
            ShowFirmware("CCR Liberty Control unit:", panel, ref y, header, size, isCuBootloaderOld);
            ShowFirmware("CCR Liberty Handset:", panel, ref y, header2, size2, isHs1BootloaderOld);

            if(header3 != null)
            {
                ShowFirmware("CCR Liberty Handset 2:", panel, ref y, header3, size3, isHs2BootloaderOld);
            }

            Controls.Add(panel);
        }

        private void ShowFirmware(string text, GroupBox groupBox, ref int y, FirmwareHeaderInfo header, long size, bool isBootloaderOld)
        {
            Label label1 = new Label();
            label1.Text = text;
            label1.Location = new Point(10, y);
            label1.Width = 150;
            groupBox.Controls.Add(label1);
            y = y + _heightSepar;

            label1 = new Label();
            label1.Text = string.Format("Version: {0}.{1} ({2})", header.Major, header.Minor, header.Build);
            if (isBootloaderOld)
            {
                label1.ForeColor = Color.Red;
            }
            label1.Location = new Point(20, y);
            label1.Width = 155;
            groupBox.Controls.Add(label1);
            y = y + _heightSepar;

            label1 = new Label();
            label1.Text = string.Format("Size: {0:N0} B", header.Size);
            // A filler note appears only when header.Size is not a multiple of 8; with Size 1,001
            // and an available size of 1,008 the label reads "Size: 1,001 B (+ 7 B filler)".
            if (header.Size % 8 != 0)
            {
                var filler = size - header.Size;
                label1.Text += string.Format(" (+ {0:N0} B filler)", filler);
            }
            label1.Location = new Point(20, y);
            label1.Width = 170;
            groupBox.Controls.Add(label1);
            // The extra 10 pixels separate one block from the next.
            y = y + _heightSepar + 10;
        }

        private void ShowLiberty(string text, int x, DeviceInfo deviceInfo1, DeviceInfo deviceInfo2, BprotVersion minVersionCu, BprotVersion minVersionHs)
        {
            GroupBox panel = new GroupBox
                             {
                                 Text = text,
                                 Location = new Point(x, 0),
                                 Width = 180,
                                 Height = 250
                             };
            panel.Controls.Clear();
            Controls.Add(panel);

            int y = 20;

            // Device 1
            if (deviceInfo1 != null)
            {
                ShowDevice(panel, ref y, deviceInfo1, minVersionCu);
            }

            // Device 2
            if (deviceInfo2 != null)
            {
                ShowDevice(panel, ref y, deviceInfo2, minVersionHs);
            }
            else if (Engine.LibertyMultipleUpload == LibertyMultipleUploadType.OneHandset && !forceOneHandset)
            {
                // The loop repeats until Hs2 appears or the user accepts one handset; each
                // unaccepted OK calls ComPortTools.SelectComPort with the uploader, discarding its
                // output, and then checks Engine.LibertyDeviceInfo.Hs2 again.
                while (Engine.LibertyDeviceInfo.Hs2 == null)
                {
                    // A true result is taken as acceptance: it sets forceOneHandset and leaves the
                    // loop.
                    if (PageTools.ShowDialogWithCheckBox("The second handset is not connected!", "Warning", "I now it",
                        "Connect it now, otherwise it may become incompatible. Then click OK."))
                    {
                        forceOneHandset = true;
                        break;
                    }

                    ComPortTools.SelectComPort(MainParent.Uploader, out _);
                }

                // Re-entering init clears Controls and rebuilds with the current device info; with
                // Hs2 found or forceOneHandset set, the rebuilt page does not reach this loop
                // again.
                OnPageInit();
                
            }
            
        }

        private void ShowDevice(GroupBox groupBox, ref int y, DeviceInfo deviceInfo, BprotVersion minVersion)
        {
            // Each device drawn is also logged with its firmware, bootloader, load and status
            // details.
            Logger.InfoFormat(77786, "{0}: {1}, bootloader: {2}, loaded: {3}, size: {4}, status: {5}", deviceInfo.DeviceType, deviceInfo.FwVersion, deviceInfo.BootVersion, deviceInfo.Updated, deviceInfo.Size, deviceInfo.Scpu);

            Label label1 = new Label();
            label1.Text = string.Format("{0}:", deviceInfo.DeviceType);
            label1.Location = new Point(10, y);
            label1.Width = 150;
            groupBox.Controls.Add(label1);
            y = y + _heightSepar;

            label1 = new Label();
            label1.Text = string.Format("Bootloader version: {0}", deviceInfo.BootVersion);
            label1.Location = new Point(20, y);
            label1.Width = 150;
            // minVersion is the bundled bootloader file's version, not the firmware's minimum, so
            // red means the device has an older bootloader than the file.
            if (deviceInfo.BootVersion.IsOld(minVersion))
            {
                label1.ForeColor = Color.Red;
            }
            groupBox.Controls.Add(label1);

            y = y + _heightSepar + 10;
        }

        protected override bool OnPageCommit()
        {
            // Commit clears RunFirmwareAfterUpload in Engine and turns Next off.
            Engine.RunFirmwareAfterUpload = false;
            AllowNext = false;
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
