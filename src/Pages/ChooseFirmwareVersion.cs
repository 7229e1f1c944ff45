using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Ionic.Zip;

namespace Alvotra.FirmwareManager.Pages
{
    class ChooseFirmwareVersion : WizardPage
    {
        ComboBox comboBox;
        List<RadioButton> radioButtons = new List<RadioButton>(2);
        Button button;
        RadioButton selectedrb;
        string fileName;
        Label labelFilename;
        Label labelVersion;
        Label labelVersionVer;
        Label labelBuild;
        Label labelReleased;
        Label labelSize;
        GroupBox groupBox;
        Label labelFilename2;
        Label labelVersion2;
        Label labelVersionVer2;
        Label labelBuild2;
        Label labelReleased2;
        Label labelSize2;
        GroupBox groupBox2;
        Label labelFilename3;
        Label labelVersion3;
        Label labelVersionVer3;
        Label labelBuild3;
        Label labelReleased3;
        Label labelSize3;
        GroupBox groupBox3;
        Label labelFilename4;
        Label labelVersion4;
        Label labelVersionVer4;
        Label labelBuild4;
        Label labelReleased4;
        Label labelSize4;
        GroupBox groupBox4;
        Button releaseNotesButton;
        FirmwareHeaderInfo header1;
        FirmwareHeaderInfo header3;
        FirmwareHeaderInfo header4;
        FirmwareHeaderInfo header2;
        FirmwareHeaderInfo bootloader1, bootloader2, bootloader3, bootloader4;

        public ChooseFirmwareVersion()
            : base(PageId.ChooseFirmwareVersion)
        {

        }
        protected override void OnInitialize(AeroWizard.WizardPage prevPage)
        {

            base.OnInitialize(prevPage);
        }


