/*
 * Shows numbered instructions for connecting the selected product over USB and starting its
 * bootloader, with the product name filled into the first two steps. Committing always succeeds
 * and only disables Next.
 */
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class ConnectDevice : WizardPage
    {
        public ConnectDevice() : base(PageId.ConnectDevice)
        {
            Text = "Connect the Freedom in Bootloader mode";
        }

        protected override void OnPageInit()
        {
            AllowBack = false;
            AllowNext = true;
            Controls.Clear();

            // With no selected product the page stays empty, but Next remains enabled.
            if (Engine.SelectedProduct == null)
            {
                return;
            }

            // Each instruction label sits below the previous one, with y growing by the label's
            // default height. The single label variable is reused for each new control.
            int y = 0;

            Label label = new Label();
            label.Text = $"1. Connect {Engine.SelectedProduct.Name} with computer using delivered USB cable.";
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 600;
            y += label.Height;
            Controls.Add(label);

            label = new Label();
            label.Text = $"2. Start {Engine.SelectedProduct.Name}.";
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 600;
            y += label.Height;
            Controls.Add(label);

            label = new Label();
            label.Text = "3. Enter Service menu: push both buttons, release one of them, press it again and release both.";
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 600;
            y += label.Height;
            Controls.Add(label);

            label = new Label();
            label.Text = "4. Select Bootloader item. The built-in bootloader should start.";
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 600;
            y += label.Height;
            Controls.Add(label);

            label = new Label();
            label.Text = "5. Press and hold any key on the Freedom to retain bootloader mode.";
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 600;
            y += label.Height;
            Controls.Add(label);
        }

        protected override bool OnPageCommit()
        {
            // Next is disabled and true is returned. No check of the device is made here.
            AllowNext = false;
            return true;
        }

        protected override void OnPageRollback()
        {

        }
    }
}
