/*
 * Builds a wizard page that compares the firmware running in the connected device with the
 * firmware file chosen for that device. OnPageInit asks the uploader for the device's status
 * record and uses the reported device type to pick and decode the matching file. It then lays out
 * two group boxes side by side, with the file on the left and the device on the right, plus an
 * optional release-notes button. A failed query or decode sets MainParent.ErrorFlag and reopens
 * Next so the wizard can leave the page. OnPageCommit then asks for the firmware to be run after
 * upload.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class ShowFwVersion : WizardPage
    {
        public ShowFwVersion()
            : base(PageId.ShowFwVersion)
        {
            Text = "Firmware Version";
        }

        protected override void OnPageInit()
        {
            // Next and Back stay closed while the page is built and Next reopens only at the end
            // or on an error path, so returning early because no product is selected leaves Next
            // closed.
            AllowNext = false;
            AllowBack = false;

            // The controls are cleared first so that controls from an earlier call are not stacked
            // under the new ones.
            Controls.Clear();
            if (Engine.SelectedProduct == null)
            {
                return;
            }

            // Routing is turned off before the status query, and the port is closed after it. If
            // the query fails or throws, the page sets ErrorFlag and opens Next for the error
            // route.
            BPROT_STATUSINFO statusinfo;
            try
            {
                MainParent.Uploader.DisableRouting();
                if (!MainParent.Uploader.GetStatusInfo(out statusinfo))
                {
                    MainParent.Uploader.ClosePort();
                    MainParent.ErrorFlag = true;
                    AllowNext = true;
                    return;
                }
                MainParent.Uploader.ClosePort();
            }
            catch (Exception ex)
            {
                MainParent.Uploader.ClosePort();
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                return;
            }

            // BitConverter.GetBytes follows the machine's byte order. On a little-endian machine
            // byte 0 is the low byte, so the labels print byte 1 then byte 0. For example, a value
            // of 0x0203 shows as 2.3.
            var version = BitConverter.GetBytes(statusinfo.fver);
            var bootloader = BitConverter.GetBytes(statusinfo.bver);

            // The firmware file is looked up from the device type the device reported. If that
            // file cannot be decoded, the page shows a message and takes the error route.
            var filename = Engine.GetDeviceFilename(statusinfo.devtype);

            if (!MainParent.Uploader.DecodeFirmware(filename, out FirmwareHeaderInfo hdr))
            {
                MessageBox.Show("The selected firmware does not contain files for your device. Please try another.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                return;
            }
            var fileInfo = new FileInfo(filename);
            // availableSize is the room left in the file after the firmware header, and it feeds
            // only the filler note below.
            long availableSize = fileInfo.Length - t_firmware_hdr.t_firmware_hdr_sizeof;

            // The two boxes start 240 pixels apart, at x 10 and x 250. Inside each box the rows
            // start at y 20 and move down by lineHeight.
            int x = 10;
            int x2 = 250;
            int lineHeight = 20;
            var groupBox = new GroupBox
            {
                Text = "Selected firmware",
                Location = new Point(x, 0),
                Width = 200,
                Height = 125
            };

            groupBox.Controls.Clear();

            int y2 = 20;

            var label = new Label
            {
                Text = $"{Engine.SelectedProduct.Name}:",
                Location = new Point(x: 10, y: y2),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            label = new Label
            {
                Text = "Firmware version:",
                Location = new Point(x: x + 10, y: y2),
                Width = 105
            };
            groupBox.Controls.Add(label);

            // The version value is a separate label on the same row as its caption. It starts 102
            // pixels to the right of the caption, at x + 112 against x + 10.
            label = new Label
            {
                Text = $"{hdr.Major}.{hdr.Minor}",
                Location = new Point(x: x + 112, y: y2),
                Width = 50
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            label = new Label
            {
                Text = $"Build: {hdr.Build}",
                Location = new Point(x: x + 10, y: y2),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            label = new Label
            {
                Text = $"Released: {Utils.GetFwDateTime(hdr.Released)}",
                Location = new Point(x: x + 10, y: y2),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            label = new Label
            {
                Text = $"Size: {hdr.Size:N0} B"
            };

            // The filler note is added only when the header size is not a multiple of 8. For
            // example, 1,008 bytes available and a size of 1,003 gives "Size: 1,003 B (+ 5 B
            // filler)".
            if (hdr.Size % 8 != 0)
            {
                var filler = availableSize - hdr.Size;
                label.Text += $" (+ {filler:N0} B filler)";
            }
            label.Location = new Point(x + 10, y2);
            label.Width = 170;
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            Controls.Add(groupBox);

            groupBox = new GroupBox
            {
                Text = "Device",
                Location = new Point(x2, 0),
                Width = 200,
                Height = 125
            };

            groupBox.Controls.Clear();

            y2 = 20;

            label = new Label
            {
                Text = $"{statusinfo.devtype}:",
                Location = new Point(x: 10, y: y2),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            label = new Label
            {
                Text = $"Firmware version: {version[1]}.{version[0]}",
                Location = new Point(x: 20, y: y2),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            label = new Label
            {
                Text = $"Bootloader version: {bootloader[1]}.{bootloader[0]}",
                Location = new Point(x: 20, y: y2),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            label = new Label
            {
                Text = $"Updated: {Utils.GetLoadTime(statusinfo.floadtime)}",
                Location = new Point(x: 20, y: y2),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            label = new Label
            {
                Text = $"Size: {statusinfo.flen.ToString("N0")} B",
                Location = new Point(x: 20, y: y2),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y2 += lineHeight;

            Controls.Add(groupBox);

            // The button sits at y 140, below both 125-pixel boxes. It is visible only when the
            // engine reports that release notes exist.
            var releaseNotesButton = new Button
            {
                Text = "&Release notes",
                Location = new Point(x, 140),
                TextAlign = ContentAlignment.TopCenter,
                Visible = Engine.ExistsReleaseNotes(),
                Height = 26,
                Width = 95
            };
            releaseNotesButton.Click += ReleaseNotesButton_Click;
            Controls.Add(releaseNotesButton);

            Logger.InfoFormat(77783, "Extracted firmware: {0}.{1}.{2}, timestamp: {3}, size: {4} B", hdr.Major, hdr.Minor, hdr.Build, Utils.GetFwDateTime(hdr.Released), hdr.Size.ToString("N0"));
            // The device line also records scpu, which no label shows.
            Logger.InfoFormat(77784, "{0}: {1}.{2}, bootloader: {3}.{4}, loaded: {5}, size: {6} B, status: {7}", statusinfo.devtype, version[1], version[0], bootloader[1], bootloader[0], Utils.GetLoadTime(statusinfo.floadtime), statusinfo.flen.ToString("N0"), statusinfo.scpu);

            // When the uploader's IncDelaysCount is above zero, the page updates MainParent and
            // calls NextPage itself. The wizard then moves on without the user pressing Next.
            AllowNext = true;
            if (MainParent.Uploader.IncDelaysCount > 0)
            {
                MainParent.Update();
                MainParent.Wizard.NextPage(null);
            }
        }

        private void ReleaseNotesButton_Click(object sender, EventArgs e)
        {
            Engine.ViewReleaseNotes();
        }

        protected override bool OnPageCommit()
        {
            // Committing sets RunFirmwareAfterUpload, closes Next again and returns true.
            Engine.RunFirmwareAfterUpload = true;
            AllowNext = false;
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