        protected override void OnPageInit()
        {
            this.Controls.Clear();
            comboBox = new ComboBox();
            button = new Button();

            groupBox = new GroupBox();

            labelFilename = new Label();
            
            labelVersion = new Label();

            labelVersionVer = new Label();
                      
            labelBuild = new Label();
            
            labelReleased = new Label();
            
            labelSize = new Label();

            groupBox2 = new GroupBox();

            labelFilename2 = new Label();

            labelVersion2 = new Label();

            labelVersionVer2 = new Label();

            labelBuild2 = new Label();

            labelReleased2 = new Label();

            labelSize2 = new Label();

            groupBox3 = new GroupBox();

            labelFilename3 = new Label();

            labelVersion3 = new Label();

            labelVersionVer3 = new Label();

            labelBuild3 = new Label();

            labelReleased3 = new Label();

            labelSize3 = new Label();

            groupBox4 = new GroupBox();

            labelFilename4 = new Label();

            labelVersion4 = new Label();

            labelVersionVer4 = new Label();

            labelBuild4 = new Label();

            labelReleased4 = new Label();

            labelSize4 = new Label();

            releaseNotesButton = new Button();
            
            
            #region Podešavanja

            // With no product selected, the page stays empty: the controls were created above but
            // none were added. Later handlers dereference the product, so a product must be chosen
            // before this page is used.
            if (Engine.SelectedProduct == null)
                return;
            if (Engine.SelectedProduct.ProductType == ProductType.CCR)
                this.Text = "Choose version of CCR Liberty firmware";
            else
                this.Text = "Choose version of firmware";

            int y = 0;
            int tab = 0;

            // This hidden label takes tab index 0, so the radio buttons start from 1.
            Label tabstop = new Label() { TabIndex = tab++, Visible = false};
            this.Controls.Add(tabstop);
            Firmware f = Engine.SelectedProduct.LatestFirmware(Properties.Settings.Default.fwManagerMode);
            RadioButton rb = new RadioButton();
            rb.Tag = Engine.FwVersion.Latest;
            // The date uses a fixed dd.MM.yyyy format. The combo entries use the culture's short
            // date instead.
            rb.Text = String.Format("The latest (internet download, version {0}, {1}{2})", f.Version, f.Released.ToString("dd.MM.yyyy"), f.Mode == FirmwareMode.Test ? ", TEST" : "");
            rb.Location = new Point(0, y);
            rb.Width = 400;
            rb.AutoCheck = true;
            rb.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
            // The CheckedChanged handler is attached before Checked is set, so the button that
            // starts checked runs the handler and becomes selectedrb. OnPageCommit reads
            // selectedrb without a null check, so this order must stay.
            rb.Checked = Engine.FirmwareVersion == Engine.FwVersion.Latest;
            // "Latest" can be picked only while online, because it is a download.
            rb.Enabled = Engine.IsInternet;
            rb.TabIndex = tab++;
            this.Controls.Add(rb);
            y += rb.Height;

            // The remembered row puts the combo box beside the "Previous" button.
            int comboY = y;

            rb = new RadioButton();
            rb.Tag = Engine.FwVersion.Previous;
            rb.Text = "Previous";
            rb.Location = new Point(0, y);
            rb.Width = 100;
            rb.AutoCheck = true;
            rb.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
            // Same ordering as the first button: the handler is attached first, so a saved choice
            // of Previous also sets selectedrb and shows the combo.
            rb.Checked = Engine.FirmwareVersion == Engine.FwVersion.Previous;
            rb.Enabled = true;
            rb.TabIndex = tab++;
            this.Controls.Add(rb);
            y += rb.Height;

            rb = new RadioButton();
            rb.Tag = Engine.FwVersion.FromFile;
            rb.Text = "From file";
            rb.Location = new Point(0, y);
            rb.Width = 100;
            rb.AutoCheck = true;
            rb.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
            // Same ordering as the first button: the handler is attached first, so a saved choice
            // of FromFile also sets selectedrb and runs ShowFwInfo for any file still held in
            // Engine.
            rb.Checked = Engine.FirmwareVersion == Engine.FwVersion.FromFile;
            rb.TabIndex = tab++;
            this.Controls.Add(rb);
            y += rb.Height;

            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Location = new Point(160, comboY);
            comboBox.Width = 170;

            // Offline, only releases stored locally are listed. Test builds are listed only when
            // the manager mode setting is "test".
            foreach (var i in Engine.SelectedProduct.Firmware)
                if ((Engine.IsInternet || Engine.IsFirmwareOnLocal(i))
                    && ((i.Mode == FirmwareMode.Test && Properties.Settings.Default.fwManagerMode == "test") || (i.Mode != FirmwareMode.Test)))
                {
                    string val = String.Format("{0} ({1})", i.Version, i.Released.ToShortDateString());
                    if (i.Mode == FirmwareMode.Test) val += " TEST";
                    comboBox.Items.Add(val);
                }

            if (comboBox.Items.Count > 0)
                comboBox.SelectedIndex = Engine.SelectedFirmwareIndex < comboBox.Items.Count ? Engine.SelectedFirmwareIndex : 0;
            // The combo box starts visible only if "Previous" was the saved choice. After that,
            // RadioButton_CheckedChanged controls it.
            comboBox.Visible = Engine.FirmwareVersion == Engine.FwVersion.Previous;
            comboBox.TabIndex = tab++;
            this.Controls.Add(comboBox);

            y += 10;
            button.Text = "File";
            button.Location = new Point(20, y);
            button.Click += new EventHandler(button_Click);
            this.Controls.Add(button);

            {
                // The four boxes form a 2×2 grid. Columns start at X 140 and 340; rows start at Y
                // 25 and 150. Each box is 124 high and holds five rows 19 apart, starting at 20.
                int ySpacing = 19;
                y = 25;
                groupBox.Location = new Point(140, y);
                groupBox.Width = 180;
                groupBox.Height = 124;
                groupBox.Controls.Clear();
                groupBox.Visible = false;
                int yy = 20;
                labelFilename.Location = new Point(20, yy);
                labelFilename.Width = 150;
                groupBox.Controls.Add(labelFilename);
                yy += ySpacing;
                labelVersion.Location = new Point(20, yy);
                labelVersion.Width = 105;
                groupBox.Controls.Add(labelVersion);
                labelVersionVer = new Label();
                labelVersionVer.Location = new Point(122, yy);
                labelVersionVer.Width = 50;
                groupBox.Controls.Add(labelVersionVer);
                yy += ySpacing;
                labelBuild.Location = new Point(20, yy);
                labelBuild.Width = 150;
                groupBox.Controls.Add(labelBuild);
                yy += ySpacing;
                labelReleased.Location = new Point(20, yy);
                labelReleased.Width = 150;
                groupBox.Controls.Add(labelReleased);
                yy += ySpacing;
                labelSize.Location = new Point(20, yy);
                labelSize.Width = 150;
                groupBox.Controls.Add(labelSize);
                yy += ySpacing;
                this.Controls.Add(groupBox);

                releaseNotesButton.Text = "&Release notes";
                // The button sits at a fixed Y of 248, below the lower row of boxes.
                releaseNotesButton.Location = new Point(20, 248);
                releaseNotesButton.Click += new EventHandler(releaseNotes_button_Click);
                releaseNotesButton.TextAlign = ContentAlignment.TopCenter;
                releaseNotesButton.Visible = false;
                releaseNotesButton.Height = 26;
                releaseNotesButton.Width = 95;
                this.Controls.Add(releaseNotesButton);

                #region Drugi na način prikaza
                y = 150;
                groupBox2.Location = new Point(140, y);
                groupBox2.Width = 180;
                groupBox2.Height = 124;
                groupBox2.Controls.Clear();
                groupBox2.Visible = false;
                yy = 20;
                labelFilename2.Location = new Point(20, yy);
                labelFilename2.Width = 150;
                groupBox2.Controls.Add(labelFilename2);
                yy += ySpacing;
                labelVersion2.Location = new Point(20, yy);
                labelVersion2.Width = 105;
                groupBox2.Controls.Add(labelVersion2);
                labelVersionVer2 = new Label();
                labelVersionVer2.Location = new Point(122, yy);
                labelVersionVer2.Width = 50;
                groupBox2.Controls.Add(labelVersionVer2);
                yy += ySpacing;
                labelBuild2.Location = new Point(20, yy);
                labelBuild2.Width = 150;
                groupBox2.Controls.Add(labelBuild2);
                yy += ySpacing;
                labelReleased2.Location = new Point(20, yy);
                labelReleased2.Width = 150;
                groupBox2.Controls.Add(labelReleased2);
                yy += ySpacing;
                labelSize2.Location = new Point(20, yy);
                labelSize2.Width = 150;
                groupBox2.Controls.Add(labelSize2);
                yy += ySpacing;
                this.Controls.Add(groupBox2);

                groupBox3.Location = new Point(340, y);
                groupBox3.Width = 180;
                groupBox3.Height = 124;
                groupBox3.Controls.Clear();
                groupBox3.Visible = false;
                yy = 20;
                labelFilename3.Location = new Point(20, yy);
                labelFilename3.Width = 150;
                groupBox3.Controls.Add(labelFilename3);
                yy += ySpacing;
                labelVersion3.Location = new Point(20, yy);
                labelVersion3.Width = 105;
                groupBox3.Controls.Add(labelVersion3);
                labelVersionVer3 = new Label();
                labelVersionVer3.Location = new Point(122, yy);
                labelVersionVer3.Width = 50;
                groupBox3.Controls.Add(labelVersionVer3);
                yy += ySpacing;
                labelBuild3.Location = new Point(20, yy);
                labelBuild3.Width = 150;
                groupBox3.Controls.Add(labelBuild3);
                yy += ySpacing;
                labelReleased3.Location = new Point(20, yy);
                labelReleased3.Width = 150;
                groupBox3.Controls.Add(labelReleased3);
                yy += ySpacing;
                labelSize3.Location = new Point(20, yy);
                labelSize3.Width = 150;
                groupBox3.Controls.Add(labelSize3);
                yy += ySpacing;
                this.Controls.Add(groupBox3);

                y = 25;
                groupBox4.Location = new Point(340, y);
                groupBox4.Width = 180;
                groupBox4.Height = 124;
                groupBox4.Controls.Clear();
                groupBox4.Visible = false;
                yy = 20;
                labelFilename4.Location = new Point(20, yy);
                labelFilename4.Width = 150;
                groupBox4.Controls.Add(labelFilename4);
                yy += ySpacing;
                labelVersion4.Location = new Point(20, yy);
                labelVersion4.Width = 105;
                groupBox4.Controls.Add(labelVersion4);
                labelVersionVer4 = new Label();
                labelVersionVer4.Location = new Point(122, yy);
                labelVersionVer4.Width = 50;
                groupBox4.Controls.Add(labelVersionVer4);
                yy += ySpacing;
                labelBuild4.Location = new Point(20, yy);
                labelBuild4.Width = 150;
                groupBox4.Controls.Add(labelBuild4);
                yy += ySpacing;
                labelReleased4.Location = new Point(20, yy);
                labelReleased4.Width = 150;
                groupBox4.Controls.Add(labelReleased4);
                yy += ySpacing;
                labelSize4.Location = new Point(20, yy);
                labelSize4.Width = 150;
                groupBox4.Controls.Add(labelSize4);
                yy += ySpacing;
                this.Controls.Add(groupBox4);
                #endregion
            }
            #endregion


        }

