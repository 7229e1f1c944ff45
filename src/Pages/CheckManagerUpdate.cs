/*
 * Wizard page that offers an update of this manager program. It reads the newest version from the
 * configured version URL, shows it with its release time when one is known, and adds a pre-checked
 * box asking whether to update. The box's state is kept in updateApp and is only handed to Engine
 * on commit, together with a flag that the prompt has been shown.
 */
using Alvotra.FirmwareManager.Properties;
using System;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class CheckManagerUpdate : WizardPage
    {
        /// <summary>
        /// Follows the checkbox and is reset to true on every init, so updating is the default each
        /// time the page is built.
        /// </summary>
        private bool updateApp;

        public CheckManagerUpdate()
            : base(PageId.CheckManagerUpdate)
        {
            Text = "A new version of the AlreTec is available";
        }

        protected override void OnPageInit()
        {
            Controls.Clear();
            AllowBack = false;

            int y = 0;
            string[] versionParts = Engine.GetLastManagerVersion(Settings.Default.fwManagerLatestVersionUrl, false).Version.Split('.');
            // Keeps only major and minor: "3.4.12" becomes "3.4", while a string with no dot, such
            // as "3", falls back to "0.0". GetReleased is also queried with this shortened string.
            string version = versionParts.Length > 1 ? string.Format("{0}.{1}", versionParts[0], versionParts[1]) : "0.0";

            // Actual version
            Label label = new Label();
            label.Text = string.Format("New version: {0}", version);
            label.Location = new System.Drawing.Point(10, y);
            label.Width = 300;
            Controls.Add(label);
            y += label.Height;

            // Released
            DateTime? released = Engine.GetReleased(version);
            // The release line appears only when a date comes back; without it the checkbox moves
            // up by one label height.
            if (released.HasValue)
            {
                label = new Label();
                label.Text = string.Format("Released: {0}", released.Value.ToString("dd.MM.yyyy HH:mm:ss"));
                label.Location = new System.Drawing.Point(10, y);
                label.Width = 300;
                Controls.Add(label);
                y += label.Height;
            }

            y += 20;

            // Update
            CheckBox checkBox = new CheckBox();
            checkBox.Text = "Update to this version (recommended)";
            checkBox.Location = new System.Drawing.Point(10, y);
            checkBox.Width = 300;
            checkBox.AutoCheck = true;
            // The field is set here directly because the CheckedChanged handler is attached
            // afterwards and does not fire for this first value.
            checkBox.Checked = updateApp = true;
            checkBox.CheckedChanged += CheckBox_CheckedChanged;
            Controls.Add(checkBox);
        }

        private void CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox box = sender as CheckBox;
            // A sender that is not a CheckBox is ignored and leaves updateApp unchanged.
            if (null == box) return;

            updateApp = box.Checked;
        }

        protected override bool OnPageCommit()
        {
            Engine.UpdateApp = updateApp;
            Engine.UpdateShown = true;
            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
