/*
 * Writes the selected license to the device on a background worker, then can reconnect and start
 * the firmware. DoWork selects the port and writes Engine.SelectedLicense, and ProgressChanged
 * updates the bar or shows an error on a zero byte total. RunWorkerCompleted, on the UI thread,
 * reports success and sets Engine.FreedomDone so that commit closes the main form.
 * MainParent.ErrorFlag links these steps: once any of them records an error, the completion step
 * does not report success.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class UploadLicense : WizardPage
    {
        private ProgressBar progressBar;
        private Label label;
        private Label resultText;
        private Label info;
        private Button reportButton;
        private static WriteBackgroundWorker bw;

        public UploadLicense()
            : base(PageId.UploadLicense)
        {

        }

        protected override void OnPageInit()
        {
            // This page starts as the finish page; each error path sets IsFinishPage back to
            // false.
            IsFinishPage = true;
            AllowNext = false;
            AllowBack = false;
            Controls.Clear();
            Text = @"Upload license to the device";
            if (Engine.SelectedProduct == null) return;
            var nexttop = 0;
            progressBar = new ProgressBar();
            progressBar.Value = 0;
            progressBar.Width = 620;
            progressBar.Step = 1;
            progressBar.MarqueeAnimationSpeed = 0;
            progressBar.BackColor = Color.Red;
            nexttop += progressBar.Height;
            label = new Label();
            label.Location = new Point(0, nexttop);
            label.Width = 320;
            nexttop += label.Height;
            resultText = new Label();
            resultText.Width = 700;
            resultText.Location = new Point(0, 80);
            resultText.Height = 40;
            resultText.Font = new Font(resultText.Font.FontFamily.Name, 20);
            resultText.ForeColor = Color.Black;
            // resultText sits at a fixed top of 80, info at 80 + 40 = 120, and the report button
            // at 120 + 20 + 20 = 160.
            nexttop = 80 + resultText.Height;
            info = new Label();
            info.Width = 600;
            info.Location = new Point(0, nexttop);
            info.Height = 20;
            info.Font = new Font(info.Font.FontFamily.Name, 12);
            nexttop += info.Height + 20;
            reportButton = PageTools.CreateErrorReportButton(new Point(0, nexttop));

            Controls.Add(progressBar);
            Controls.Add(label);
            Controls.Add(resultText);
            Controls.Add(info);
            Controls.Add(reportButton);

            // RunWorkerCompleted follows every DoWork run, including the early return when no
            // device is found, because DoWork catches its own exceptions.
            bw = new WriteBackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.ProgressChanged += bw_ProgressChanged;
            bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
            bw.DoWork += bw_DoWork;
            bw.RunWorkerAsync();
        }

        protected override bool OnPageCommit()
        {
            if (Engine.FreedomDone)
            {
                if (!Engine.RunFirmwareAfterUpload)
                {
                    MainParent.Uploader.ClosePort();
                }
                MainParent.Close();
            }
            return true;
        }

        protected override void OnPageRollback()
        {
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as WriteBackgroundWorker;

            try
            {
                DeviceType devtype;

                if (!ComPortTools.SelectComPort(MainParent.Uploader, out devtype))
                {
                    ThreadHelper.SetText(MainParent, resultText, @"Device not found.");
                    ThreadHelper.SetColor(MainParent, resultText, Color.Red);
                    Logger.ErrorFormat(77810, "{0}", ThreadHelper.GetText(MainParent, resultText));
                    MainParent.ErrorFlag = true;
                    ThreadHelper.SetIsFinishPage(MainParent, this, false);
                    ThreadHelper.SetAllowNext(MainParent, this, true);
                    return;
                }
                // When the action is not WriteLicence or no license is selected, nothing is
                // written and the port is just closed. Bw_RunWorkerCompleted then decides the
                // outcome from ErrorFlag alone.
                if ((Engine.SelectedAction == Engine.Action.WriteLicence) && (Engine.SelectedLicense != null))
                {
                    MainParent.Uploader.WriteLicense(Engine.SelectedLicense, worker);
                }
                MainParent.Uploader.ClosePort();
            }

            catch (Exception ex)
            {
                // The zero report makes bw_ProgressChanged show the error on the UI thread. The
                // report button is made visible through PageTools because this code still runs on
                // the worker thread.
                MainParent.ErrorFlag = true;
                Logger.Error(77811, ex);
                if (worker != null)
                {
                    worker.Report(0, 0, 0);
                }
                
                MainParent.Uploader.ClosePort();
                PageTools.SetVisible(reportButton, true);
            }
        }
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                var worker = sender as WriteBackgroundWorker;
                progressBar.Value = e.ProgressPercentage;
                // A zero byte total marks the failure, clears FreedomDone so commit will not close
                // the main form, and enables Next.
                if (worker.BytesToSend == 0) // error
                {
                    label.Text = String.Empty;
                    resultText.Text = @"Error uploading.";
                    resultText.ForeColor = Color.Red;
                    Logger.ErrorFormat(77812, "{0}", resultText.Text);
                    MainParent.ErrorFlag = true;
                    Engine.FreedomDone = false;
                    AllowNext = true;
                    IsFinishPage = false;
                    MainParent.Uploader.ClosePort();
                    return;
                }
                // Only the text is refreshed here; completion is handled in Bw_RunWorkerCompleted,
                // not by watching for 100 percent.
                label.Text = String.Format("{0}% ({1} of {2} bytes)", e.ProgressPercentage, worker.BytesSent.ToString("N0"), worker.BytesToSend.ToString("N0"));
            }
            catch (Exception ex)
            {
                Logger.Error(77817, ex);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                IsFinishPage = false;
                MainParent.Uploader.ClosePort();
            }
        }
        void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // The bar is forced to 100 once the worker finishes, whatever the last report was,
                // including after a failure.
                progressBar.Value = 100; // end
                Refresh();
                // With ErrorFlag set, the error path has already set the result text and enabled
                // Next, so nothing more is done here.
                if (!MainParent.ErrorFlag)
                {
                    // Starting the firmware needs a fresh connection: after a one-second pause
                    // that blocks the UI thread, the port is closed and selected again.
                    if (Engine.RunFirmwareAfterUpload)
                    {
                        resultText.Text = @"Please wait ...";
                        Refresh();
                        progressBar.Refresh();
                        MainParent.Refresh();
                        Thread.Sleep(1000);
                        MainParent.Uploader.ClosePort(); // reconnect
                        DeviceType devtype;
                        if (!ComPortTools.SelectComPort(MainParent.Uploader, out devtype))
                        {
                            resultText.Text = @"Device not found.";
                            resultText.ForeColor = Color.Red;
                            Logger.ErrorFormat(77813, "{0}", resultText.Text);
                            MainParent.ErrorFlag = true;
                            IsFinishPage = false;
                            AllowNext = true;
                            return;
                        }
                        // When RunFirmware returns false, the license upload still counts as done.
                        // FreedomDone is set and Next is enabled, and the run error is shown in
                        // info and logged.
                        if (!MainParent.Uploader.RunFirmware())
                        {
                            resultText.Text = @"Upload successful.";
                            Logger.ErrorFormat(77814, "{0}", resultText.Text);
                            info.Text = @"An error was detected on running the firmware.";
                            Logger.ErrorFormat(77815, "{0}", info.Text);
                            MainParent.Uploader.ClosePort();
                            Engine.FreedomDone = true; // done;
                            AllowNext = true;
                            return;
                        }
                        MainParent.Uploader.ClosePort();
                        // After a successful start, the UI thread waits a further four seconds
                        // before success is shown.
                        Thread.Sleep(4000);
                    }
                    resultText.Text = @"Upload successful.";
                    Logger.InfoFormat(77816, "{0}", resultText.Text);

                    Refresh();
                    // Setting FreedomDone makes OnPageCommit close the main form, closing the port
                    // first when RunFirmwareAfterUpload is false.
                    Engine.FreedomDone = true; // done;
                    MainParent.ErrorFlag = false;
                    MainParent.Uploader.ClosePort();
                    AllowNext = true;
                }
            }
            catch (Exception ex)
            {
                // A failure here records the error, enables Next, drops the finish page and closes
                // the port. FreedomDone is left as it was.
                Logger.Error(77832, ex);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                IsFinishPage = false;
                MainParent.Uploader.ClosePort();
            }
        }
    }
}
