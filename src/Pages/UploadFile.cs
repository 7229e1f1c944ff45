/*
 * Wizard page that writes firmware to a connected device and shows progress and the result.
 * OnPageInit builds the controls and starts a WriteBackgroundWorker. bw_DoWork finds the device's
 * port and calls WriteFirmware with the worker. bw_ProgressChanged updates the bar and, at 100%,
 * may run the firmware, then checks whether the device can still be selected and reports a CRC
 * error if so. The outcome is kept in MainParent.ErrorFlag, Engine.FreedomDone and the page flags,
 * which OnPageCommit reads.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class UploadFile : WizardPage
    {
        private ProgressBar progressBar;
        private Label label;
        private Label resultText;
        private Label info;

        /// <summary>
        /// Last multiple of ten that was logged, so each ten-percent step is logged once per
        /// upload.
        /// </summary>
        private int lastPercentage;
        private Button reportButton;
        /// <summary>
        /// Static, so it is shared by all instances, and each OnPageInit replaces it with a new
        /// worker.
        /// </summary>
        private static WriteBackgroundWorker bw;
        public UploadFile() : base(PageId.UploadFile) {}

        protected override void OnPageInit()
        {
            // Next and Back stay off until a result path in the worker or the progress handler
            // sets AllowNext.
            this.IsFinishPage = false;
            this.AllowNext = false;
            this.AllowBack = false;
            this.lastPercentage = 0;

            // Controls are rebuilt on every init, so each visit to the page starts a new upload.
            Controls.Clear();
            this.Text = "Upload firmware to the device";
            // Without a selected product, the page stays empty, no upload starts and Next stays
            // disabled.
            if (Engine.SelectedProduct == null)
            {
                return;
            }

            int pos = 0;

            progressBar = new ProgressBar();
            progressBar.Value = 0;
            progressBar.Width = 620;
            progressBar.Step = 1;
            progressBar.BackColor = Color.Red;
            pos += progressBar.Height;

            label = new Label();
            label.Location = new Point(0, pos);
            label.Width = 320;
            pos += label.Height;

            resultText = new Label();
            resultText.Width = 700;
            resultText.Location = new Point(0, 80);
            resultText.Height = 40;
            resultText.Font = new Font(resultText.Font.FontFamily.Name, 20);
            resultText.ForeColor = Color.Black;
            // pos stacks controls vertically. Here pos becomes 80 + 40 = 120 for info, and the
            // report button ends up at 120 + 20 + 20 = 160.
            pos = 80 + resultText.Height;

            info = new Label();
            info.Width = 600;
            info.Location = new Point(0, pos);
            info.Height = 20;
            info.Font = new Font(info.Font.FontFamily.Name, 12);
            pos += info.Height + 20;

            // IncDelays is called on the upload-error and CRC-error paths below, so any earlier
            // failure on this uploader shows this notice when the page opens again.
            if (this.MainParent.Uploader.IncDelaysCount > 0)
            {
                info.Text = "An error was detected, data is transmitted at reduced speed.";
                Logger.Warn(77791, info.Text);
            }

            // The exception handlers below make this button visible.
            reportButton = PageTools.CreateErrorReportButton(new Point(0, pos));


            Controls.Add(progressBar);
            Controls.Add(label);
            Controls.Add(resultText);
            Controls.Add(info);
            Controls.Add(reportButton);

            // bw_ProgressChanged sets controls directly, while bw_DoWork goes through
            // ThreadHelper. The progress event must therefore arrive on the UI thread.
            bw = new WriteBackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.ProgressChanged += bw_ProgressChanged;
            bw.DoWork += bw_DoWork;
            bw.RunWorkerAsync();

        }

        protected override bool OnPageCommit()
        {
            // Next closes the wizard only after a finished upload. The port is closed here only
            // when RunFirmwareAfterUpload is false, and commit always succeeds.
            if (Engine.FreedomDone)
            {
                if (Engine.RunFirmwareAfterUpload == false)
                {
                    MainParent.Uploader.ClosePort();
                }
                MainParent.Close();
            }
            return true;
        }

        protected override void OnPageRollback() {            
        }

        /// <summary>
        /// Runs on the worker thread; label text and page flags are set through the UI thread.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            WriteBackgroundWorker worker = sender as WriteBackgroundWorker;
            try
            {
                DeviceType deviceType;
                // SelectComPort also returns the device type that answered, which picks the
                // firmware file below.
                if (ComPortTools.SelectComPort(MainParent.Uploader, out deviceType) == false)
                {
                    ThreadHelper.SetText(MainParent, resultText, "Device not found.");
                    ThreadHelper.SetColor(MainParent, resultText, Color.Red);
                    Logger.ErrorFormat(85792, "{0}", ThreadHelper.GetText(MainParent, resultText));
                    MainParent.ErrorFlag = true;
                    ThreadHelper.SetIsFinishPage(MainParent, this, false);
                    ThreadHelper.SetAllowNext(MainParent, this, true);
                    return;
                }

                // An empty name means no file for this device type, so nothing is written and the
                // page shows the upload as failed.
                String devFile = Engine.GetDeviceFilename(deviceType);

                // Any action other than WriteFirmwareFreedom takes the else branch too, even when
                // a file exists.
                if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom && !string.IsNullOrEmpty(devFile))
                {
                    // The progress handler closes the port after the last report and may open it
                    // again, so the worker leaves it alone once the write is done.
                    MainParent.Uploader.WriteFirmware(devFile, worker);

                }
                else
                {
                    MainParent.Uploader.ClosePort();
                    worker.Report(0, 0, 0);
                }
            }
            catch (Exception exc)
            {
                // ErrorFlag is set before the report, so the progress handler's success branch,
                // which needs ErrorFlag false, cannot run for this attempt.
                MainParent.ErrorFlag = true;
                Logger.Error(85793, exc);

                if (worker != null)
                {
                    worker.Report(0,0,0);
                }
                MainParent.Uploader.ClosePort();
                // This runs on the worker thread, unlike the same call in the progress handler.
                PageTools.SetVisible(reportButton, true);
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                WriteBackgroundWorker worker = sender as WriteBackgroundWorker;
                // A value outside the bar's range, 0 to 100 by default, makes this assignment
                // throw, which lands in the catch below.
                progressBar.Value = e.ProgressPercentage;
                // Zero bytes to send is the failure signal. The page unlocks Next without
                // finishing, adds a delay step so the next try shows the reduced-speed notice, and
                // closes the port.
                if (worker.BytesToSend == 0)
                {
                    label.Text = string.Empty;
                    resultText.Text = "Error uploading.";
                    resultText.ForeColor = Color.Red;
                    this.Refresh();
                    Logger.ErrorFormat(85794, "{0}", resultText.Text);
                    MainParent.Uploader.IncDelays();
                    MainParent.ErrorFlag = true;
                    Engine.FreedomDone = false;
                    AllowNext = true;
                    IsFinishPage = false;
                    MainParent.Uploader.ClosePort();
                    return;
                }

                // For example "45% (4,608 of 10,240 bytes)"; N0 uses the current culture's group
                // separator.
                label.Text = String.Format("{0}% ({1} of {2} bytes)", e.ProgressPercentage, worker.BytesSent.ToString("N0"), worker.BytesToSend.ToString("N0"));

                // Repeated reports at the same percentage log only once. 0% is never logged
                // because lastPercentage starts at 0.
                if (e.ProgressPercentage % 10 == 0 && e.ProgressPercentage != this.lastPercentage)
                {
                    Logger.InfoFormat(85795, "{0}", label.Text);
                    this.lastPercentage = e.ProgressPercentage;
                }

                // Completion handling runs only once the bar is full and no error has been flagged
                // earlier.
                if (progressBar.Value >= 100 && MainParent.ErrorFlag == false)
                {
                    DeviceType deviceType;
                    if (Engine.RunFirmwareAfterUpload)
                    {
                        // Refresh paints the wait text before the 1 s Sleep, since the handler
                        // keeps the thread busy until it returns.
                        resultText.Text = "Please wait ...";
                        info.Text = "";
                        this.Refresh();
                        Thread.Sleep(1000);

                        MainParent.Uploader.ClosePort();

                        if (ComPortTools.SelectComPort(MainParent.Uploader, out deviceType) == false)
                        {
                            resultText.Text = "Device not found.";
                            resultText.ForeColor = Color.Red;
                            Logger.ErrorFormat(77795, "{0}", resultText.Text);
                            MainParent.ErrorFlag = true;
                            IsFinishPage = false;
                            AllowNext = true;
                            return;
                        }

                        // A failed RunFirmware still counts as a finished upload; only a warning
                        // is shown.
                        if (MainParent.Uploader.RunFirmware() == false)
                        {
                            resultText.Text = "Upload successful.";
                            Logger.InfoFormat(77796, "{0}", resultText.Text);
                            info.Text = "An error was detected on running the firmware.";
                            Logger.WarnFormat(77797, "{0}", info.Text);
                            MainParent.Uploader.ClosePort();
                            Engine.FreedomDone = true;
                            IsFinishPage = true;
                            AllowNext = true;
                            return;
                        }
                        MainParent.Uploader.ClosePort();
                        // The 4 s pause comes after running the firmware and before the device
                        // check below.
                        Thread.Sleep(4000);
                    }
                    // If the device can still be selected after the write, the page reports a CRC
                    // error. A device that no longer answers counts as success. The check runs
                    // only for WriteFirmwareFreedom.
                    if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom && ComPortTools.SelectComPort(MainParent.Uploader, out deviceType))
                    {
                        MainParent.Uploader.ClosePort();
                        resultText.Text = "CRC Error";
                        resultText.ForeColor = Color.Red;
                        this.Refresh();
                        Logger.ErrorFormat(77798, "{0}", resultText.Text);
                        MainParent.Uploader.IncDelays();
                        // Once IncDelaysCount exceeds 4, for example at 5, the page lets the
                        // wizard finish even though ErrorFlag stays set.
                        IsFinishPage = MainParent.Uploader.IncDelaysCount > 4;
                        Engine.FreedomDone = MainParent.Uploader.IncDelaysCount > 4;
                        MainParent.ErrorFlag = true;
                    }
                    else
                    {
                        resultText.Text = "Upload successful.";
                        info.Text = "";
                        this.Refresh();
                        Logger.InfoFormat(85796, "{0}", resultText.Text);
                        this.IsFinishPage = true;
                        Engine.FreedomDone = true;
                        MainParent.ErrorFlag = false;
                    }
                    // Both branches end with the port closed and Next enabled.
                    MainParent.Uploader.ClosePort();
                    AllowNext = true;
                }
            }
            catch (Exception exc)
            {
                // Any exception here, including from SelectComPort or RunFirmware, leaves the page
                // unfinished but enables Next and shows the report button.
                Logger.Error(85797, exc);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                this.IsFinishPage = false;
                MainParent.Uploader.ClosePort();
                PageTools.SetVisible(reportButton, true);
            }
        }
    }
}
