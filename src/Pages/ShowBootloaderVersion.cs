/*
 * Wizard page that reads the connected device's status through MainParent.Uploader. It shows the
 * device's bootloader version beside the minimum the selected firmware needs, with a warning not
 * to disconnect. A failed read sets MainParent.ErrorFlag and enables Next, leaving the route to
 * the wizard. The port is closed on every path through the read. When Uploader.IncDelaysCount is
 * positive, the page advances by itself once it is built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class ShowBootloaderVersion : WizardPage
    {
        public ShowBootloaderVersion()
            : base(PageId.ShowBootloaderVersion)
        {
            Text = "Bootloader Version";
        }

        protected override void OnPageInit()
        {
            AllowNext = false;
            AllowBack = false;

            Controls.Clear();

            if (null == Engine.SelectedProduct) return; // Product selected?

            BPROT_STATUSINFO statusInfo;
            try
            {
                // Routing is turned off before the query; a false result from GetStatusInfo closes
                // the port, flags the error and enables Next with no message box.
                MainParent.Uploader.DisableRouting();
                if (!MainParent.Uploader.GetStatusInfo(out statusInfo))
                {
                    MainParent.Uploader.ClosePort();
                    MainParent.ErrorFlag = true;
                    AllowNext = true;
                    return;
                }
                // The port is closed after a good read as well, so the page never leaves it open.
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

            // BitConverter splits bver in machine byte order; on a little-endian machine bver
            // 0x0203 gives bytes[0] = 3 and bytes[1] = 2, shown as "2.3".
            byte[] bytes = BitConverter.GetBytes(statusInfo.bver);

            // This string form is used only in the log line below.
            string minBootloaderVersion = Engine.SelectedFirmware.MinBootloaderVersionString;

            // Constants
            int x1 = 10;
            // The firmware group starts at x 10 and is 200 wide, so x2 = 250 leaves a 40-pixel gap
            // before the device group.
            int x2 = 250;
            int padding = 20;

            // Selected firmware
            GroupBox panel = new GroupBox();
            panel.Text = "Selected firmware";
            panel.Location = new Point(x1, 0);
            panel.Width = 200;
            panel.Height = 125;
            panel.Controls.Clear();

            int y = 20;
            Label label = new Label();
            label.Text = Engine.SelectedProduct.Name + @":";
            label.Location = new Point(10, y);
            label.Width = 150;
            panel.Controls.Add(label);
            y += padding;

            label = new Label();
            label.Text = string.Format("Min. bootloader version: {0}.{1}", Engine.SelectedFirmware.MinBootloaderVersion.Major, Engine.SelectedFirmware.MinBootloaderVersion.Minor);
            label.Location = new Point(20, y);
            label.Width = 105;
            panel.Controls.Add(label);

            Controls.Add(panel);

            // Device
            panel = new GroupBox();
            panel.Text = "Device";
            panel.Location = new Point(x2, 0);
            panel.Width = 200;
            panel.Height = 125;
            panel.Controls.Clear();

            y = 20;
            label = new Label();
            label.Text = string.Format("{0}:", statusInfo.devtype);
            label.Location = new Point(10, y);
            label.Width = 150;
            panel.Controls.Add(label);
            y = y + padding;
                                               
            label = new Label();
            label.Text = string.Format("Bootloader version: {0}.{1}", bytes[1], bytes[0]);
            label.Location = new Point(20, y);
            label.Width = 150;
            panel.Controls.Add(label);
            // This last increment is not read again.
            y = y + padding;

            Controls.Add(panel);

            // Warning label
            label = new Label();
            label.Text = @"Do not disconnect or switch off the device during bootloader update!";
            label.ForeColor = Color.Red;
            label.Location = new Point(20, 150);
            label.Width = 650;
            Controls.Add(label);

            Logger.InfoFormat(85780, "Minimal bootloader version: {0}", minBootloaderVersion);
            Logger.InfoFormat(85781, "Bootloader: {0}.{1}", bytes[1], bytes[0]);

            AllowNext = true;

            // Update() repaints the page before NextPage is called, so the values are drawn before
            // the wizard moves on.
            if (MainParent.Uploader.IncDelaysCount > 0)
            {
                MainParent.Update();
                MainParent.Wizard.NextPage(null, false);
            }
        }

        protected override bool OnPageCommit()
        {
            // Commit turns Next off before leaving.
            AllowNext = false;
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
