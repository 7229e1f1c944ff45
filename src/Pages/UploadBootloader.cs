/*
 * Uploads a bootloader as soon as the page is initialised. It lays out a progress bar and result
 * labels, then starts a WriteBackgroundWorker whose DoWork selects the device port and writes the
 * bootloader file, while ProgressChanged updates the display on the UI thread. Next and Back stay
 * disabled until a failure or a 100 percent report enables Next. A zero byte total is the failure
 * signal. MainParent.ErrorFlag and Engine.FreedomDone carry the outcome to commit, which closes
 * the main form when FreedomDone is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    internal class UploadBootloader : WizardPage
    {
        private ProgressBar progressBar;
        private Label label;
        private Label resultText;
        private Label info;

        /// <summary>
        /// Last percentage written to the log, used so each ten-percent step is logged once per
        /// run.
        /// </summary>
        private int lastPercentage;
        private Button reportButton;
        private static WriteBackgroundWorker bw;

        public UploadBootloader() : base(PageId.UploadBootloader)
        {

        }

        protected override void OnPageInit()
        {
            // The progress and error handlers later turn Next back on; Back stays disabled for the
            // whole upload.
            IsFinishPage = false;
            AllowNext = false;
            AllowBack = false;
            lastPercentage = 0;
            Controls.Clear();
            Text = @"Upload bootloader to the device";
            // Without a selected product the page stays empty and no upload starts, so Next
            // remains disabled.
            if (Engine.SelectedProduct == null) return;
            var nexttop = 0;
            progressBar = new ProgressBar();
            progressBar.Value = 0;
            progressBar.Width = 620;
            progressBar.Step = 1;
            progressBar.ForeColor = Color.Red;
            nexttop += progressBar.Height;
            label = new Label();
            label.Location = new Point(0, nexttop);
            label.Width = 320;
            nexttop += label.Height;
            resultText = new Label();
            resultText.Width = 700;
            // resultText sits at a fixed top of 80 rather than at nexttop, so info goes at 80 + 40
            // = 120.
            resultText.Location = new Point(0, 80);
            resultText.Height = 40;
            resultText.Font = new Font(resultText.Font.FontFamily.Name, 20);
            resultText.ForeColor = Color.Black;
            nexttop = 80 + resultText.Height;
            info = new Label();
            info.Width = 600;
            info.Location = new Point(0, nexttop);
            info.Height = 20;
            info.Font = new Font(info.Font.FontFamily.Name, 12);
            // The report button lands 20 pixels below info: 120 + 20 + 20 = 160.
            nexttop += info.Height + 20;
            reportButton = PageTools.CreateErrorReportButton(new Point(0, nexttop));

            Controls.Add(progressBar);
            Controls.Add(label);
            Controls.Add(resultText);
            Controls.Add(info);
            Controls.Add(reportButton);

            // A new worker is created on each init. RunWorkerAsync runs bw_DoWork on a pool
            // thread, and ProgressChanged is raised through the synchronization context that was
            // current when the worker started, so page controls are set directly there.
            bw = new WriteBackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.ProgressChanged += bw_ProgressChanged;
            bw.DoWork += bw_DoWork;
            bw.RunWorkerAsync();
        }

        protected override bool OnPageCommit()
        {
            // When FreedomDone is set, commit ends the wizard by closing the main form. The port
            // is closed first only when RunFirmwareAfterUpload is false.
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

                // This runs on the worker thread, so the label and flag updates below go through
                // the UI thread.
                if (!ComPortTools.SelectComPort(MainParent.Uploader, out devtype))
                {
                    ThreadHelper.SetText(MainParent, resultText, @"Device not found.");
                    ThreadHelper.SetColor(MainParent, resultText, Color.Red);
                    Logger.ErrorFormat(77792, "{0}", ThreadHelper.GetText(MainParent, resultText));
                    MainParent.ErrorFlag = true;
                    ThreadHelper.SetIsFinishPage(MainParent, this, false);
                    ThreadHelper.SetAllowNext(MainParent, this, true);
                    return;
                }
                // The bootloader file is chosen by the device type that SelectComPort returned for
                // the port it picked.
                var filename = Engine.GetDeviceBootloaderFilename(devtype);
                // The bootloader is written only for the Freedom firmware action with a known file
                // name; otherwise nothing is written and the page shows the upload as failed.
                if (Engine.SelectedAction == Engine.Action.WriteFirmwareFreedom && !String.IsNullOrEmpty(filename))
                {
                    MainParent.Uploader.WriteFirmware(filename, worker);
                }
                else
                {
                    // The all-zero report is this page's failure signal: bw_ProgressChanged shows
                    // "Error uploading." and enables Next when the worker's BytesToSend reads
                    // zero.
                    worker.Report(0, 0, 0);
                }
                MainParent.Uploader.ClosePort();
            }
            catch (Exception ex)
            {
                // Any exception records the error and sends the zero report so the UI thread shows
                // the failure and enables Next. The report button is made visible through
                // PageTools because this code still runs on the worker thread.
                MainParent.ErrorFlag = true;
                Logger.Error(77793, ex);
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
                // A zero byte total ends the upload as failed. Next is enabled so the user can
                // leave, FreedomDone is cleared so commit will not close the main form, and the
                // port is closed.
                if (worker.BytesToSend == 0) // error
                {
                    label.Text = String.Empty;
                    resultText.Text = @"Error uploading.";
                    resultText.ForeColor = Color.Red;
                    Refresh();
                    Logger.ErrorFormat(77794, "{0}", resultText.Text);
                    MainParent.Uploader.IncDelays();
                    MainParent.ErrorFlag = true;
                    Engine.FreedomDone = false;
                    AllowNext = true;
                    IsFinishPage = false;
                    MainParent.Uploader.ClosePort();
                    return;
                }
                // Counts use the current culture's group separators, for example "50% (13,500 of
                // 27,000 bytes)".
                label.Text = String.Format("{0}% ({1} of {2} bytes)", e.ProgressPercentage, worker.BytesSent.ToString("N0"), worker.BytesToSend.ToString("N0"));
                // Only multiples of ten are logged, and lastPercentage stops a repeated value from
                // being logged twice. For reports of 10, 10, 11 and 20, only 10 and 20 are logged.
                if (e.ProgressPercentage % 10 == 0 && e.ProgressPercentage != lastPercentage)
                {
                    Logger.InfoFormat(77829, "{0}", label.Text);
                    lastPercentage = e.ProgressPercentage;
                }
                // Success is shown only at 100 percent with ErrorFlag clear. FreedomDone is left
                // false, so committing this page does not close the main form.
                if ((progressBar.Value >= 100) && (!MainParent.ErrorFlag))
                {
                    resultText.Text = @"Upload successful.";
                    info.Text = @"";

                    Refresh();
                    Logger.InfoFormat(77799, "{0}", resultText.Text);
                    IsFinishPage = false;
                    Engine.FreedomDone = false;
                    MainParent.ErrorFlag = false;
                    MainParent.Uploader.ClosePort();
                    AllowNext = true;
                }
            }
            catch (Exception ex)
            {
                // A failure while updating the display is handled like an upload error: the error
                // is recorded, Next is enabled and the port is closed. FreedomDone is left
                // unchanged, and the report button is shown.
                Logger.Error(77800, ex);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                IsFinishPage = false;
                MainParent.Uploader.ClosePort();
                PageTools.SetVisible(reportButton, true);
            }
        }
    }
}
