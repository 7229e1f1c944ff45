/*
 * Runs the offline notice page. Each time the page is initialised it clears its controls and
 * stacks two labels: a fixed note, then a line saying how old the local configuration is, in days,
 * hours or minutes depending on its size. Commit always succeeds and rollback does nothing.
 */
using System;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class CheckInternet : WizardPage
    {
        public CheckInternet()
            : base(PageId.CheckInternet)
        {
            Text = @"Internet connection is not available";
        }

        protected override void OnPageInit()
        {
            // Controls are rebuilt on every init, so clearing first keeps repeated visits from
            // stacking duplicate labels.
            Controls.Clear();
            // offline
            var prodage = Engine.GetProductsAge;
            var npos = 0;

            var label = new Label() { Text = @"Only local files will be used.", Width = 320, Height = 40, AutoSize = false };
            Controls.Add(label);
            // npos tracks the next free vertical position, so the second label is placed at 40,
            // just under the 40 pixel first label.
            npos += label.Height;
            label = new Label();
            var prodagedays = Convert.ToInt32(prodage.TotalDays);
            // TimeSpan.MaxValue marks a missing file. It is tested after the day count is taken,
            // and for that value the day count still fits in an int.
            if (prodage == TimeSpan.MaxValue)
            {
                label.Text = @"Configuration file does not exist.";
            }
            else if (prodagedays > 1)
            {
                label.Text = String.Format(@"Configuration file was updated {0} days ago.", prodagedays);
            }
            else
            {
                // Convert.ToInt32 rounds to the nearest whole number, so an age of 1.4 days rounds
                // to 1 and falls through to here, where it is shown as 34 hours.
                var prodageHours = Convert.ToInt32(prodage.TotalHours);
                if (prodageHours > 1)
                {
                    label.Text = String.Format(@"Configuration file was updated {0} hours ago.", prodageHours);
                }
                else
                {
                    var prodageMins = Convert.ToInt32(prodage.TotalMinutes);
                    // A rounded minute count of 1 or less, which includes zero or a negative age,
                    // selects the fixed text.
                    label.Text = prodageMins > 1 ? String.Format(@"Configuration file was updated {0} minutes ago.", prodageMins) : @"Configuration file was updated one hour or less ago.";
                }
            }
            label.Width = 320;
            label.Location = new System.Drawing.Point(0, npos);
            Controls.Add(label);

        }

        protected override bool OnPageCommit()
        {
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
