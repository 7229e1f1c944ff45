/*
 * Downloads the installer named by Settings.Default.fwManagerUrl into a Setup folder beside the
 * executable, shows its progress, and on commit starts it and exits the application. Init checks
 * the URL, creates the folder and starts an asynchronous WebClient download. Its callbacks update
 * the progress bar and, on completion, dispose the client and advance the wizard without a click.
 * MainParent.ErrorFlag carries a failed download from the completion callback into commit. Back is
 * enabled only on failure paths, so it is the user's way off the page.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Alvotra.FirmwareManager.Properties;

namespace Alvotra.FirmwareManager.Pages
{
    internal class DownloadManager : WizardPage
    {
        /// <summary>
        /// Recreated on each init and driven by the download progress callback.
        /// </summary>
        private ProgressBar progressBar;

        private Label label;

        public DownloadManager()
            : base(PageId.DownloadManager)
        {
            Text = "Download new version of AlreTec from the internet";
        }

        protected override void OnPageInit()
        {
            AllowNext = false;
            AllowBack = false;

            Controls.Clear();

            progressBar = new ProgressBar();
            progressBar.Value = 0;
            progressBar.Maximum = 100;
            progressBar.Width = 620;
            Controls.Add(progressBar);

            label = new Label();
            label.Location = new System.Drawing.Point(0, progressBar.Height);
            label.Width = 320;
            Controls.Add(label);

            // An empty setting stops before any Uri is built; Next stays off and Back becomes the
            // only way out.
            if (string.IsNullOrEmpty(Settings.Default.fwManagerUrl))
            {
                MessageBox.Show("The file on the specified URL not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AllowBack = true;
                return;
            }

            try
            {
                Uri uri = new Uri(Settings.Default.fwManagerUrl);
                string folder = Path.Combine(Application.StartupPath, @"Setup");
                // The target name is the last segment of the URL path, so a path ending in
                // /setup.exe is saved as Setup\setup.exe under the startup folder.
                string file = Path.Combine(folder, Path.GetFileName(uri.LocalPath));

                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

                // The download starts only if Utils.ExistsUri accepts the URI or its LocalPath
                // names an existing local file.
                if (!Utils.ExistsUri(uri) && !File.Exists(uri.LocalPath))
                {
                    MessageBox.Show("The file on the specified URL not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AllowBack = true;
                    return;
                }

                WebClient client = new WebClient();
                client.DownloadFileCompleted += DownloadCallbackCompleted;
                client.DownloadProgressChanged += DownloadCallbackChanged;
                // Returns at once; Next and Back both stay off until the completed callback runs.
                client.DownloadFileAsync(uri, file);
            }
            catch (Exception ex)
            {
                Logger.Error(77768, ex);
                MessageBox.Show("The file on the specified URL not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AllowBack = true;
            }
        }

        private void DownloadCallbackChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, matching the bar's Maximum.
            progressBar.Value = e.ProgressPercentage;
            label.Text = string.Format("{0}% ({1} of {2} bytes)", e.ProgressPercentage, e.BytesReceived.ToString("N0"), e.TotalBytesToReceive.ToString("N0"));
        }

        private void DownloadCallbackCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // A failed or cancelled download takes the error route back to the update check, and
            // the commit starts nothing.
            if (e.Error != null || e.Cancelled)
            {
                Logger.ErrorFormat(86904, "The download failed: {0}", e.Error);
                MessageBox.Show("The download failed", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainParent.ErrorFlag = true;
            }
            // Next has to be allowed before NextPage is called, and this runs whether or not the
            // download succeeded.
            AllowNext = true;
            MainParent.Wizard.NextPage(null, false);
        }

        protected override bool OnPageCommit()
        {
            string filename;
            if (MainParent.ErrorFlag)
                return true;

            try
            {
                Uri uri = new Uri(Settings.Default.fwManagerUrl);
                // Rebuilds the same path that init downloaded to; the two path expressions must
                // stay in step.
                filename = Path.Combine(Application.StartupPath, Path.Combine(@"Setup", Path.GetFileName(uri.LocalPath)));

                if (!File.Exists(filename))
                {
                    MessageBox.Show("File not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Logger.ErrorFormat(77769, "File {0} not found", filename);
                    AllowBack = true;

                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("File not found", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error(77770, ex);
                AllowBack = true;

                return false;
            }

            // The latest version is fetched again here only to be written to the log.
            Logger.InfoFormat(77771, "The application is updating to ver. {0}", Engine.GetLastManagerVersion(Settings.Default.fwManagerLatestVersionUrl, false).Version);

            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
            start.CreateNoWindow = false;
            start.UseShellExecute = false;
            start.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            start.FileName = filename;

            Logger.InfoFormat(77772, "{0} is starting", start.FileName);
            try
            {
                // Only the Process handle is disposed; the started installer keeps running on its
                // own.
                using (System.Diagnostics.Process.Start(start))
                {
                }
            }
            catch (Exception ex)
            {
                Logger.Error(77773, ex);
                AllowBack = true;

                return false;
            }

            Logger.InfoFormat(77774, "{0} has been started", start.FileName);

            // The exit is reached only after a successful start; a start failure returns false
            // with Back enabled and the application still running.
            Application.Exit();

            return true;
        }

        protected override void OnPageRollback()
        {
        }
    }
}
