/*
 * Offers three actions as radio buttons, each tagged with its Engine.Action value and pre-checked
 * when it matches Engine.SelectedAction. One shared CheckedChanged handler remembers the button
 * checked most recently. Commit passes that button's tag to Engine.SelectAction, and going back
 * clears the selected product.
 */
using System;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class ChooseAction : WizardPage
    {
        private RadioButton selectedRadioButton;

        public ChooseAction()
            : base(PageId.ChooseAction)
        {
            Text = @"Choose action";
        }

        protected override void OnPageInit()
        {
            // The page is rebuilt on each init; clearing first drops the previous buttons together
            // with their handler subscriptions.
            Controls.Clear();
            var ntab = 0;
            // The invisible label takes tab index 0, so the buttons get indexes 1 to 3 in the
            // order they are added.
            var hiddenLabel = new Label();
            hiddenLabel.TabIndex = ntab++;
            hiddenLabel.Visible = false;
            Controls.Add(hiddenLabel);
            var ntop = 0;
            var rb = new RadioButton();
            // Tag carries the action this button stands for; OnPageCommit casts it back to
            // Engine.Action, so each button's tag must stay an Engine.Action value.
            rb.Tag = Engine.Action.WriteFirmwareFreedom;
            rb.Text = @"Freedom firmware update (free)";
            rb.Location = new System.Drawing.Point(0, ntop);
            rb.Width = 500;
            rb.AutoCheck = true;
            rb.CheckedChanged += radioButton_CheckedChanged;
            // Setting Checked here raises CheckedChanged, so selectedRadioButton is set to the button
            // matching the current action before the user clicks anything.
            rb.Checked = Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom;
            rb.TabIndex = ntab++;
            Controls.Add(rb);
            // ntop stacks each button directly under the one before it, using each button's own
            // height.
            ntop += rb.Height;
            rb = new RadioButton();
            rb.Tag = Engine.Action.WriteLicence;
            rb.Text = @"Upgrade the Freedom version (I have the new license file)";
            rb.Location = new System.Drawing.Point(0, ntop);
            rb.Width = 500;
            rb.AutoCheck = true;
            rb.CheckedChanged += radioButton_CheckedChanged;
            rb.Checked = Engine.SelectedAction == Engine.Action.WriteLicence;
            rb.TabIndex = ntab++;
            Controls.Add(rb);
            ntop += rb.Height;

            rb = new RadioButton();
            rb.Tag = Engine.Action.ReadLicense;
            rb.Text = @"Save the current Freedom version licence to a file";
            rb.Location = new System.Drawing.Point(0, ntop);
            rb.Width = 500;
            rb.AutoCheck = true;
            rb.CheckedChanged += radioButton_CheckedChanged;
            rb.Checked = Engine.SelectedAction == Engine.Action.ReadLicense;
            rb.TabIndex = ntab++;
            rb.Enabled = true;
            Controls.Add(rb);
            ntop += rb.Height;
        }
        /// <summary>
        /// Unchecking events are ignored, so the field holds the button checked most recently. With
        /// AutoCheck on, buttons in this same container uncheck each other, so at most one stays
        /// checked.
        /// </summary>
        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            var radioButton = sender as RadioButton;
            if (radioButton == null) return;
            if (!radioButton.Checked) return;
            selectedRadioButton = radioButton;
        }

        protected override bool OnPageCommit()
        {
            // If no button was checked, selectedRadioButton is null and this line throws a
            // NullReferenceException.
            Engine.SelectAction((Engine.Action)selectedRadioButton.Tag);
            return true;
        }

        protected override void OnPageRollback()
        {
            // Going back clears the selected product, not the action, so SelectedAction still
            // pre-checks the same button on the next visit.
            Engine.SelectedProduct = null;
        }
    }
}
