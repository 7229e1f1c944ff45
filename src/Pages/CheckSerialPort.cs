/*
 * Shows the wizard page used when the uploader cannot reach the device, because no serial port was
 * found or because connecting failed, and lets the user retry with different connection settings.
 * OnPageInit rebuilds every control and preselects each combo box from the current values on
 * MainParent.Uploader. CheckBox_CheckedChanged shows or hides the settings rows. OnPageCommit
 * writes the chosen values back to the uploader and retries port selection through
 * ComPortTools.SelectComPort. The overrideConnectionSettings field keeps its value across
 * rebuilds, so the checkbox state is restored when the page is shown again.
 */
using System;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class CheckSerialPort : WizardPage
    {
        /// <summary>
        /// These controls are kept as fields because the checkbox handler changes their visibility
        /// and OnPageCommit reads the combo selections after OnPageInit has returned.
        /// </summary>
        private Label label, baudRateLabel, delayLabel, pageDelayLabel, sendDataByLabel, delayUnitLabel, pageDelayUnitLabel, sendDataByUnitLabel;
        private ComboBox baudRateComboBox, delayComboBox, pageDelayComboBox, sendDataByComboBox;
        private CheckBox checkBox;
        private Button reportButton;
        /// <summary>
        /// deviceFound is worked out again on every init. overrideConnectionSettings is written
        /// only by the checkbox handler and read when the page is rebuilt.
        /// </summary>
        private bool deviceFound, overrideConnectionSettings;

        public CheckSerialPort() : base(PageId.CheckSerialPort) {
            this.Text = "No connection";
        }

        protected override void OnPageInit()
        {
            AllowNext = true;
            AllowBack = false;
            AllowCancel = false;

            // Controls are recreated on every init, so all earlier instances, including the report
            // button, are dropped before the layout is built again.
            Controls.Clear();

            // A non-empty port name means a port was detected and the failure happened while
            // connecting. A null or empty name means nothing was detected. This choice sets the
            // title, the message, the checkbox visibility and whether the report button appears.
            deviceFound = !string.IsNullOrEmpty(ComPortTools.GetPortName());
            this.Text = deviceFound ? "No connection possible" : "No device found";
            // y is the running top edge of the vertical layout. The message adds 130, the checkbox
            // adds its height plus 10, and each settings row adds its label height plus 5.
            int y = 0;
            label = new Label();
            label.Location = new System.Drawing.Point(10, y);
            label.Text = (deviceFound ? "Your dive computer or rebreather was successfully detected, however, there has been a problem when trying to connect to it. " +
                "This can be caused by a malfunctioning USB cable, incompatible operating system or outdated hardware.\n\n" +
                "Do not give up, you can still try couple more things. Select Override connection settings, try to change the parameters and then press Next to try again. " +
                "If you don't want to try it yourself, please contact us at support@vendor.example and we will do our best to assist you in the process!" :
                "It looks like there is no Alvotra dive computer or rebreather connected to your system. " +
                "Please check the USB cable and verify that the device is properly connected and switched to the bootloader mode!");
            // AutoSize is off so the long message wraps inside a fixed 600 by 130 area instead of
            // stretching into one line.
            label.AutoSize = false;
            label.Width = 600;
            label.Height = 130;
            Controls.Add(label);
            y += label.Height;

            checkBox = new CheckBox();
            checkBox.Location = new System.Drawing.Point(10, y);
            checkBox.AutoSize = true;
            checkBox.Text = "Override connection settings";
            // The checkbox is offered only when a port was detected. The settings rows below
            // follow the saved overrideConnectionSettings flag, not deviceFound.
            checkBox.Visible = deviceFound;
            checkBox.CheckedChanged += CheckBox_CheckedChanged;
            checkBox.Checked = overrideConnectionSettings;
            Controls.Add(checkBox);
            y += checkBox.Height + 10;


            baudRateLabel = new Label();
            baudRateLabel.Location = new System.Drawing.Point(20, y);
            baudRateLabel.Width = 80;
            baudRateLabel.Text = "Baud rate";
            baudRateLabel.Visible = overrideConnectionSettings;
            Controls.Add(baudRateLabel);

            baudRateComboBox = new ComboBox();
            // Each combo box is placed 3 pixels above the y of its row, while the row's labels sit
            // at y.
            baudRateComboBox.Location = new System.Drawing.Point(120, y - 3);
            baudRateComboBox.Width = 150;
            // The items are strings, so preselection compares them with the uploader value
            // converted through ToString.
            baudRateComboBox.Items.Add("115200");
            baudRateComboBox.Items.Add("38400");
            baudRateComboBox.Items.Add("19200");
            baudRateComboBox.Items.Add("9600");
            baudRateComboBox.Items.Add("4800");
            baudRateComboBox.Items.Add("2400");
            baudRateComboBox.Items.Add("1200");
            // If the current baud rate matches none of the listed strings, for example 57600, no
            // item is selected and OnPageCommit leaves BaudRate unchanged.
            baudRateComboBox.SelectedItem = MainParent.Uploader.BaudRate.ToString();
            baudRateComboBox.Visible = overrideConnectionSettings;
            Controls.Add(baudRateComboBox);
            y += baudRateLabel.Height + 5;


            delayLabel = new Label();
            delayLabel.Location = new System.Drawing.Point(20, y);
            delayLabel.Width = 80;
            delayLabel.Text = "Delay";
            // The delay, page delay and send-data-by rows appear only when override is on and the
            // selected action is neither WriteFirmwareLibertyCu nor WriteFirmwareLibertyHs. For
            // those two actions only the baud rate row is shown. CheckBox_CheckedChanged repeats
            // this condition, so both places must change together.
            delayLabel.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(delayLabel);

            delayComboBox = new ComboBox();
            delayComboBox.Location = new System.Drawing.Point(120, y - 3);
            delayComboBox.Width = 150;
            delayComboBox.Items.Add("0");
            delayComboBox.Items.Add("500");
            delayComboBox.Items.Add("1000");
            delayComboBox.Items.Add("1500");
            delayComboBox.Items.Add("2000");
            delayComboBox.Items.Add("2500");
            delayComboBox.Items.Add("3000");
            delayComboBox.Items.Add("3500");
            delayComboBox.Items.Add("4000");
            delayComboBox.SelectedItem = MainParent.Uploader.FdDelayValue.ToString();
            delayComboBox.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(delayComboBox);

            delayUnitLabel = new Label();
            delayUnitLabel.Location = new System.Drawing.Point(280, y);
            delayUnitLabel.Width = 90;
            delayUnitLabel.Text = "microseconds";
            delayUnitLabel.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(delayUnitLabel);
            y += delayUnitLabel.Height + 5;

            pageDelayLabel = new Label();
            pageDelayLabel.Location = new System.Drawing.Point(20, y);
            pageDelayLabel.Width = 80;
            pageDelayLabel.Text = "Page delay";
            pageDelayLabel.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(pageDelayLabel);

            pageDelayComboBox = new ComboBox();
            pageDelayComboBox.Location = new System.Drawing.Point(120, y - 3);
            pageDelayComboBox.Width = 150;
            pageDelayComboBox.Items.Add("0");
            pageDelayComboBox.Items.Add("1000");
            pageDelayComboBox.Items.Add("1500");
            pageDelayComboBox.Items.Add("2000");
            pageDelayComboBox.Items.Add("2500");
            pageDelayComboBox.Items.Add("3000");
            pageDelayComboBox.Items.Add("3500");
            pageDelayComboBox.Items.Add("4000");
            pageDelayComboBox.SelectedItem = MainParent.Uploader.FdDelayPageValue.ToString();
            pageDelayComboBox.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(pageDelayComboBox);

            pageDelayUnitLabel = new Label();
            pageDelayUnitLabel.Location = new System.Drawing.Point(280, y);
            pageDelayUnitLabel.Width = 90;
            pageDelayUnitLabel.Text = "microseconds";
            pageDelayUnitLabel.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(pageDelayUnitLabel);
            y += pageDelayUnitLabel.Height + 5;

            sendDataByLabel = new Label();
            sendDataByLabel.Width = 80;
            sendDataByLabel.Location = new System.Drawing.Point(20, y);
            sendDataByLabel.Text = "Send data by";
            sendDataByLabel.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(sendDataByLabel);

            sendDataByComboBox = new ComboBox();
            sendDataByComboBox.Location = new System.Drawing.Point(120, y - 3);
            sendDataByComboBox.Width = 150;
            sendDataByComboBox.Items.Add("1");
            sendDataByComboBox.Items.Add("8");
            sendDataByComboBox.Items.Add("16");
            sendDataByComboBox.Items.Add("32");
            sendDataByComboBox.Items.Add("64");
            sendDataByComboBox.Items.Add("128");
            sendDataByComboBox.SelectedItem = MainParent.Uploader.SendFreedomDataBy.ToString();
            sendDataByComboBox.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(sendDataByComboBox);

            sendDataByUnitLabel = new Label();
            sendDataByUnitLabel.Location = new System.Drawing.Point(280, y);
            sendDataByUnitLabel.Width = 80;
            sendDataByUnitLabel.Text = "bytes";
            sendDataByUnitLabel.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(sendDataByUnitLabel);

            // The error report button appears only when a device was detected. It is placed at y
            // 130, level with the bottom of the message area.
            if (deviceFound)
            {
                reportButton = PageTools.CreateErrorReportButton(new System.Drawing.Point(420, 130));
                Controls.Add(reportButton);
                PageTools.SetVisible(reportButton, true);
            }
        }

        /// <summary>
        /// Applies the same visibility rules as OnPageInit. Checking the box always shows the baud
        /// rate row and shows the other three rows only for actions other than the two excluded
        /// ones. Unchecking hides every row. The state is stored so the next OnPageInit restores
        /// it.
        /// </summary>
        private void CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if ((sender as CheckBox).Checked) 
            { 
                baudRateLabel.Visible = true;
                delayLabel.Visible = pageDelayLabel.Visible = sendDataByLabel.Visible = delayUnitLabel.Visible = pageDelayUnitLabel.Visible = sendDataByUnitLabel.Visible = delayComboBox.Visible = pageDelayComboBox.Visible = sendDataByComboBox.Visible =
                    Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
                baudRateComboBox.Visible = true;
                
                overrideConnectionSettings = true;
            } 
            else
            {
                baudRateLabel.Visible = delayLabel.Visible = pageDelayLabel.Visible = sendDataByLabel.Visible = delayUnitLabel.Visible = pageDelayUnitLabel.Visible = sendDataByUnitLabel.Visible = baudRateComboBox.Visible = delayComboBox.Visible = pageDelayComboBox.Visible = sendDataByComboBox.Visible = false;

                overrideConnectionSettings = false;
            }
        }

        /// <summary>
        /// Disables all navigation, copies each combo selection into the uploader, then calls
        /// ComPortTools.SelectComPort with the updated uploader.
        /// </summary>
        protected override bool OnPageCommit()
        {
            AllowNext = false;
            AllowBack = false;
            AllowCancel = false;

            // All four settings are copied whether or not override is checked or the row is
            // visible. Each box starts on the current value, so an untouched box writes back the
            // same number; for example, 115200 stays 115200.
            if (baudRateComboBox.SelectedItem != null)
                MainParent.Uploader.BaudRate = int.Parse(baudRateComboBox.SelectedItem.ToString());
            else
                baudRateComboBox.SelectedItem = MainParent.Uploader.BaudRate.ToString();

            if (delayComboBox.SelectedItem != null)
                MainParent.Uploader.FdDelayValue = int.Parse(delayComboBox.SelectedItem.ToString());
            else
                delayComboBox.SelectedItem = MainParent.Uploader.FdDelayValue.ToString();

            if (pageDelayComboBox.SelectedItem != null)
                MainParent.Uploader.FdDelayPageValue = int.Parse(pageDelayComboBox.SelectedItem.ToString());
            else
                pageDelayComboBox.SelectedItem = MainParent.Uploader.FdDelayPageValue.ToString();

            if (sendDataByComboBox.SelectedItem != null)
                MainParent.Uploader.SendFreedomDataBy = int.Parse(sendDataByComboBox.SelectedItem.ToString());
            else
                sendDataByComboBox.SelectedItem = MainParent.Uploader.SendFreedomDataBy.ToString();

            // If port selection fails, Next is enabled again so the user can change settings and
            // retry, and returning false reports that the commit did not succeed.
            if (!ComPortTools.SelectComPort(MainParent.Uploader, out DeviceType deviceType))
            {
                AllowNext = true;
                AllowBack = false;
                AllowCancel = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rollback does nothing, so settings already written to the uploader stay in place.
        /// </summary>
        protected override void OnPageRollback()
        {

        }
    }
}
