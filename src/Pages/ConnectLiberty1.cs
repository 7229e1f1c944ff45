/*
 * Wizard page that lists the numbered steps for connecting the first side, or the whole set, as
 * labels stacked top to bottom. Init clears Engine.Liberty1Done and Engine.Liberty2Done so a new
 * pass starts with neither side marked done. It also turns Back off and Next on, and commit turns
 * Next off again before leaving. Rollback does nothing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class ConnectLiberty1 : WizardPage
    {
        public ConnectLiberty1()
            : base(PageId.ConnectLiberty1)
        {
            Text = "Connect the left-hand side of the CCR Liberty or complete CCR Liberty";
        }

        protected override void OnPageInit()
        {
            AllowBack = false;
            AllowNext = true;

            // Both flags are reset before the product check, so they are cleared even when the
            // page stays empty.
            Engine.Liberty1Done = false;
            Engine.Liberty2Done = false;

            Controls.Clear();

            // Without a selected product no steps are shown, yet Next stays allowed from the lines
            // above.
            if (null == Engine.SelectedProduct) return; // Product selected?

            // y adds up each label's height so every step sits directly below the one before; the
            // sum after the last step is not used.
            int y = 0;

            Label label = new Label
                          {
                              Text = "1. Disconnect both handsets.",
                              Location = new Point(10, y),
                              Width = 600
                          };
            // Each label's height is added before the next label's Location is built, which fixes
            // the order of the stack.
            y += label.Height;
            Controls.Add(label);

            label = new Label
                    {
                        Text = "2. Remove both jumpers from the batteries.",
                        Location = new Point(10, y),
                        Width = 600
                    };
            y += label.Height;
            Controls.Add(label);

            label = new Label
                    {
                        Text = "3. Attach the left-hand handset to the upper connector of multipurpose USB connector.",
                        Location = new Point(10, y),
                        Width = 600
                    };
            y += label.Height;
            Controls.Add(label);

            label = new Label
                    {
                        Text = "4. Connect a multipurpose USB connector to the left-hand handset connector on the head.",
                        Location = new Point(10, y),
                        Width = 600
                    };
            y += label.Height;
            Controls.Add(label);

            // Step 5 lets the user skip steps 6 and 7, which concern the right-hand handset, and
            // go straight to step 8 when only one side is connected.
            label = new Label
                    {
                        Text = "5. If you want connect the left-hand side only, continue with point 8.",
                        Location = new Point(10, y),
                        Width = 600
                    };
            y += label.Height;
            Controls.Add(label);

            label = new Label
                    {
                        Text = "6. Only CU15 version of the head support the connection of all devices at the same time.",
                        Location = new Point(10, y),
                        Width = 600
                    };
            y += label.Height;
            Controls.Add(label);

            label = new Label
                    {
                        Text = "7. Connect the right-hand handset on the head.",
                        Location = new Point(10, y),
                        Width = 600
                    };
            y += label.Height;
            Controls.Add(label);

            // The text sets the jumper order: first the side carrying the multipurpose USB
            // connector, then the other.
            label = new Label
                    {
                        Text = "8. Connect the battery jumper on side with multipurpose USB connector, then on the other side.",
                        Location = new Point(10, y),
                        Width = 600
                    };
            y += label.Height;
            Controls.Add(label);

            label = new Label
                    {
                        Text = "9. Connect PC and multipurpose USB connector with USB cable.",
                        Location = new Point(10, y),
                        Width = 600
                    };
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
