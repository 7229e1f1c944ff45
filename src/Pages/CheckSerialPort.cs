using System;
using System.Windows.Forms;
using AeroWizard;

namespace Alvotra.FirmwareManager.Pages
{
    class CheckSerialPort : WizardPage
    {
        private Label label, label2, label3, label4, label5, label13, label14, label15;
        private ComboBox comboBox, comboBox2, comboBox3, comboBox4;
        private CheckBox checkBox;
        private Button reportButton;
        private bool deviceFounded, overrideConnectionSettings;

        public CheckSerialPort() : base(PageId.CheckSerialPort) {
            this.Text = "No connection";
        }

        protected override void OnPageInit()
        {
            AllowNext = true;
            AllowBack = false;
            AllowCancel = false;

            Controls.Clear();

            deviceFounded = !string.IsNullOrEmpty(ComPortTools.GetPortName());
            this.Text = deviceFounded ? "No connection possible" : "No device found";
            int y = 0;
            label = new Label();
            label.Location = new System.Drawing.Point(10, y);
            label.Text = (deviceFounded ? "Your dive computer or rebreather was successfully detected, however, there has been a problem when trying to connect to it. " +
                "This can be caused by a malfunctioning USB cable, incompatible operating system or outdated hardware.\n\n" +
                "Do not give up, you can still try couple more things. Select Override connection settings, try to change the parameters and then press Next to try again. " +
                "If you don't want to try it yourself, please contact us at support@vendor.example and we will do our best to assist you in the process!" :
                "It looks like there is no Alvotra dive computer or rebreather connected to your system. " +
                "Please check the USB cable and verify that the device is properly connected and switched to the bootloader mode!");
            label.AutoSize = false;
            label.Width = 600;
            label.Height = 130;
            Controls.Add(label);
            y += label.Height;

            checkBox = new CheckBox();
            checkBox.Location = new System.Drawing.Point(10, y);
            checkBox.AutoSize = true;
            checkBox.Text = "Override connection settings";
            checkBox.Visible = deviceFounded;
            checkBox.CheckedChanged += CheckBox_CheckedChanged;
            checkBox.Checked = overrideConnectionSettings;
            Controls.Add(checkBox);
            y += checkBox.Height + 10;


            label2 = new Label();
            label2.Location = new System.Drawing.Point(20, y);
            label2.Width = 80;
            label2.Text = "Baud rate";
            label2.Visible = overrideConnectionSettings;
            Controls.Add(label2);

            comboBox = new ComboBox();
            comboBox.Location = new System.Drawing.Point(120, y - 3);
            comboBox.Width = 150;
            comboBox.Items.Add("115200");
            comboBox.Items.Add("38400");
            comboBox.Items.Add("19200");
            comboBox.Items.Add("9600");
            comboBox.Items.Add("4800");
            comboBox.Items.Add("2400");
            comboBox.Items.Add("1200");
            comboBox.SelectedItem = MainParent.Uploader.BaudRate.ToString();
            comboBox.Visible = overrideConnectionSettings;
            Controls.Add(comboBox);
            y += label2.Height + 5;


            label3 = new Label();
            label3.Location = new System.Drawing.Point(20, y);
            label3.Width = 80;
            label3.Text = "Delay";
            label3.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(label3);

            comboBox2 = new ComboBox();
            comboBox2.Location = new System.Drawing.Point(120, y - 3);
            comboBox2.Width = 150;
            comboBox2.Items.Add("0");
            comboBox2.Items.Add("500");
            comboBox2.Items.Add("1000");
            comboBox2.Items.Add("1500");
            comboBox2.Items.Add("2000");
            comboBox2.Items.Add("2500");
            comboBox2.Items.Add("3000");
            comboBox2.Items.Add("3500");
            comboBox2.Items.Add("4000");
            comboBox2.SelectedItem = MainParent.Uploader.FdDelayValue.ToString();
            comboBox2.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(comboBox2);

            label13 = new Label();
            label13.Location = new System.Drawing.Point(280, y);
            label13.Width = 90;
            label13.Text = "microseconds";
            label13.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(label13);
            y += label13.Height + 5;

            label4 = new Label();
            label4.Location = new System.Drawing.Point(20, y);
            label4.Width = 80;
            label4.Text = "Page delay";
            label4.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(label4);

            comboBox3 = new ComboBox();
            comboBox3.Location = new System.Drawing.Point(120, y - 3);
            comboBox3.Width = 150;
            comboBox3.Items.Add("0");
            comboBox3.Items.Add("1000");
            comboBox3.Items.Add("1500");
            comboBox3.Items.Add("2000");
            comboBox3.Items.Add("2500");
            comboBox3.Items.Add("3000");
            comboBox3.Items.Add("3500");
            comboBox3.Items.Add("4000");
            comboBox3.SelectedItem = MainParent.Uploader.FdDelayPageValue.ToString();
            comboBox3.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(comboBox3);

            label14 = new Label();
            label14.Location = new System.Drawing.Point(280, y);
            label14.Width = 90;
            label14.Text = "microseconds";
            label14.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(label14);
            y += label14.Height + 5;

            label5 = new Label();
            label5.Width = 80;
            label5.Location = new System.Drawing.Point(20, y);
            label5.Text = "Send data by";
            label5.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(label5);

            comboBox4 = new ComboBox();
            comboBox4.Location = new System.Drawing.Point(120, y - 3);
            comboBox4.Width = 150;
            comboBox4.Items.Add("1");
            comboBox4.Items.Add("8");
            comboBox4.Items.Add("16");
            comboBox4.Items.Add("32");
            comboBox4.Items.Add("64");
            comboBox4.Items.Add("128");
            comboBox4.SelectedItem = MainParent.Uploader.SendFreedomDataBy.ToString();
            comboBox4.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(comboBox4);

            label15 = new Label();
            label15.Location = new System.Drawing.Point(280, y);
            label15.Width = 80;
            label15.Text = "bytes";
            label15.Visible = overrideConnectionSettings && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
            Controls.Add(label15);

            if (deviceFounded)
            {
                reportButton = PageTools.CreateErrorReportButton(new System.Drawing.Point(420, 130));
                Controls.Add(reportButton);
                PageTools.SetVisible(reportButton, true);
            }
        }

