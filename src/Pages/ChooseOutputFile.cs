/*
 * Wizard page for choosing the file that output is written to. Init copies
 * Engine.SelectedOutputFileName into a working field and builds a button with a label that echoes
 * the path. The button opens a save dialog whose filter depends on whether the selected action
 * reads or writes a license. Commit refuses to advance until a name is set, and only then writes
 * it back to Engine.
 */
using System;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class ChooseOutputFile : WizardPage
    {
        /// <summary>
        /// Working copy of the chosen path; Engine sees a new choice only when the page commits.
        /// </summary>
        private string fileName;

        private Label labelFilename;

        public ChooseOutputFile()
            : base(PageId.ChooseOutputFile)
        {
            Text = "Choose output file";
        }

        protected override void OnPageInit()
        {
            fileName = Engine.SelectedOutputFileName;

            Controls.Clear();

            // With no product selected the page stays blank, but fileName is already loaded, so
            // commit still passes if a name was stored earlier.
            if (null == Engine.SelectedProduct) return; // Product selected?

            int y = 0;
            Label label = new Label();
            label.Text = string.Format("Choose {0} output file", Engine.SelectedProduct.Name);
            label.Width = 400;
            Controls.Add(label);
            y += label.Height;

            Button buttonFile = new Button();
            buttonFile.Text = "File";
            buttonFile.Location = new System.Drawing.Point(0, y);
            buttonFile.Click += Button_Click;
            Controls.Add(buttonFile);

            labelFilename = new Label();
            labelFilename.Text = !string.IsNullOrEmpty(Engine.SelectedOutputFileName) ? Engine.SelectedOutputFileName : "";
            labelFilename.Location = new System.Drawing.Point(100, y);
            labelFilename.Width = 600;
            Controls.Add(labelFilename);
            y += buttonFile.Height;
        }

        private void Button_Click(object sender, EventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.InitialDirectory = Engine.LicensePath;
            // WriteLicence and ReadLicense get the *.lic filter; every other action gets *.bin.
            sfd.Filter = Engine.SelectedAction == Engine.Action.WriteLicence || Engine.SelectedAction == Engine.Action.ReadLicense ?
                "License file (*.lic)|*.lic" : "Firmware file (*.bin)|*.bin";
            sfd.FilterIndex = 2;
            sfd.RestoreDirectory = true;

            // On cancel, fileName and the label keep their previous value.
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                fileName = sfd.FileName;
                labelFilename.Text = fileName;
            }
            sfd.Dispose();
        }

        protected override bool OnPageCommit()
        {
            // Null or empty shows an error and returns false, which keeps the wizard on this page.
            if (string.IsNullOrEmpty(fileName))
            { // Output file selected?
                MessageBox.Show("Choose output file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            Engine.SelectedOutputFileName = fileName;

            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
