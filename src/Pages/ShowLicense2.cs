/*
 * Builds a wizard page with one group box listing the product, model, serial and owner decoded
 * from the license the device holds. OnPageInit reads the buffer through the uploader and decodes
 * it. It then either draws and logs the four rows or takes the error route, and committing clears
 * RunFirmwareAfterUpload.
 */
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    /// <summary>
    /// Shows only the license stored in the device.
    /// </summary>
    internal class ShowLicense2 : WizardPage
    {
        public ShowLicense2()
            : base(PageId.ShowLicense2)
        {
            Text = "License";
        }

        protected override void OnPageInit()
        {
            // Cancel is closed along with Next and Back while the page is built.
            AllowNext = false;
            AllowBack = false;
            AllowCancel = false;

            Controls.Clear();
            if (Engine.SelectedProduct == null)
            {
                return;
            }

            // The result of ReadLicense is not checked, so only DecodeLicense returning null stops
            // the page.
            MainParent.Uploader.ReadLicense(null, out byte[] rbuf);

            var license = MainParent.Uploader.DecodeLicense(rbuf);
            // Without a decodable license, the page sets ErrorFlag and reopens all three buttons.
            // It then updates MainParent and calls NextPage at once, so the wizard leaves the page
            // without waiting for the user.
            if (license == null)
            {
                MessageBox.Show("Could not read the license. No license found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                AllowBack = true;
                AllowCancel = true;

                MainParent.Update();
                MainParent.Wizard.NextPage(null);

                return;
            }

            // Rows are 20 pixels apart starting at y 20, which places the fourth row at 80 in the
            // 105-pixel box.
            int y = 20;
            int x = 10;
            int lineHeight = 20;
            var groupBox = new GroupBox
            {
                Text = "License in the device",
                Location = new System.Drawing.Point(x, 0),
                Width = 200,
                Height = 105
            };

            groupBox.Controls.Clear();

            y = 20;

            var label = new Label
            {
                Text = $"Product: {license.product}",
                Location = new System.Drawing.Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Model: {license.description}",
                Location = new System.Drawing.Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Serial: {license.serial}",
                Location = new System.Drawing.Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            label = new Label
            {
                Text = $"Owner: {license.owner}",
                Location = new System.Drawing.Point(x: 10, y: y),
                Width = 150
            };
            groupBox.Controls.Add(label);
            y += lineHeight;

            Controls.Add(groupBox);

            Logger.InfoFormat(77790, "License in the device: {0} ({1}), serial: {2}, owner: {3}", license.product, license.description, license.serial, license.owner);

            AllowNext = true;
        }

        protected override bool OnPageCommit()
        {
            // Committing clears RunFirmwareAfterUpload and returns true, leaving Next open.
            Engine.RunFirmwareAfterUpload = false;
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
