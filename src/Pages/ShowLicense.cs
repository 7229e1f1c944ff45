/*
 * Builds a wizard page that sets the license chosen for upload beside the license already stored
 * in the connected device. OnPageInit decodes the selected license file, then reads and decodes
 * the device's license buffer through the same uploader. It draws two group boxes of four rows
 * each and logs both licenses. A selected file that cannot be decoded sends the page down the
 * error route. A device license that cannot be decoded is shown as a placeholder instead.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class ShowLicense : WizardPage
    {
        public ShowLicense()
            : base(PageId.ShowLicense)
        {
            Text = "License";
        }

        protected override void OnPageInit()
        {
            // Next, Back and Cancel all stay closed while the page is built. They reopen together
            // only when the selected file fails to decode, and on success only Next opens.
            AllowNext = false;
            AllowBack = false;
            AllowCancel = false;

            Controls.Clear();
            if (Engine.SelectedProduct == null)
            {
                return;
            }

            var filename = Engine.SelectedLicense;
            var license = MainParent.Uploader.DecodeLicense(filename);
            if (license == null)
            {
                MessageBox.Show("Could not decode the license file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                AllowBack = true;
                AllowCancel = true;
                return;
            }

            // The result of ReadLicense is not checked, and rbuf goes straight to DecodeLicense. A
            // null result is replaced by a placeholder that reads Unknown with empty fields, so
            // the device box is still drawn.
            MainParent.Uploader.ReadLicense(null, out byte[] rbuf);
            var actualLicense = MainParent.Uploader.DecodeLicense(rbuf) ?? new License
            {
                product = "Unknown",
                description = "",
                serial = "",
                owner = ""
            };

            // Both boxes use the same layout, with rows 20 pixels apart starting at y 20. The
            // fourth row therefore sits at 80 inside a 105-pixel box, and the second box starts
            // 240 pixels to the right of the first.
            int y = 20;
            int x = 10;
            int x2 = 250;
            int lineHeight = 20;
            var groupBox = new GroupBox
            {
                Text = "Selected license",
                Location = new Point(x, 0),
                Width = 200,
                Height = 105
            };

            groupBox.Controls.Clear();

            var label = new Label
            {
                Text = $"Product: {license.product}",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Model: {license.description}",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Serial: {license.serial}",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Owner: {license.owner}",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            Controls.Add(groupBox);

            groupBox = new GroupBox
            {
                Text = "License in the device",
                Location = new Point(x2, 0),
                Width = 200,
                Height = 105
            };

            groupBox.Controls.Clear();

            y = 20;

            label = new Label
            {
                Text = $"Product: {actualLicense.product}",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Model: {actualLicense.description}",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Serial: {actualLicense.serial}",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Owner: {actualLicense.owner}",
                Location = new Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            Controls.Add(groupBox);

            Logger.InfoFormat(77788, "Selected license: {0} {1}, serial: {2}, owner: {3}", license.product, license.description, license.serial, license.owner);

            Logger.InfoFormat(77789, "License in the device: {0} {1}, serial: {2}, owner: {3}", actualLicense.product, actualLicense.description, actualLicense.serial, actualLicense.owner);

            AllowNext = true;
        }

        /// <summary>
        /// Committing sets RunFirmwareAfterUpload and returns true without touching Next.
        /// </summary>
        protected override bool OnPageCommit()
        {
            Engine.RunFirmwareAfterUpload = true;
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
