/*
 * Lets the user pick a .lic file, decodes it through MainParent.Uploader.DecodeLicense, and shows
 * its product, model, serial and owner in a group box before passing the path to
 * Engine.SelectLicence. OnPageInit fills the display from an already selected licence.
 * Button_Click replaces it with a newly picked file. OnPageCommit stores and logs the choice.
 */
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class ChooseLicence : WizardPage
    {
        /// <summary>
        /// Only Button_Click assigns this. OnPageCommit therefore returns false unless a file has
        /// been picked through the dialog on this page instance.
        /// </summary>
        private string fileName;
        private Label labelFilename;
        private Label product, model, serial, owner;
        private License license;
        private GroupBox groupBox;

        public ChooseLicence() : base(PageId.ChooseLicence)
        {
        }

        protected override void OnPageInit()
        {
            Controls.Clear();

            // Next starts enabled only when Engine.SelectedLicense already holds a path.
            AllowNext = !string.IsNullOrEmpty(Engine.SelectedLicense);

            // Cleared so that a licence decoded on an earlier visit is not shown when no path is
            // stored.
            license = null;

            if (!string.IsNullOrEmpty(Engine.SelectedLicense))
            {
                license = MainParent.Uploader.DecodeLicense(Engine.SelectedLicense);
            }

            Text = "Choose licence";
            int y = 0;

            Label label = new Label();
            label.Text = "Choose file with licence";
            label.Width = 200;
            Controls.Add(label);
            y += label.Height;

            Button button = new Button();
            button.Text = "File";
            button.Location = new System.Drawing.Point(0, y);

            button.Click += this.Button_Click;
            Controls.Add(button);

            this.labelFilename = new Label();
            labelFilename.Text = !string.IsNullOrEmpty(Engine.SelectedLicense) ? Engine.SelectedLicense : "";
            labelFilename.Location = new System.Drawing.Point(100, y);
            labelFilename.Width = 600;
            Controls.Add(labelFilename);
            y += button.Height;
            y += 20;

            // The group box labels stack from posy 20 in steps of dy 20, at 20, 40, 60 and 80,
            // inside a box 105 pixels high.
            int posx = 0;
            int posy = 20;
            int dy = 20;
            groupBox = new GroupBox();
            groupBox.Text = "Selected license";
            groupBox.Location = new System.Drawing.Point(posx, y);
            groupBox.Width = 250;
            groupBox.Height = 105;
            groupBox.Controls.Clear();

            product = new Label();
            product.Location = new System.Drawing.Point(10, posy);
            // With no decoded licence, the product line falls back to "Unknown product" and the
            // other lines show only their captions.
            product.Text = $"Product: {(license != null ? license.product : "Unknown product")}";
            product.Width = 200;
            groupBox.Controls.Add(product);
            posy += dy;

            model = new Label();
            model.Location = new System.Drawing.Point(10, posy);
            model.Text = $"Model: {(license != null ? license.description : string.Empty)}";
            model.Width = 200;
            groupBox.Controls.Add(model);
            posy += dy;

            serial = new Label();
            serial.Location = new System.Drawing.Point(10, posy);
            serial.Text = $"Serial: {(license != null ? license.serial : string.Empty)}";
            serial.Width = 200;
            groupBox.Controls.Add(serial);
            posy += dy;

            owner = new Label();
            owner.Location = new System.Drawing.Point(10, posy);
            owner.Text = $"Owner: {(license != null ? license.owner : string.Empty)}";
            owner.Width = 200;
            groupBox.Controls.Add(owner);
            posy += dy;

            // The group box stays hidden until a licence path exists. Button_Click shows it after
            // any file is picked.
            groupBox.Visible = !string.IsNullOrEmpty(Engine.SelectedLicense);

            Controls.Add(groupBox);


        }

        private void Button_Click(object sender, System.EventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Engine.LicensePath;
            openFileDialog.Filter = "Licence file (*.lic)|*.lic";
            openFileDialog.FilterIndex = 2;
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                //Get the path of specified file
                fileName = openFileDialog.FileName;
                labelFilename.Text = fileName;

                // A null result is handled by the fallbacks below. The box then shows "Unknown
                // product" and Next stays disabled.
                license = MainParent.Uploader.DecodeLicense(fileName);
                product.Text = "Product: " + (license?.product ?? "Unknown product");
                model.Text = "Model: " + (license?.description ?? string.Empty);
                serial.Text = "Serial: " + (license?.serial ?? string.Empty);
                owner.Text = "Owner: " + (license?.owner ?? string.Empty);
                groupBox.Visible = true;

                AllowNext = license != null;
            }
        }

        protected override bool OnPageCommit()
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            Engine.SelectLicence(fileName);

            // Logging uses the decoded fields. Product, serial and owner are trimmed for the log
            // line; the model text is logged as it is.
            if (license != null)
            {
                Logger.InfoFormat(77766, "Selected license file: {0} ({1}-{2}, {3}, owner:{4}) ",
                    new object[] { fileName, license.product.Trim(), license.serial.Trim(), license.description, license.owner.Trim() });
            }

            return true;
        }

        protected override void OnPageRollback()
        {

        }
    }
}