        private void CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if ((sender as CheckBox).Checked) 
            { 
                label2.Visible = true;
                label3.Visible = label4.Visible = label5.Visible = label13.Visible = label14.Visible = label15.Visible = comboBox2.Visible = comboBox3.Visible = comboBox4.Visible =
                    Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyCu && Engine.SelectedAction != Engine.Action.WriteFirmwareLibertyHs;
                comboBox.Visible = true;
                
                overrideConnectionSettings = true;
            } 
            else
            {
                label2.Visible = label3.Visible = label4.Visible = label5.Visible = label13.Visible = label14.Visible = label15.Visible = comboBox.Visible = comboBox2.Visible = comboBox3.Visible = comboBox4.Visible = false;

                overrideConnectionSettings = false;
            }
        }

        protected override bool OnPageCommit()
        {
            AllowNext = false;
            AllowBack = false;
            AllowCancel = false;

            if (comboBox.SelectedItem != null)
                MainParent.Uploader.BaudRate = int.Parse(comboBox.SelectedItem.ToString());
            else
                comboBox.SelectedItem = MainParent.Uploader.BaudRate.ToString();

            if (comboBox2.SelectedItem != null)
                MainParent.Uploader.FdDelayValue = int.Parse(comboBox2.SelectedItem.ToString());
            else
                comboBox2.SelectedItem = MainParent.Uploader.FdDelayValue.ToString();

            if (comboBox3.SelectedItem != null)
                MainParent.Uploader.FdDelayPageValue = int.Parse(comboBox3.SelectedItem.ToString());
            else
                comboBox3.SelectedItem = MainParent.Uploader.FdDelayPageValue.ToString();

            if (comboBox4.SelectedItem != null)
                MainParent.Uploader.SendFreedomDataBy = int.Parse(comboBox4.SelectedItem.ToString());
            else
                comboBox4.SelectedItem = MainParent.Uploader.SendFreedomDataBy.ToString();

            if (!ComPortTools.SelectComPort(MainParent.Uploader, out DeviceType deviceType))
            {
                AllowNext = true;
                AllowBack = false;
                AllowCancel = false;
                return false;
            }

            return true;
        }

        protected override void OnPageRollback()
        {

        }
    }
}
