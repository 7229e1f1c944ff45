/*
 * Wizard page with three stacked instructions for connecting the right-hand side. Init clears
 * IsFinishPage, turns Back off and Next on; commit turns Next off again.
 */
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class ConnectLiberty2 : WizardPage
    {
        public ConnectLiberty2()
            : base(PageId.ConnectLiberty2)
        {
            Text = "Connect the right-hand side of the CCR Liberty";
        }

        protected override void OnPageInit()
        {
            // Cleared on every init so this page is not treated as the finish page.
            IsFinishPage = false;
            AllowBack = false;
            AllowNext = true;

            Controls.Clear();

            // With no product the page is blank, but Next remains enabled.
            if (null == Engine.SelectedProduct) return; // Product selected?

            int y = 0;

            // 1
            Label label = new Label();
            label.Text = @"1. Attach the right-hand handset to the upper connector of multipurpose USB connector.";
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 600;
            y += label.Height;
            Controls.Add(label);

            label = new Label();
            label.Text = "2. Connect a multipurpose USB connector to the right-hand handset connector on the head.";
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 600;
            y += label.Height;
            Controls.Add(label);


            label = new Label();
            label.Text = "3. Connect PC and multipurpose USB connector with USB cable.";
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 600;
            y += label.Height;
            Controls.Add(label);
        }

        protected override bool OnPageCommit()
        {
            AllowNext = false;
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
