/*
 * Builds the firmware-version wizard page for a device made of two parts, reported as Cu and Hs,
 * with an optional second pair Cu2 and Hs2 when several units are uploaded at once. OnPageInit
 * takes the device info the engine already holds and decodes one firmware file for each part. It
 * then draws a file box on the left and one box per connected pair to the right. ShowFirmware and
 * ShowDevice append rows to a group box and advance a y offset that the caller passes by ref. In
 * the one-handset mode a missing second part adds an acknowledgement checkbox, and Next then
 * follows that checkbox. Committing clears RunFirmwareAfterUpload.
 */
using Alvotra.FirmwareManager.Core.Communication;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class ShowFwVersionLiberty : WizardPage
    {
        /// <summary>
        /// Holds the acknowledgement checkbox that ShowLiberty creates for a missing second part.
        /// OnPageInit and CheckBox_Click both read it, and it is null until such a checkbox has
        /// been made.
        /// </summary>
        private CheckBox checkBox;
        private const string NOT_CONTAINS_MESSAGE = "The selected firmware does not contain files for your device. Please try another.";
        /// <summary>
        /// This is the row spacing in pixels. Each block of five rows takes four steps of 20 plus a
        /// final step of 30, which is 110 pixels.
        /// </summary>
        private readonly int _heightSepar = 20;

        public ShowFwVersionLiberty()
            : base(PageId.ShowFwVersionLiberty)
        {
        }

        protected override void OnPageInit()
        {
            // Any mode above Off covers both sides at once. Otherwise the title names the
            // left-hand side while Liberty1Done is false, and the right-hand side after it becomes
            // true.
            if (Engine.LibertyMultipleUpload > LibertyMultipleUploadType.Off)
            {
                Text = "CCR Liberty firmware version";
            }
            else if (!Engine.Liberty1Done)
            {
                Text = "CCR Liberty firmware version (left-hand side)";
            }
            else
            {
                Text = "CCR Liberty firmware version (right-hand side)";
            }

            AllowNext = false;
            AllowBack = false;

            Controls.Clear();
            if (Engine.SelectedProduct == null)
            {
                return;
            }

            // The device info comes from the engine rather than from a fresh query. A null value
            // is reported as no connection and sends the page down the error route.
            var info = Engine.LibertyDeviceInfo;
            if (info == null)
            {
                Logger.Error(85783, "No connection");
                MessageBox.Show("No connection", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                return;
            }

            // Each part needs its own firmware file, chosen by the device type in info.Cu or
            // info.Hs. If either file fails to decode, the page shows the same message and takes
            // the error route.
            var filename1 = Engine.GetDeviceFilename(info.Cu.DeviceType);
            if (!MainParent.Uploader.DecodeFirmware(filename1, out FirmwareHeaderInfo header1))
            {
                Logger.Error(85784, "No connection");
                MessageBox.Show(NOT_CONTAINS_MESSAGE, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                return;
            }

            var filename2 = Engine.GetDeviceFilename(info.Hs.DeviceType);
            if (!MainParent.Uploader.DecodeFirmware(filename2, out FirmwareHeaderInfo header2))
            {
                MessageBox.Show(NOT_CONTAINS_MESSAGE, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                return;
            }

            var fileInfo1 = new FileInfo(filename1);
            // The room after the header in each file is used only for the filler note in
            // ShowFirmware.
            long availableSize = fileInfo1.Length - t_firmware_hdr.t_firmware_hdr_sizeof;
            var fileInfo2 = new FileInfo(filename2);
            long availableSize2 = fileInfo2.Length - t_firmware_hdr.t_firmware_hdr_sizeof;

            Logger.InfoFormat(85785, "Extracted firmware {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", fileInfo1.Name, header1.Major, header1.Minor, header1.Build, Utils.GetFwDateTime(header1.Released), header1.Size.ToString("N0"));
            Logger.InfoFormat(85786, "Extracted firmware {0}: {1}.{2}.{3}, timestamp: {4}, size: {5} B", fileInfo2.Name, header2.Major, header2.Minor, header2.Build, Utils.GetFwDateTime(header2.Released), header2.Size.ToString("N0"));

            ShowBothFirmwares(header1, availableSize, header2, availableSize2);

            // The first device box gets the plain title in single mode and the left title in
            // multiple-upload mode. A second box for Cu2 and Hs2 is added at x 410 only in
            // multiple-upload mode.
            var title = Engine.LibertyMultipleUpload == LibertyMultipleUploadType.Off ? "CCR Liberty" : "CCR Liberty (left)";
            ShowLiberty(title, 220, info.Cu, info.Hs);

            if (Engine.LibertyMultipleUpload > LibertyMultipleUploadType.Off)
            {
                ShowLiberty("CCR Liberty (right)", 410, info.Cu2, info.Hs2);
            }

            var releaseNotesButton = new Button
            {
                Text = "&Release notes",
                Location = new System.Drawing.Point(10, 248),
                TextAlign = ContentAlignment.TopCenter,
                Visible = Engine.ExistsReleaseNotes(),
                Height = 26,
                Width = 95
            };
            releaseNotesButton.Click += ReleaseNotesButton_Click;
            Controls.Add(releaseNotesButton);

            // In the one-handset mode Next follows the acknowledgement checkbox. If no checkbox
            // exists, the null-conditional yields false and Next stays closed. Every other mode
            // opens Next directly.
            if (Engine.LibertyMultipleUpload == LibertyMultipleUploadType.OneHandset)
            {
                AllowNext = checkBox?.Checked ?? false;
                return;
            }

            AllowNext = true;
        }

        /// <summary>
        /// Both firmware blocks share one y offset, so the second block starts where the first
        /// ends. Starting at 20, the second block begins at 20 + 110 = 130 and ends at 240, which
        /// is the box height.
        /// </summary>
        private void ShowBothFirmwares(FirmwareHeaderInfo header, long size, FirmwareHeaderInfo header2, long size2)
        {
            var groupBox = new GroupBox
            {
                Text = "Selected firmware",
                Location = new Point(10, 0),
                Width = 200,
                Height = 240
            };

            groupBox.Controls.Clear();

            var y = 20;

            ShowFirmware("CCR Liberty Control unit:", groupBox, ref y, header, size);
            ShowFirmware("CCR Liberty Handset:", groupBox, ref y, header2, size2);

            Controls.Add(groupBox);
        }

        /// <summary>
        /// Appends five rows for one firmware header and moves y past them.
        /// </summary>
        private void ShowFirmware(string text, GroupBox groupBox, ref int y, FirmwareHeaderInfo header, long size)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(x: 10, y: y),
                Width = 180
            };
            groupBox.Controls.Add(label);
            y += _heightSepar;

            label = new Label
            {
                Text = $"Firmware version: {header.Major}.{header.Minor}",
                Location = new Point(x: 20, y: y),
                Width = 170
            };
            groupBox.Controls.Add(label);
            y += _heightSepar;

            label = new Label
            {
                Text = $"Build: {header.Build}",
                Location = new Point(x: 20, y: y),
                Width = 170
            };
            groupBox.Controls.Add(label);
            y += _heightSepar;

            label = new Label
            {
                Text = "Released: " + Utils.GetFwDateTime(header.Released),
                Location = new Point(x: 20, y: y),
                Width = 170
            };
            groupBox.Controls.Add(label);
            y += _heightSepar;

            label = new Label
            {
                Text = $"Size: {header.Size:N0} B"
            };

            // A compressed image gets its own note and never a filler note. For an uncompressed
            // image, the filler appears only when the size is not a multiple of 8, and it equals
            // the room after the header minus the image size.
            if (header.Compressed)
            {
                label.Text += " (compressed)";
            }
            else if (header.Size % 8 != 0)
            {
                var filler = size - header.Size;
                label.Text += $" (+ {filler:N0} B filler)";
            }

            label.Location = new Point(20, y);
            label.Width = 179;
            groupBox.Controls.Add(label);
            y += _heightSepar + 10;
        }

        /// <summary>
        /// Draws one pair's box at horizontal position x, and a pair with neither part known gets
        /// no box at all. When the second part is missing, the warning and checkbox go below the
        /// first part's rows, but only in the one-handset mode.
        /// </summary>
        private void ShowLiberty(string text, int x, DeviceInfo deviceInfo1, DeviceInfo deviceInfo2)
        {
            if (deviceInfo1 == null && deviceInfo2 == null)
            {
                return;
            }

            var groupBox = new GroupBox
            {
                Text = text,
                Location = new Point(x, 0),
                Width = 180,
                Height = 240
            };

            groupBox.Controls.Clear();

            var y = 20;
            if (deviceInfo1 != null)
            {
                ShowDevice(groupBox, ref y, deviceInfo1);
            }

            if (deviceInfo2 != null)
            {
                ShowDevice(groupBox, ref y, deviceInfo2);
            }
            else
            {
                if (Engine.LibertyMultipleUpload == LibertyMultipleUploadType.OneHandset)
                {
                    var label = new Label
                    {
                        Text = "The second handset",
                        Location = new Point(x: 10, y: y),
                        Width = 150,
                        ForeColor = Color.DarkOrange
                    };
                    groupBox.Controls.Add(label);
                    y += _heightSepar;

                    label = new Label
                    {
                        Text = "is not connected.",
                        Location = new Point(x: 10, y: y),
                        Width = 150,
                        ForeColor = Color.DarkOrange
                    };
                    groupBox.Controls.Add(label);
                    y += _heightSepar;

                    // Each pass through this branch replaces the field, so OnPageInit and
                    // CheckBox_Click see the most recently created checkbox.
                    checkBox = new CheckBox
                    {
                        Text = "I know it",
                        Location = new Point(x: 10, y: y)
                    };
                    checkBox.Click += CheckBox_Click;
                    groupBox.Controls.Add(checkBox);
                }
            }

            Controls.Add(groupBox);
        }

        /// <summary>
        /// With the default AutoCheck, a checkbox has already toggled when Click fires. Checked
        /// here is therefore the new state, and Next follows it on every click.
        /// </summary>
        private void CheckBox_Click(object sender, EventArgs e)
        {
            AllowNext = checkBox.Checked;
        }

        private void ShowDevice(GroupBox groupBox, ref int y, DeviceInfo deviceInfo)
        {
            // Each part is logged before it is drawn, including its scpu, which no label shows.
            Logger.InfoFormat(85787, "{0}: {1}, bootloader: {2}, loaded: {3}, size: {4}, status: {5}", deviceInfo.DeviceType, deviceInfo.FwVersion, deviceInfo.BootVersion, deviceInfo.Updated, deviceInfo.Size, deviceInfo.Scpu);

            var label = new Label
            {
                Text = $"{deviceInfo.DeviceType}:",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += _heightSepar;

            label = new Label
            {
                Text = $"Firmware version: {deviceInfo.FwVersion}",
                Location = new Point(x: 20, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += _heightSepar;

            label = new Label
            {
                Text = $"Bootloader version: {deviceInfo.BootVersion}",
                Location = new Point(x: 20, y: y),
                Width = 150
            };
            // The bootloader row turns red when IsOld reports the device's version as older than
            // the selected firmware's minimum. When no firmware is selected, null is passed as
            // that minimum.
            if (deviceInfo.BootVersion.IsOld(Engine.SelectedFirmware?.MinBootloaderVersion))
            {
                label.ForeColor = Color.Red;
            }
            groupBox.Controls.Add(label);
            y += _heightSepar;

            label = new Label
            {
                Text = $"Updated: {deviceInfo.Updated}",
                Location = new Point(x: 20, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += _heightSepar;

            label = new Label
            {
                Text = $"Size: {deviceInfo.Size}",
                Location = new Point(x: 20, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += _heightSepar + 10;
        }

        private void ReleaseNotesButton_Click(object sender, EventArgs e)
        {
            Engine.ViewReleaseNotes();
        }

        protected override bool OnPageCommit()
        {
            // Committing sets RunFirmwareAfterUpload to false, closes Next again and returns true.
            Engine.RunFirmwareAfterUpload = false;
            AllowNext = false;
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
