/*
 * Downloads the selected firmware archive from its URL into Engine.SelectedZipFileName while
 * showing progress, then unzips it on commit. OnPageInit checks the URL and starts an asynchronous
 * WebClient download. The progress handler updates the bar and label, and the completion handler
 * enables Next and calls MainParent.Wizard.NextPage. OnPageCommit extracts the archive through
 * ZipTools.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
    class DownloadFirmware : WizardPage
    {
        private ProgressBar progressBar;
        private Label label;

        public DownloadFirmware() : base(PageId.DownloadFirmware)
        {
            Text = "Download firmware from the internet";
        }

        protected override void OnPageInit()
        {
            // Next stays off until the download completes. Back is enabled only on the error
            // paths.
            AllowNext = false;
            AllowBack = false;

            Controls.Clear();

            if (Engine.SelectedProduct == null)
            {
                return;
            }

            // Create a progress bar
            progressBar = new ProgressBar
            {
                Value = 0,
                Maximum = 100,
                Width = 620
            };
            Controls.Add(progressBar);

            label = new Label
            {
                Location = new System.Drawing.Point(0, progressBar.Height),
                Width = 320
            };
            Controls.Add(label);

            // Asynchronous download
            if (Engine.SelectedFirmware != null)
            {
                if (string.IsNullOrEmpty(Engine.SelectedFirmware.Url))
                {
                    Logger.Error(85778, "URL not defined");
                    MessageBox.Show("The file on the specified URL not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AllowBack = true;
                    return;
                }

                // The catch also covers a malformed URL rejected by the Uri constructor and errors
                // raised while starting the download. Each failure logs, shows the same message
                // and enables Back.
                try
                {
                    var uri = new Uri(Engine.SelectedFirmware.Url);
                    // The download starts only when Utils.ExistsUri accepts the URI.
                    if (!Utils.ExistsUri(uri))
                    {
                        Logger.ErrorFormat(85779, "URL not exists: {0}", new object[] { Engine.SelectedFirmware?.Url });
                        MessageBox.Show("The file on the specified URL not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        AllowBack = true;
                        return;
                    }

                    WebClient webClient = new WebClient();
                    webClient.DownloadFileCompleted += DownloadCallbackCompleted;
                    webClient.DownloadProgressChanged += DownloadCallbackChanged;
                    // DownloadFileAsync returns at once. Progress and completion arrive through
                    // the two handlers, so the log line below is written before the transfer
                    // finishes.
                    webClient.DownloadFileAsync(uri, Engine.SelectedZipFileName);
                    
                    Logger.InfoFormat(77732, "Selected ZIP file: {0}", Engine.SelectedZipFileName);
                }
                catch (Exception ex)
                {
                    Logger.Error(77767, ex);
                    MessageBox.Show("The file on the specified URL not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AllowBack = true;
                }
            }
        }

        private void DownloadCallbackChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
            // For example, 42 percent of a 2,000,000-byte file shows as "42% (840,000 of 2,000,000
            // bytes)", with digit grouping set by the current culture.
            label.Text = $"{e.ProgressPercentage}% ({e.BytesReceived:N0} of {e.TotalBytesToReceive:N0} bytes)";
        }

        private void DownloadCallbackCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            AllowNext = true;
            // Completion enables Next and advances the wizard through NextPage without waiting for
            // a click.
            MainParent.Wizard.NextPage(null, false);
        }

        protected override bool OnPageCommit()
        {
            // The results Error and BadPassword each show a message, enable Back and return false.
            // Any other result commits.
            var unzipState = ZipTools.UnZipFile(Engine.SelectedZipFileName);
            if (unzipState == ZipTools.UnzipState.Error)
            {
                MessageBox.Show("Could not find " + Engine.SelectedZipFileName + " or the file is corrupted", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                AllowBack = true;
                return false;
            }

            if (unzipState == ZipTools.UnzipState.BadPassword)
            {
                MessageBox.Show("Bad password", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AllowBack = true;
                return false;
            }

            return true;
        }

        protected override void OnPageRollback()
        {

        }
    }
}
