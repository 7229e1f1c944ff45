/*
 * Runs the wizard page where the user picks which firmware to install: the latest release, an
 * earlier release from a drop-down list, or a firmware file chosen from disk. OnPageInit rebuilds
 * every control from scratch on each entry and restores the earlier choice from Engine, and the
 * radio button handler then switches between the drop-down, the File button and the info boxes.
 * Picking a .zip or .enc file fills Engine's per-unit filenames, and ShowFwInfo decodes each of
 * those files' headers into one of four group boxes and keeps the decoded headers in fields.
 * OnPageCommit writes the choice back into Engine, building a Firmware from those headers when a
 * file was chosen, and OnPageRollback clears the file selection.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace Alvotra.FirmwareManager.Pages
{
    /// <summary>
    /// Wizard page registered under PageId.ChooseFirmwareVersion; all its state lives in the fields
    /// below plus the shared Engine values it reads and writes.
    /// </summary>
    class ChooseFirmwareVersion : WizardPage
    {
        /// <summary>
        /// Lists the firmware releases for the Previous choice; OnPageCommit reads the version back
        /// out of the selected item's text.
        /// </summary>
        ComboBox comboBox;
        /// <summary>
        /// The File button, shown only while From file is selected; it opens the file dialog in
        /// button_Click.
        /// </summary>
        Button button;
        /// <summary>
        /// The radio button that is currently checked, set by RadioButton_CheckedChanged;
        /// OnPageCommit branches on its Tag.
        /// </summary>
        RadioButton selectedRadioButton;
        /// <summary>
        /// Full path of the last file accepted by button_Click, or null when no file has been
        /// accepted since the last click; OnPageCommit refuses to continue while it is empty.
        /// </summary>
        string fileName;
        /// <summary>
        /// Labels for the main control unit box (groupBox); the Hs, Hst and Cu15 sets below repeat
        /// the same five-row layout for the other three boxes.
        /// </summary>
        Label labelFilename;
        Label labelVersion;
        Label labelVersionVer;
        Label labelBuild;
        Label labelReleased;
        Label labelSize;
        GroupBox groupBox;
        Label labelFilenameHs;
        Label labelVersionHs;
        Label labelVersionVerHs;
        Label labelBuildHs;
        Label labelReleasedHs;
        Label labelSizeHs;
        GroupBox groupBoxHs;
        Label labelFilenameHst;
        Label labelVersionHst;
        Label labelVersionVerHst;
        Label labelBuildHst;
        Label labelReleasedHst;
        Label labelSizeHst;
        GroupBox groupBoxHst;
        Label labelFilenameCu15;
        Label labelVersionCu15;
        Label labelVersionVerCu15;
        Label labelBuildCu15;
        Label labelReleasedCu15;
        Label labelSizeCu15;
        GroupBox groupBoxCu15;
        Button releaseNotesButton;
        /// <summary>
        /// Headers decoded by ShowFwInfo for each of the four unit files; OnPageCommit uses them to
        /// fill Engine.SelectedFirmware when a file was chosen.
        /// </summary>
        FirmwareHeaderInfo header;
        FirmwareHeaderInfo headerHs;
        FirmwareHeaderInfo headerHst;
        FirmwareHeaderInfo headerCu15;
        /// <summary>
        /// Bootloader headers decoded alongside the firmware headers; they are not shown, only used
        /// by OnPageCommit for the minimum bootloader versions.
        /// </summary>
        FirmwareHeaderInfo bootloader, bootloaderCu15, bootloaderHs, bootloaderHst;

        /// <summary>
        /// Binds the page to its PageId; all control set-up waits for OnPageInit.
        /// </summary>
        public ChooseFirmwareVersion()
            : base(PageId.ChooseFirmwareVersion)
        {

        }
        /// <summary>
        /// Adds nothing to the base behaviour; it only passes the previous page on.
        /// </summary>
        protected override void OnInitialize(AeroWizard.WizardPage prevPage)
        {

            base.OnInitialize(prevPage);
        }


        protected override void OnPageInit()
        {
            // Clearing and re-creating the controls on each entry gives a fresh layout every time,
            // so handlers and controls from an earlier visit are not carried over.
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

            groupBoxHs = new GroupBox();

            labelFilenameHs = new Label();

            labelVersionHs = new Label();

            labelVersionVerHs = new Label();

            labelBuildHs = new Label();

            labelReleasedHs = new Label();

            labelSizeHs = new Label();

            groupBoxHst = new GroupBox();

            labelFilenameHst = new Label();

            labelVersionHst = new Label();

            labelVersionVerHst = new Label();

            labelBuildHst = new Label();

            labelReleasedHst = new Label();

            labelSizeHst = new Label();

            groupBoxCu15 = new GroupBox();

            labelFilenameCu15 = new Label();

            labelVersionCu15 = new Label();

            labelVersionVerCu15 = new Label();

            labelBuildCu15 = new Label();

            labelReleasedCu15 = new Label();

            labelSizeCu15 = new Label();

            releaseNotesButton = new Button();
            
            
            #region Podešavanja

            // The controls are already created at this point, so the fields used by the handlers
            // are not null, but with no selected product the page is left empty.
            if (Engine.SelectedProduct == null)
                return;
            if (Engine.SelectedProduct.ProductType == ProductType.CCR)
                this.Text = "Choose version of CCR Liberty firmware";
            else
                this.Text = "Choose version of firmware";

            // y is the running vertical position for the radio button column and tab is the next
            // free tab index.
            int y = 0;
            int tab = 0;

            // The hidden label takes tab index 0, so the radio buttons start at 1 and run in their
            // on-screen order.
            Label tabstop = new Label() { TabIndex = tab++, Visible = false};
            this.Controls.Add(tabstop);
            // The latest release for the current manager mode setting supplies the text of the
            // first radio button.
            Firmware latest = Engine.SelectedProduct.LatestFirmware(Properties.Settings.Default.fwManagerMode);
            RadioButton rb = new RadioButton();
            rb.Tag = Engine.FwVersion.Latest;
            rb.Text = String.Format("The latest (internet download, version {0}, {1}{2})", latest.Version, latest.Released.ToString("dd.MM.yyyy"), latest.Mode == FirmwareMode.Test ? ", TEST" : "");
            rb.Location = new Point(0, y);
            rb.Width = 400;
            rb.AutoCheck = true;
            rb.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
            // The CheckedChanged handler is attached before Checked is set, so the button that
            // starts checked runs the handler and becomes selectedRadioButton. OnPageCommit reads
            // selectedRadioButton without a null check, so this order must stay.
            rb.Checked = Engine.FirmwareVersion == Engine.FwVersion.Latest;
            // Latest can only be chosen while Engine reports an internet connection; the other two
            // choices stay enabled.
            rb.Enabled = Engine.IsInternet;
            rb.TabIndex = tab++;
            this.Controls.Add(rb);
            y += rb.Height;

            // Remembers the row of the Previous button so the drop-down can sit to its right on
            // the same line.
            int comboY = y;

            rb = new RadioButton();
            rb.Tag = Engine.FwVersion.Previous;
            rb.Text = "Previous";
            rb.Location = new Point(0, y);
            rb.Width = 100;
            rb.AutoCheck = true;
            rb.CheckedChanged += new EventHandler(RadioButton_CheckedChanged);
            // Same ordering as the first button: the handler is attached first, so a saved choice
            // of Previous also sets selectedRadioButton and shows the combo.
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
            // of FromFile also sets selectedRadioButton and runs ShowFwInfo for any file still held in
            // Engine.
            rb.Checked = Engine.FirmwareVersion == Engine.FwVersion.FromFile;
            rb.TabIndex = tab++;
            this.Controls.Add(rb);
            y += rb.Height;

            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Location = new Point(160, comboY);
            comboBox.Width = 170;

            // A release is listed when it is reachable (internet is up, or a local copy exists)
            // and is either not a test build or the manager mode setting is "test".
            foreach (var firmware in Engine.SelectedProduct.Firmware)
                if ((Engine.IsInternet || Engine.IsFirmwareOnLocal(firmware))
                    && ((firmware.Mode == FirmwareMode.Test && Properties.Settings.Default.fwManagerMode == "test") || (firmware.Mode != FirmwareMode.Test)))
                {
                    // The version must come first and be followed by a space: OnPageCommit takes
                    // everything before the first space as the version, so an item "1.4 (date)
                    // TEST" commits "1.4".
                    string text = String.Format("{0} ({1})", firmware.Version, firmware.Released.ToShortDateString());
                    if (firmware.Mode == FirmwareMode.Test) text += " TEST";
                    comboBox.Items.Add(text);
                }

            // The stored index is used only if it still fits the filtered list; for example, a
            // saved index of 5 with only 3 items listed falls back to item 0. With no items,
            // nothing is selected and the combo text stays empty.
            if (comboBox.Items.Count > 0)
                comboBox.SelectedIndex = Engine.SelectedFirmwareIndex < comboBox.Items.Count ? Engine.SelectedFirmwareIndex : 0;
            // Repeats what the CheckedChanged handler already set, so the drop-down shows only
            // when Previous is the saved choice.
            comboBox.Visible = Engine.FirmwareVersion == Engine.FwVersion.Previous;
            comboBox.TabIndex = tab++;
            this.Controls.Add(comboBox);

            // The File button sits 10 pixels below the From file row.
            y += 10;
            button.Text = "File";
            button.Location = new Point(20, y);
            button.Click += new EventHandler(button_Click);
            this.Controls.Add(button);

            {
                // The four info boxes form a 2 by 2 grid: control unit at (140, 25), control unit
                // 1.5 at (340, 25), OLED handset at (140, 150) and TFT handset at (340, 150).
                // Inside each box the rows start at 20 and step by 19, giving rows at 20, 39, 58,
                // 77 and 96.
                int ySpacing = 19;
                y = 25;
                groupBox.Location = new Point(140, y);
                groupBox.Width = 180;
                groupBox.Height = 124;
                groupBox.Controls.Clear();
                // Each box stays hidden until ShowFwInfo decodes a file for it.
                groupBox.Visible = false;
                int yy = 20;
                labelFilename.Location = new Point(20, yy);
                labelFilename.Width = 150;
                groupBox.Controls.Add(labelFilename);
                yy += ySpacing;
                labelVersion.Location = new Point(20, yy);
                // The version row is split: the caption label is 105 wide from x 20, and the value
                // label starts at x 122, 50 wide.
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
                // The release notes button has a fixed position at the bottom left and is shown by
                // ShowFwInfo only when Engine reports release notes.
                releaseNotesButton.Location = new Point(20, 248);
                releaseNotesButton.Click += new EventHandler(releaseNotes_button_Click);
                releaseNotesButton.TextAlign = ContentAlignment.TopCenter;
                releaseNotesButton.Visible = false;
                releaseNotesButton.Height = 26;
                releaseNotesButton.Width = 95;
                this.Controls.Add(releaseNotesButton);

                #region Drugi na način prikaza
                y = 150;
                groupBoxHs.Location = new Point(140, y);
                groupBoxHs.Width = 180;
                groupBoxHs.Height = 124;
                groupBoxHs.Controls.Clear();
                groupBoxHs.Visible = false;
                yy = 20;
                labelFilenameHs.Location = new Point(20, yy);
                labelFilenameHs.Width = 150;
                groupBoxHs.Controls.Add(labelFilenameHs);
                yy += ySpacing;
                labelVersionHs.Location = new Point(20, yy);
                labelVersionHs.Width = 105;
                groupBoxHs.Controls.Add(labelVersionHs);
                labelVersionVerHs = new Label();
                labelVersionVerHs.Location = new Point(122, yy);
                labelVersionVerHs.Width = 50;
                groupBoxHs.Controls.Add(labelVersionVerHs);
                yy += ySpacing;
                labelBuildHs.Location = new Point(20, yy);
                labelBuildHs.Width = 150;
                groupBoxHs.Controls.Add(labelBuildHs);
                yy += ySpacing;
                labelReleasedHs.Location = new Point(20, yy);
                labelReleasedHs.Width = 150;
                groupBoxHs.Controls.Add(labelReleasedHs);
                yy += ySpacing;
                labelSizeHs.Location = new Point(20, yy);
                labelSizeHs.Width = 150;
                groupBoxHs.Controls.Add(labelSizeHs);
                yy += ySpacing;
                this.Controls.Add(groupBoxHs);

                groupBoxHst.Location = new Point(340, y);
                groupBoxHst.Width = 180;
                groupBoxHst.Height = 124;
                groupBoxHst.Controls.Clear();
                groupBoxHst.Visible = false;
                yy = 20;
                labelFilenameHst.Location = new Point(20, yy);
                labelFilenameHst.Width = 150;
                groupBoxHst.Controls.Add(labelFilenameHst);
                yy += ySpacing;
                labelVersionHst.Location = new Point(20, yy);
                labelVersionHst.Width = 105;
                groupBoxHst.Controls.Add(labelVersionHst);
                labelVersionVerHst = new Label();
                labelVersionVerHst.Location = new Point(122, yy);
                labelVersionVerHst.Width = 50;
                groupBoxHst.Controls.Add(labelVersionVerHst);
                yy += ySpacing;
                labelBuildHst.Location = new Point(20, yy);
                labelBuildHst.Width = 150;
                groupBoxHst.Controls.Add(labelBuildHst);
                yy += ySpacing;
                labelReleasedHst.Location = new Point(20, yy);
                labelReleasedHst.Width = 150;
                groupBoxHst.Controls.Add(labelReleasedHst);
                yy += ySpacing;
                labelSizeHst.Location = new Point(20, yy);
                labelSizeHst.Width = 150;
                groupBoxHst.Controls.Add(labelSizeHst);
                yy += ySpacing;
                this.Controls.Add(groupBoxHst);

                y = 25;
                groupBoxCu15.Location = new Point(340, y);
                groupBoxCu15.Width = 180;
                groupBoxCu15.Height = 124;
                groupBoxCu15.Controls.Clear();
                groupBoxCu15.Visible = false;
                yy = 20;
                labelFilenameCu15.Location = new Point(20, yy);
                labelFilenameCu15.Width = 150;
                groupBoxCu15.Controls.Add(labelFilenameCu15);
                yy += ySpacing;
                labelVersionCu15.Location = new Point(20, yy);
                labelVersionCu15.Width = 105;
                groupBoxCu15.Controls.Add(labelVersionCu15);
                labelVersionVerCu15 = new Label();
                labelVersionVerCu15.Location = new Point(122, yy);
                labelVersionVerCu15.Width = 50;
                groupBoxCu15.Controls.Add(labelVersionVerCu15);
                yy += ySpacing;
                labelBuildCu15.Location = new Point(20, yy);
                labelBuildCu15.Width = 150;
                groupBoxCu15.Controls.Add(labelBuildCu15);
                yy += ySpacing;
                labelReleasedCu15.Location = new Point(20, yy);
                labelReleasedCu15.Width = 150;
                groupBoxCu15.Controls.Add(labelReleasedCu15);
                yy += ySpacing;
                labelSizeCu15.Location = new Point(20, yy);
                labelSizeCu15.Width = 150;
                groupBoxCu15.Controls.Add(labelSizeCu15);
                yy += ySpacing;
                this.Controls.Add(groupBoxCu15);
                #endregion
            }
            #endregion


        }

        void button_Click(object sender, EventArgs e)
        {
            // Cleared first so that a cancelled dialog or a rejected file leaves no file selected,
            // and OnPageCommit then asks for one.
            fileName = null;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.InitialDirectory = Path.Combine(Engine.FirmwarePath, "Firmware");
            OpenDialogSetFilter(ofd);
            ofd.FilterIndex = 2;
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // All four unit filenames are cleared before the new file is read, so files from
                // an earlier choice cannot mix with the new one.
                Engine.SelectedFilename = null;
                Engine.SelectedCu15Filename = null;
                Engine.SelectedHsFilename = null;
                Engine.SelectedHstFilename = null;
                // Lower-casing makes the extension check case-insensitive, so "FW.ZIP" is treated
                // like "fw.zip".
                if (ofd.FileName.ToLower().EndsWith(".zip"))
                {
                    var unzipState = ZipTools.UnZipFile(ofd.FileName);
                    // On an unpack error the info boxes are refreshed from whatever filenames
                    // Engine now holds before the error is shown; the message box only has OK, so
                    // the method always returns here and fileName stays null.
                    if (unzipState == ZipTools.UnzipState.Error)
                    {
                        ShowFwInfo();
                        FileInfo fileInfo = new FileInfo(ofd.FileName);
                        if (MessageBox.Show(String.Format("Could not find {0} or the file is corrupted or the file is intended for another device", fileInfo.Name), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                            return;
                    }
                    else if (unzipState == ZipTools.UnzipState.BadPassword)
                    {
                        // A bad password returns without refreshing the info boxes, so fileName
                        // stays null.
                        MessageBox.Show("Bad password", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                else if (ofd.FileName.ToLower().EndsWith(".enc"))
                {
                    if (Engine.SelectedProduct.ProductType == ProductType.CCR)
                    {
                        // For a CCR, one chosen .enc file leads Engine to look up the matching
                        // files for the other units; the two checks below then require a handset
                        // file and a control unit file.
                        Engine.FindCoherentFirmwareFiles(ofd.FileName);
                        if (string.IsNullOrEmpty(Engine.SelectedHsFilename) && string.IsNullOrEmpty(Engine.SelectedHstFilename))
                        {
                            // Without any handset file the control unit file is dropped as well,
                            // so ShowFwInfo shows no boxes.
                            Engine.SelectedFilename = null;
                            ShowFwInfo();
                            if (MessageBox.Show("Both firmwares are necessary, CU and HS.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                                return;
                        }
                        if (string.IsNullOrEmpty(Engine.SelectedFilename) && string.IsNullOrEmpty(Engine.SelectedCu15Filename))
                        {
                            ShowFwInfo();
                            if (MessageBox.Show("CU firmware is necessary.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error) == DialogResult.OK)
                                return;
                        }
                    }
                    else
                    {
                        // Other products need only the single file the user picked.
                        Engine.SelectedFilename = ofd.FileName;
                    }
                }
                

                // Reached for a zip that unpacked, an .enc that passed the checks, or any other
                // extension; with another extension no filename was set, so ShowFwInfo shows
                // nothing yet fileName is still stored.
                ShowFwInfo();

                fileName = ofd.FileName;
            }
        }

        private void ShowFwInfo()
        {
            // Every box and the release notes button are hidden first, so only the units whose
            // files decode in this call end up visible.
            groupBox.Visible = false;
            groupBoxHs.Visible = false;
            groupBoxHst.Visible = false;
            groupBoxCu15.Visible = false;
            releaseNotesButton.Visible = false;
            // Needs at least one control unit file (plain or 1.5); otherwise nothing is shown and
            // the header fields keep their earlier values.
            if (string.IsNullOrEmpty(Engine.SelectedFilename) && string.IsNullOrEmpty(Engine.SelectedCu15Filename))
                return;

            if (Engine.SelectedProduct.ProductType == ProductType.CCR)
            {
                // A CCR also needs at least one handset file (OLED or TFT) before anything is
                // decoded.
                if (string.IsNullOrEmpty(Engine.SelectedHsFilename) && string.IsNullOrEmpty(Engine.SelectedHstFilename))
                    return;

                // DecodeFirmware fills the header through its out parameter and returns whether
                // decoding worked; only then is the box filled and shown.
                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedFilename, out header))
                {
                    groupBox.Text = "CCR Liberty Control unit";
                    labelFilename.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedFilename) ? new FileInfo(Engine.SelectedFilename).Name : "File:");
                    labelVersion.Text = "Firmware version:";
                    labelVersionVer.Text = String.Format("{0}.{1}", header.Major, header.Minor);
                    labelVersionVer.Visible = true;
                    labelBuild.Text = String.Format("Build: {0}", header.Build);
                    labelReleased.Text = String.Format("Released: {0}", Utils.GetFwDateTime(header.Released));
                    // The N0 format prints the size with group separators and no decimals, for
                    // example 123456 as "123,456" in an English culture.
                    labelSize.Text = String.Format("Size: {0:N0} B", header.Size);
                    groupBox.Visible = true;
                }

                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedCu15Filename, out headerCu15))
                {
                    groupBoxCu15.Text = "CCR Liberty Control unit 1.5";
                    labelFilenameCu15.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedCu15Filename) ? new FileInfo(Engine.SelectedCu15Filename).Name : "File:");
                    labelVersionCu15.Text = "Firmware version:";
                    labelVersionVerCu15.Text = String.Format("{0}.{1}", headerCu15.Major, headerCu15.Minor);
                    labelVersionVerCu15.Visible = true;
                    labelBuildCu15.Text = String.Format("Build: {0}", headerCu15.Build);
                    labelReleasedCu15.Text = String.Format("Released: {0}", Utils.GetFwDateTime(headerCu15.Released));
                    labelSizeCu15.Text = String.Format("Size: {0:N0} B", headerCu15.Size);
                    groupBoxCu15.Visible = true;
                    // When the CU box is not shown, the CU 1.5 box is moved into the left column
                    // so the top row has no gap; else it goes back to the right column. Only X
                    // changes; Y stays at the top row.
                    if (!groupBox.Visible)
                        groupBoxCu15.Location = new Point(140, groupBoxCu15.Location.Y);
                    else
                        groupBoxCu15.Location = new Point(340, groupBoxCu15.Location.Y);
                }


                // The OLED handset box goes below the control unit box in the left column.
                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedHsFilename, out headerHs))
                {
                    groupBoxHs.Text = "CCR Liberty Handset OLED";
                    labelFilenameHs.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedHsFilename) ? new FileInfo(Engine.SelectedHsFilename).Name : "File:");
                    labelVersionHs.Text = "Firmware version:";
                    labelVersionVerHs.Text = String.Format("{0}.{1}", headerHs.Major, headerHs.Minor);
                    labelVersionVerHs.Visible = true;
                    labelBuildHs.Text = String.Format("Build: {0}", headerHs.Build);
                    labelReleasedHs.Text = String.Format("Released: {0}", Utils.GetFwDateTime(headerHs.Released));
                    labelSizeHs.Text = String.Format("Size: {0} B", headerHs.Size.ToString("N0"));
                    groupBoxHs.Visible = true;
                }

                // The TFT handset box goes in the right column of the lower row, beside the OLED
                // box.
                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedHstFilename, out headerHst))
                {
                    groupBoxHst.Text = "CCR Liberty Handset TFT";
                    labelFilenameHst.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedHstFilename) ? new FileInfo(Engine.SelectedHstFilename).Name : "File:");
                    labelVersionHst.Text = "Firmware version:";
                    labelVersionVerHst.Text = String.Format("{0}.{1}", headerHst.Major, headerHst.Minor);
                    labelVersionVerHst.Visible = true;
                    labelBuildHst.Text = String.Format("Build: {0}", headerHst.Build);
                    labelReleasedHst.Text = String.Format("Released: {0}", Utils.GetFwDateTime(headerHst.Released));
                    labelSizeHst.Text = String.Format("Size: {0} B", headerHst.Size.ToString("N0"));
                    groupBoxHst.Visible = true;
                }

                // The four bootloader headers are decoded only for OnPageCommit; their return
                // values are not checked here.
                MainParent.Uploader.DecodeFirmware(Engine.BootloaderFilename, out bootloader);
                MainParent.Uploader.DecodeFirmware(Engine.BootloaderCu15Filename, out bootloaderCu15);
                MainParent.Uploader.DecodeFirmware(Engine.BootloaderHsFilename, out bootloaderHs);
                MainParent.Uploader.DecodeFirmware(Engine.BootloaderHstFilename, out bootloaderHst);
            }
            else if (Engine.SelectedProduct.ProductType == ProductType.FD || Engine.SelectedProduct.ProductType == ProductType.FD3)
            {
                // FD and FD3 use just the main box and one bootloader; any other product type
                // decodes nothing and shows no box.
                if (MainParent.Uploader.DecodeFirmware(Engine.SelectedFilename, out header))
                {
                    groupBox.Text = Engine.SelectedProduct.Name;
                    labelFilename.Text = String.Format("File: {0}", !string.IsNullOrEmpty(Engine.SelectedFilename) ? new FileInfo(Engine.SelectedFilename).Name : "File:");
                    labelVersion.Text = "Firmware version:";
                    labelVersionVer.Text = String.Format("{0}.{1}", header.Major, header.Minor);
                    labelVersionVer.Visible = true;
                    labelBuild.Text = String.Format("Build: {0}", header.Build);
                    labelReleased.Text = String.Format("Released: {0}", Utils.GetFwDateTime(header.Released));
                    labelSize.Text = String.Format("Size: {0} B", header.Size.ToString("N0"));
                    groupBox.Visible = true;
                }

                MainParent.Uploader.DecodeFirmware(Engine.BootloaderFilename, out bootloader);
            }

            // Set for every product type that passed the early returns, independent of which boxes
            // were shown.
            releaseNotesButton.Visible = Engine.ExistsReleaseNotes();
        }

        /// <summary>
        /// Sets the dialog filter from the selected product type, as one "description|patterns"
        /// entry with patterns joined by semicolons; for FD this is "Firmware file (FD_*.zip;
        /// FD.bin.enc)|FD_*.zip;FD.bin.enc".
        /// </summary>
        static void OpenDialogSetFilter(OpenFileDialog openFileDialog)
        {
            if (Engine.SelectedProduct.ProductType == ProductType.CCR)
            {
                // A CCR accepts a liberty zip or an encrypted control unit or HS3 handset file.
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
                // Products without a case of their own accept any .zip or .enc file.
                openFileDialog.Filter = "Firmware file (*.zip; *.enc)|*.zip;*.enc";
            }
        }

        /// <summary>
        /// This handler fires both for the button that becomes checked and for the one that becomes
        /// unchecked. selectedRadioButton is updated only for the checked one.
        /// </summary>
        void RadioButton_CheckedChanged(object sender, EventArgs e)
        {
            // The Tag holds the Engine.FwVersion value set in OnPageInit and decides which
            // controls are shown.
            RadioButton rb = (RadioButton)sender;
            if ((Engine.FwVersion)rb.Tag == Engine.FwVersion.Previous)
            {
                // Previous shows only the drop-down; file details and the File button are hidden.
                comboBox.Visible = true;
                button.Visible = false;
                groupBox.Visible = false;
                groupBoxHs.Visible = false;
                groupBoxHst.Visible = false;
                groupBoxCu15.Visible = false;
                releaseNotesButton.Visible = false;
            }
            else if ((Engine.FwVersion)rb.Tag == Engine.FwVersion.FromFile)
            {
                comboBox.Visible = false;
                button.Visible = true;
                // From file shows the File button and redraws the info boxes from the filenames
                // still in Engine, so a file chosen earlier reappears.
                ShowFwInfo();
            }
            else
            {
                // Latest needs no further input, so the drop-down, File button and info boxes are
                // all hidden.
                comboBox.Visible = false;
                button.Visible = false;
                groupBox.Visible = false;
                groupBoxHs.Visible = false;
                groupBoxHst.Visible = false;
                groupBoxCu15.Visible = false;
                releaseNotesButton.Visible = false;
            }
            if (rb.Checked)
                selectedRadioButton = rb;
        }

        /// <summary>
        /// Shows the release notes through Engine; the button is only visible after ShowFwInfo
        /// found notes.
        /// </summary>
        void releaseNotes_button_Click(object sender, EventArgs e)
        {
            Engine.ViewReleaseNotes();
        }

        protected override bool OnPageCommit()
        {
            #region Zapisuje Engina u odnosu na izbor
            // selectedRadioButton is set while OnPageInit restores the saved choice, so it points
            // at the checked button here.
            if ((Engine.FwVersion)selectedRadioButton.Tag == Engine.FwVersion.Previous)
            {
                string text = comboBox.Text;
                // An empty combo text means no release was listed or selected; returning false
                // leaves Engine unchanged.
                if (string.IsNullOrEmpty(text))
                    return false;
                // Cuts the item text at its first space, for example "2.1 (date)" gives "2.1";
                // this relies on the item format built in OnPageInit.
                string version = text.Substring(0, text.IndexOf(' '));

                Engine.FirmwareVersion = Engine.FwVersion.Previous;
                Engine.SelectFirmware(version);
                return true;
            }
            else if ((Engine.FwVersion)selectedRadioButton.Tag == Engine.FwVersion.FromFile)
            {
                // fileName is only set when button_Click accepted a file.
                if (string.IsNullOrEmpty(fileName))
                {
                    MessageBox.Show("Select file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                Engine.SelectedFWFileName = fileName;
                Engine.FirmwareVersion = Engine.FwVersion.FromFile;
                // A Firmware is built from the decoded headers only when Engine has none selected;
                // an existing one is left as it is.
                if (Engine.SelectedFirmware == null)
                {
                    Engine.SelectedFirmware = new Firmware();
                    
                    // The plain control unit takes precedence over the control unit 1.5; its
                    // bootloader version becomes both MinBootloaderVersion and
                    // MinBootloaderVersionCu.
                    if (header != null && bootloader != null)
                    {
                        Engine.SelectedFirmware.MinBootloaderVersion
                            = Engine.SelectedFirmware.MinBootloaderVersionCu
                            = new Core.Communication.BprotVersion(bootloader.Major, bootloader.Minor);
                        Engine.SelectedFirmware.Version = new Core.Communication.BprotVersion(
                            header.Major, header.Minor, header.Build);
                    }
                    else if (headerCu15 != null && bootloaderCu15 != null)
                    {
                        Engine.SelectedFirmware.MinBootloaderVersionCu15
                            = new Core.Communication.BprotVersion(bootloaderCu15.Major, bootloaderCu15.Minor);
                        Engine.SelectedFirmware.Version = new Core.Communication.BprotVersion(
                            headerCu15.Major, headerCu15.Minor, headerCu15.Build);
                    }

                    // The handset block runs after the control unit block and overwrites Version,
                    // so with both present the handset version is kept; for example CU 3.1 build
                    // 10 and HS 2.0 build 5 end with Version 2.0.5. The OLED handset takes
                    // precedence over the TFT one.
                    if (headerHs != null && bootloaderHs != null)
                    {
                        Engine.SelectedFirmware.MinBootloaderVersionHs = new Core.Communication.BprotVersion(bootloaderHs.Major, bootloaderHs.Minor);
                        Engine.SelectedFirmware.Version = new Core.Communication.BprotVersion(
                            headerHs.Major, headerHs.Minor, headerHs.Build);
                    }
                    else if (headerHst != null && bootloaderHst != null)
                    {
                        Engine.SelectedFirmware.MinBootloaderVersionHst = new Core.Communication.BprotVersion(bootloaderHst.Major, bootloaderHst.Minor);
                        Engine.SelectedFirmware.Version = new Core.Communication.BprotVersion(
                            headerHst.Major, headerHst.Minor, headerHst.Build);
                    }
                }
                return true;
            }
            else
            {
                // Latest selects the newest release for the current manager mode by its version
                // string.
                Engine.FirmwareVersion = Engine.FwVersion.Latest;
                Engine.SelectFirmware(Engine.SelectedProduct.LatestFirmware(Properties.Settings.Default.fwManagerMode).VersionString);
                return true;
            }
            #endregion
        }

        /// <summary>
        /// Going back clears every file selection in Engine, so a later visit starts with no file
        /// shown by ShowFwInfo.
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