        void button_Click(object sender, EventArgs e)
        {
            // This is cleared before the dialog opens, so cancelling the dialog also forgets the
            // previous pick.
            fileName = null;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.InitialDirectory = Path.Combine(Engine.FirmwarePath, "Firmware");
            // The filter text depends on the product type, so the dialog offers only the names
            // valid for the selected device.
            OpenDialogSetFilter(ofd);
            ofd.FilterIndex = 2;
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // The per-unit file names are cleared before the new file is examined, so nothing
                // from a previous pick can mix with this one.
                Engine.SelectedFilename = null;
                Engine.SelectedCu15Filename = null;
                Engine.SelectedHsFilename = null;
                Engine.SelectedHstFilename = null;
                // The extension is matched on a lower-cased copy, so ".ZIP" and ".Zip" are treated
                // the same.
                if (ofd.FileName.ToLower().EndsWith(".zip"))
                {
                    var fwuzstate = ZipTools.UnZipFile(ofd.FileName);
                    // Two failures are reported separately: a corrupt or wrong archive, and a
                    // wrong password. Any other state falls through and shows the decoded info.
                    if (fwuzstate == ZipTools.UnzipState.Error)
                    {
                        // The file names are already cleared at this point, so this call only
                        // hides the info boxes and the release notes button before the error is
                        // shown.
                        ShowFwInfo();
                        FileInfo finfo = new FileInfo(ofd.FileName);
                        if (MessageBox.Show(String.Format("Could not find {0} or the file is corrupted or the file is intended for another device", finfo.Name), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                            return;
                    }
                    else if (fwuzstate == ZipTools.UnzipState.BadPassword)
                    {
                        MessageBox.Show("Bad password", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                else if (ofd.FileName.ToLower().EndsWith(".enc"))
                {
                    if (Engine.SelectedProduct.ProductType == ProductType.CCR)
                    {
                        Engine.FindCoherentFirmwareFiles(ofd.FileName);
                        // A CCR file pick is rejected unless at least one handset image (OLED or
                        // TFT) was found beside the chosen file. The CU check below needs a plain
                        // or a 1.5 control unit image.
                        if (string.IsNullOrEmpty(Engine.SelectedHsFilename) && string.IsNullOrEmpty(Engine.SelectedHstFilename))
                        {
                            Engine.SelectedFilename = null;
                            ShowFwInfo();
                            if (MessageBox.Show(String.Format("Both firmwares are necessary, CU and HS."), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                                return;
                        }
                        if (string.IsNullOrEmpty(Engine.SelectedFilename) && string.IsNullOrEmpty(Engine.SelectedCu15Filename))
                        {
                            ShowFwInfo();
                            if (MessageBox.Show(String.Format("CU firmware is necessary."), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                                return;
                        }
                    }
                    else
                    {
                        // For non-CCR devices, the chosen encrypted file is used directly as the
                        // control unit image, with no check for companion files.
                        Engine.SelectedFilename = ofd.FileName;
                    }
                }
                

                ShowFwInfo();

                // fileName is set only on this path. Every error branch above returns first,
                // leaving the null set at the start, so OnPageCommit refuses to continue until a
                // good file is picked.
                fileName = ofd.FileName;
            }
        }

        private void ShowFwInfo()
        {
            // Everything is hidden first. Each box is then shown again only if its header decodes,
            // so nothing stale stays on screen after a failed or partial pick.
            groupBox.Visible = false;
            groupBox2.Visible = false;
            groupBox3.Visible = false;
            groupBox4.Visible = false;
            releaseNotesButton.Visible = false;
            // With no control unit image of either kind there is nothing to show, and the release
            // notes button stays hidden.
            if (string.IsNullOrEmpty(Engine.SelectedFilename) && string.IsNullOrEmpty(Engine.SelectedCu15Filename))
                return;

            if (Engine.SelectedProduct.ProductType == ProductType.CCR)
            {
                // For CCR, nothing is shown unless a handset image is also present. This matches
                // the rule enforced in button_Click.
                if (string.IsNullOrEmpty(Engine.SelectedHsFilename) && string.IsNullOrEmpty(Engine.SelectedHstFilename))
                    return;

                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedFilename, out header1))
                {
                    groupBox.Text = "CCR Liberty Control unit";
                    labelFilename.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedFilename) ? new FileInfo(Engine.SelectedFilename).Name : "File:");
                    labelVersion.Text = String.Format("Firmware version:");
                    labelVersionVer.Text = String.Format("{0}.{1}", header1.Major, header1.Minor);
                    labelVersionVer.Visible = true;
                    labelBuild.Text = String.Format("Build: {0}", header1.Build);
                    labelReleased.Text = String.Format("Released: {0}", Utils.GetFwDateTime(header1.Released));
                    // N0 adds digit grouping in the current culture, so 123456 prints as "123,456
                    // B" in English settings.
                    labelSize.Text = String.Format("Size: {0:N0} B", header1.Size);
                    groupBox.Visible = true;
                }

                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedCu15Filename, out header2))
                {
                    groupBox4.Text = "CCR Liberty Control unit 1.5";
                    labelFilename4.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedCu15Filename) ? new FileInfo(Engine.SelectedCu15Filename).Name : "File:");
                    labelVersion4.Text = String.Format("Firmware version:");
                    labelVersionVer4.Text = String.Format("{0}.{1}", header2.Major, header2.Minor);
                    labelVersionVer4.Visible = true;
                    labelBuild4.Text = String.Format("Build: {0}", header2.Build);
                    labelReleased4.Text = String.Format("Released: {0}", Utils.GetFwDateTime(header2.Released));
                    labelSize4.Text = String.Format("Size: {0:N0} B", header2.Size);
                    groupBox4.Visible = true;
                    // When the CU box is not shown, the CU 1.5 box is moved into the left column
                    // so the top row has no gap; else it goes back to the right column. Only X
                    // changes; Y stays at the top row.
                    if (!groupBox.Visible)
                        groupBox4.Location = new Point(140, groupBox4.Location.Y);
                    else
                        groupBox4.Location = new Point(340, groupBox4.Location.Y);
                }


                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedHsFilename, out header3))
                {
                    groupBox2.Text = "CCR Liberty Handset OLED";
                    labelFilename2.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedHsFilename) ? new FileInfo(Engine.SelectedHsFilename).Name : "File:");
                    labelVersion2.Text = String.Format("Firmware version:");
                    labelVersionVer2.Text = String.Format("{0}.{1}", header3.Major, header3.Minor);
                    labelVersionVer2.Visible = true;
                    labelBuild2.Text = String.Format("Build: {0}", header3.Build);
                    labelReleased2.Text = String.Format("Released: {0}", Utils.GetFwDateTime(header3.Released));
                    labelSize2.Text = String.Format("Size: {0} B", header3.Size.ToString("N0"));
                    groupBox2.Visible = true;
                }

                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedHstFilename, out header4))
                {
                    groupBox3.Text = "CCR Liberty Handset TFT";
                    labelFilename3.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedHstFilename) ? new FileInfo(Engine.SelectedHstFilename).Name : "File:");
                    labelVersion3.Text = String.Format("Firmware version:");
                    labelVersionVer3.Text = String.Format("{0}.{1}", header4.Major, header4.Minor);
                    labelVersionVer3.Visible = true;
                    labelBuild3.Text = String.Format("Build: {0}", header4.Build);
                    labelReleased3.Text = String.Format("Released: {0}", Utils.GetFwDateTime(header4.Released));
                    labelSize3.Text = String.Format("Size: {0} B", header4.Size.ToString("N0"));
                    groupBox3.Visible = true;
                }

                // The bootloader headers are decoded here only so that OnPageCommit can read their
                // Major and Minor into the minimum bootloader versions. Nothing is shown for them
                // on screen.
                MainParent.Uploader.DecodeFirmware(Engine.BootloaderFilename, out bootloader1);
                MainParent.Uploader.DecodeFirmware(Engine.BootloaderCu15Filename, out bootloader2);
                MainParent.Uploader.DecodeFirmware(Engine.BootloaderHsFilename, out bootloader3);
                if (MainParent.Uploader.DecodeFirmware(Engine.BootloaderHstFilename, out bootloader4))
                {
                }
            }
            else if (Engine.SelectedProduct.ProductType == ProductType.FD || Engine.SelectedProduct.ProductType == ProductType.FD3)
            {
                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedFilename, out header1))
                {
                    groupBox.Text = string.Format("{0}", Engine.SelectedProduct.Name);
                    labelFilename.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedFilename) ? new FileInfo(Engine.SelectedFilename).Name : "File:");
                    labelVersion.Text = String.Format("Firmware version:");
                    labelVersionVer.Text = String.Format("{0}.{1}", header1.Major, header1.Minor);
                    labelVersionVer.Visible = true;
                    labelBuild.Text = String.Format("Build: {0}", header1.Build);
                    labelReleased.Text = String.Format("Released: {0}", Utils.GetFwDateTime(header1.Released));
                    labelSize.Text = String.Format("Size: {0} B", header1.Size.ToString("N0"));
                    groupBox.Visible = true;
                }

                MainParent.Uploader.DecodeFirmware(Engine.BootloaderFilename, out bootloader1);
            }

            // This is reached only after a control unit image is present. The button appears only
            // when release notes exist for the selection.
            releaseNotesButton.Visible = Engine.ExistsReleaseNotes();
        }

        static void OpenDialogSetFilter(OpenFileDialog openFileDialog)
        {
            // The CCR filter accepts a zip bundle or separate CU and handset images. The FD and
            // FD3 filters differ only in the image name.
            if (Engine.SelectedProduct.ProductType == ProductType.CCR)
            {
                openFileDialog.Filter = string.Format("Firmware file ({0}; {1}; {2})|{0};{1};{2}",
                    "liberty_*.zip",
                    "CU*.bin.enc",
                    "HS3*.bin.enc");
            }
            else if(Engine.SelectedProduct.ProductType == ProductType.FD)
            {
                openFileDialog.Filter = string.Format("Firmware file ({0}; {1})|{0};{1}",
                    "FD_*.zip",
                    "FD.bin.enc");
            }
            else if(Engine.SelectedProduct.ProductType == ProductType.FD3)
            {
                openFileDialog.Filter = string.Format("Firmware file ({0}; {1})|{0};{1}",
                    "FD_*.zip",
                    "FD3.bin.enc");
            }
            else
            {
                openFileDialog.Filter = "Firmware file (*.zip; *.enc)|*.zip;*.enc";
            }
        }

        /// <summary>
        /// This handler fires both for the button that becomes checked and for the one that becomes
        /// unchecked. selectedrb is updated only for the checked one.
        /// </summary>
        void RadioButton_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            if ((Engine.FwVersion)rb.Tag == Engine.FwVersion.Previous)
            {
                comboBox.Visible = true;
                button.Visible = false;
                groupBox.Visible = false;
                groupBox2.Visible = false;
                groupBox3.Visible = false;
                groupBox4.Visible = false;
                releaseNotesButton.Visible = false;
            }
            else if ((Engine.FwVersion)rb.Tag == Engine.FwVersion.FromFile)
            {
                comboBox.Visible = false;
                button.Visible = true;
                // Switching back to "From file" shows the info of the file already chosen instead
                // of hiding it.
                ShowFwInfo();
            }
            else
            {
                comboBox.Visible = false;
                button.Visible = false;
                groupBox.Visible = false;
                groupBox2.Visible = false;
                groupBox3.Visible = false;
                groupBox4.Visible = false;
                releaseNotesButton.Visible = false;
            }
            if (rb.Checked)
                selectedrb = rb;
        }

        void releaseNotes_button_Click(object sender, EventArgs e)
        {
            Engine.ViewReleaseNotes();
        }

        /// <summary>
        /// Returning false keeps the wizard on this page.
        /// </summary>
        protected override bool OnPageCommit()
        {
            #region Zapisuje Engina u odnosu na izbor
            if ((Engine.FwVersion)selectedrb.Tag == Engine.FwVersion.Previous)
            {
                string str = comboBox.Text;
                if (string.IsNullOrEmpty(str))
                    return false;
                // The version is everything before the first space in the combo text, so this
                // depends on the "{0} ({1})" format built when the list is filled. For "2.3
                // (01.02.2020) TEST" it yields "2.3". A version string containing a space would be
                // cut short.
                string ver = str.Substring(0, str.IndexOf(' '));

                Engine.FirmwareVersion = Engine.FwVersion.Previous;
                Engine.SelectFirmware(ver);
                return true;
            }
            else if ((Engine.FwVersion)selectedrb.Tag == Engine.FwVersion.FromFile)
            {
                // This blocks moving on until a file pick has passed the checks in button_Click.
                if (string.IsNullOrEmpty(fileName))
                {
                    MessageBox.Show("Select file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                Engine.SelectedFWFileName = fileName;
                Engine.FirmwareVersion = Engine.FwVersion.FromFile;
                if (Engine.SelectedFirmware == null)
                {
                    Engine.SelectedFirmware = new Firmware();
                    
                    // The firmware record is built from the decoded headers only when Engine has
                    // none yet. The control unit header is preferred over the CU 1.5 header. A
                    // handset header decoded below then overwrites Version, so the handset version
                    // wins whenever one was decoded.
                    if (header1 != null && bootloader1 != null)
                    {
                        Engine.SelectedFirmware.MinBootloaderVersion
                            = Engine.SelectedFirmware.MinBootloaderVersionCu
                            = new Core.Communication.BprotVersion(bootloader1.Major, bootloader1.Minor);
                        Engine.SelectedFirmware.Version = new Core.Communication.BprotVersion(
                            header1.Major, header1.Minor, (ushort)header1.Build);
                    }
                    else if (header2 != null && bootloader2 != null)
                    {
                        Engine.SelectedFirmware.MinBootloaderVersionCu15
                            = new Core.Communication.BprotVersion(bootloader2.Major, bootloader2.Minor);
                        Engine.SelectedFirmware.Version = new Core.Communication.BprotVersion(
                            header2.Major, header2.Minor, (ushort)header2.Build);
                    }

                    // This block runs after the control unit branch, so its Version assignment
                    // replaces the one set above. The bootloader minimums for each unit are kept
                    // separately.
                    if (header3 != null && bootloader3 != null)
                    {
                        Engine.SelectedFirmware.MinBootloaderVersionHs = new Core.Communication.BprotVersion(bootloader3.Major, bootloader3.Minor);
                        Engine.SelectedFirmware.Version = new Core.Communication.BprotVersion(
                            header3.Major, header3.Minor, (ushort)header3.Build);
                    }
                    else if (header4 != null && bootloader4 != null)
                    {
                        Engine.SelectedFirmware.MinBootloaderVersionHst = new Core.Communication.BprotVersion(bootloader4.Major, bootloader4.Minor);
                        Engine.SelectedFirmware.Version = new Core.Communication.BprotVersion(
                            header4.Major, header4.Minor, (ushort)header4.Build);
                    }
                }
                return true;
            }
            else
            {
                Engine.FirmwareVersion = Engine.FwVersion.Latest;
                // The same mode setting as in the label text is used, so the version committed is
                // the one that was offered.
                Engine.SelectFirmware(Engine.SelectedProduct.LatestFirmware(Properties.Settings.Default.fwManagerMode).VersionString);
                return true;
            }
            #endregion
        }

        /// <summary>
        /// Going back clears the file choices, so the next visit starts without a stale selection.
        /// </summary>
        protected override void OnPageRollback()
        {
            Engine.SelectedFilename = null;
            Engine.SelectedCu15Filename = null;
            Engine.SelectedHsFilename = null;
            Engine.SelectedHstFilename = null;
            Engine.SelectedFWFileName = null;
        }
    }
}
