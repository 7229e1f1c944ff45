/*
 * Reads a license from the connected device into the selected output file on a background worker
 * and shows progress and the outcome on this page. Init lays out a progress bar and three labels,
 * then starts the worker. The worker finds the COM port and passes itself to the uploader's
 * ReadLicense. The progress handler updates the bar and byte counts, treats a zero byte total as a
 * failure, and at 100% may start the firmware before reporting success. Outcome is shared through
 * MainParent.ErrorFlag and Engine.FreedomDone, and OnPageCommit reads FreedomDone to decide
 * whether to close the port.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager.Pages
{
	internal class ReadLicense : WizardPage
	{
		private ProgressBar progressBar;
		private Label label;
		private Label resultText;
		private Label info;
		/// <summary>
		/// Static, so all instances share one worker reference; each page init replaces it with a
		/// new worker.
		/// </summary>
		private static ReadLicenseBackgroundWorker bw;

		public ReadLicense()
			: base(PageId.ReadLicense)
		{
			Text = "Read license from the device";
		}

		protected override void OnPageInit()
		{
			// Clearing first lets a repeated init rebuild the controls instead of adding a second
			// set, and navigation stays off until the read ends.
			Controls.Clear();

			IsFinishPage = false;
			AllowNext = false;
			AllowBack = false;

			// With no product selected the page stays empty with Next disabled, and no worker is
			// started.
			if (Engine.SelectedProduct == null)
			{
				return;
			}

			int y = 0;

			progressBar = new ProgressBar();
			progressBar.Value = 0;
			progressBar.Width = 620;
			progressBar.Step = 1;
			progressBar.BackColor = System.Drawing.Color.Red;
			y += progressBar.Height;

			label = new Label();
			label.Location = new System.Drawing.Point(0, y);
			label.Width = 320;

			y += label.Height;

			resultText = new Label();
			resultText.Width = 400;
			// The result label uses a fixed top of 80 rather than y, and the info label sits below
			// it at y = 80 + 40 = 120.
			resultText.Location = new System.Drawing.Point(0, 80);
			resultText.Height = 40;
			resultText.Font = new System.Drawing.Font(resultText.Font.FontFamily.Name, 20);

			y = 80 + resultText.Height;

			info = new Label();
			info.Width = 600;
			info.Location = new System.Drawing.Point(0, y);
			info.Height = 20;
			info.Font = new System.Drawing.Font(info.Font.FontFamily.Name, 12);

			Controls.Add(progressBar);
			Controls.Add(label);
			Controls.Add(resultText);
			Controls.Add(info);

			// Success and failure are decided in the progress handler; no completion handler is
			// attached, so the worker finishing does not change the page by itself.
			bw = new ReadLicenseBackgroundWorker();
			bw.WorkerReportsProgress = true;
			bw.WorkerSupportsCancellation = true;
			bw.ProgressChanged += bw_ProgressChanged;
			bw.DoWork += bw_DoWork;
			bw.RunWorkerAsync();
		}

		protected override bool OnPageCommit()
		{
			// The port is closed here only after a successful read with no firmware run; the
			// run-firmware path in the progress handler closes it there.
			if (Engine.FreedomDone)
			{
				if (!Engine.RunFirmwareAfterUpload)
				{
					MainParent.Uploader.ClosePort();
				}
			}
			return true;
		}

		protected override void OnPageRollback()
		{
		}

		private void bw_DoWork(object sender, DoWorkEventArgs e)
		{
			ReadLicenseBackgroundWorker bw = sender as ReadLicenseBackgroundWorker;

			try
			{
				// DoWork runs off the UI thread, so its label and navigation changes go through
				// ThreadHelper with MainParent.
				if (!ComPortTools.SelectComPort(MainParent.Uploader, out _))
				{
					ThreadHelper.SetText(MainParent, resultText, "Device not found.");
					ThreadHelper.SetColor(MainParent, resultText, System.Drawing.Color.Red);
					Logger.ErrorFormat(77775, "{0}", ThreadHelper.GetText(MainParent, resultText));
					MainParent.ErrorFlag = true;
					ThreadHelper.SetIsFinishPage(MainParent, this, false);
					ThreadHelper.SetAllowNext(MainParent, this, true);
					return;
				}

				// The worker is passed in so the read can report through it; the progress handler
				// reads its BytesRead and BytesToRead.
				MainParent.Uploader.ReadLicense(Engine.SelectedOutputFileName, bw);
				MainParent.Uploader.ClosePort();
			}
			catch (Exception ex)
			{
				MainParent.ErrorFlag = true;
				Logger.Error(77776, ex);
				// The progress handler's error branch is keyed on BytesToRead being 0.
				bw?.Report(0, 0, 0);
				MainParent.Uploader.ClosePort();
			}
		}

		/// <summary>
		/// Unlike DoWork, this handler sets controls directly.
		/// </summary>
		private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			try
			{
				ReadLicenseBackgroundWorker bw = sender as ReadLicenseBackgroundWorker;
				progressBar.Value = e.ProgressPercentage;

				// A zero byte total counts as a failed read: Next is enabled so the user can move
				// on, and FreedomDone is cleared so commit will not act on it.
				if (bw.BytesToRead == 0)
				{
					label.Text = string.Empty;
					resultText.Text = "Error reading license.";
					resultText.ForeColor = System.Drawing.Color.Red;
					Logger.ErrorFormat(77777, "{0}", resultText.Text);
					AllowNext = true;
					IsFinishPage = false;
					MainParent.ErrorFlag = true;
					Engine.FreedomDone = false;
					bw.CancelAsync();
					bw.Dispose();
					MainParent.Uploader.ClosePort();
				}
				else
				{
					// For example, 50 with 1024 of 2048 bytes shows "50% (1,024 of 2,048 bytes)";
					// the N0 group separator follows the current culture.
					label.Text = $"{e.ProgressPercentage}% ({bw.BytesRead:N0} of {bw.BytesToRead:N0} bytes)";

					// Completion is detected from the bar reaching 100, not from the worker
					// finishing.
					if (progressBar.Value >= 100)
					{
						if (Engine.RunFirmwareAfterUpload)
						{
							// Starting the firmware needs the port again; if it is not found, the
							// page fails without setting FreedomDone.
							if (!ComPortTools.SelectComPort(MainParent.Uploader, out _))
							{
								resultText.Text = "Device not found.";
								resultText.ForeColor = System.Drawing.Color.Red;
								Logger.ErrorFormat(77778, "{0}", resultText.Text);
								MainParent.ErrorFlag = true;
								IsFinishPage = false;
								AllowNext = true;
								return;
							}

							// A failed firmware start still counts as a successful read:
							// FreedomDone is set and Next enabled, but ErrorFlag is not cleared,
							// and only the info label reports the problem.
							if (!MainParent.Uploader.RunFirmware())
							{
								resultText.Text = "Read successful.";
								Logger.InfoFormat(77779, "{0}", resultText.Text);
								info.Text = "An error was detected on running the firmware.";
								Logger.ErrorFormat(77780, "{0}", info.Text);
								MainParent.Uploader.ClosePort();
								Engine.FreedomDone = true;
								AllowNext = true;
								return;
							}
							MainParent.Uploader.ClosePort();
						}

						// Reached both when the firmware run is off and when it started; ClosePort
						// is called again even though the run path closed it already.
						resultText.Text = "Read successful.";
						Logger.InfoFormat(77781, "{0}", resultText.Text);
						AllowNext = true;
						MainParent.ErrorFlag = false;
						Engine.FreedomDone = true;
						MainParent.Uploader.ClosePort();
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception while updating the page is treated as a failed read.
				Logger.Error(77782, ex);
				AllowNext = true;
				IsFinishPage = false;
				MainParent.ErrorFlag = true;
				Engine.FreedomDone = false;
				MainParent.Uploader.ClosePort();
			}
		}
	}
}
