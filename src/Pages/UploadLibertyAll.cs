/*
 * Uploads firmware to up to four Liberty units in a fixed chain: HS1, then HS2, then CU2, then
 * CU1. HS2 and CU2 are skipped or written depending on the settings and device info. Each unit has
 * its own WriteBackgroundWorker, progress bar and labels. Init starts only the first worker, and
 * each later one is started from the previous unit's progress once its bar reaches 100, through
 * the shared ProgressChanged helper. Before each write the uploader's routing is set so the write
 * reaches that unit. Failures set MainParent.ErrorFlag, which the last stage reads to choose
 * between success and showing the error report button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager.Pages
{
	internal class UploadLibertyAll : WizardPage
	{
		private ProgressBar _progressBar1;
		private ProgressBar _progressBar2;
		private ProgressBar _progressBar3;
		private ProgressBar _progressBar4;
		private Label _label1;
		private Label _label2;
		private Label _label3;
		private Label _label4;
		private Label _result1;
		private Label _result2;
		private Label _result3;
		private Label _result4;
		private Label _resultText;
		/// <summary>
		/// The last percentage written to the log, so each 10% step is logged once per write;
		/// WriteFirmware resets it to 0 before every unit.
		/// </summary>
		private int _lastPercentage;
		private Button _reportButton;
		private WriteBackgroundWorker _bw1;
		private WriteBackgroundWorker _bw2;
		private WriteBackgroundWorker _bw3;
		private WriteBackgroundWorker _bw4;

		public UploadLibertyAll()
			: base(PageId.UploadLibertyAll)
		{
		}

		protected override void OnPageInit()
		{
			Text = "Upload firmware to the CCR Liberty";

			IsFinishPage = false;
			AllowNext = false;
			AllowBack = false;

			Controls.Clear();

			if (Engine.SelectedProduct == null)
			{
				return;
			}

			// PageInit creates the workers and controls, so it must run before the first worker is
			// started.
			PageInit();

			// Only the first worker is started here; each later stage is started by the stage
			// before it.
			_bw1.RunWorkerAsync();
		}

		protected override bool OnPageCommit()
		{
			// Committing this page closes the main form.
			MainParent.Close();

			return true;
		}

		protected override void OnPageRollback()
		{
		}

		private void Bw1_DoWork(object sender, DoWorkEventArgs e)
		{
			WriteBackgroundWorker bw = sender as WriteBackgroundWorker;

			// If no port is found, the error is shown and no progress is ever reported, so the
			// chain stops at this stage.
			if (!ComPortTools.SelectComPort(MainParent.Uploader, out _))
			{
				DisplayError("Device not found.");
				return;
			}

			Engine.SelectAction(Engine.Action.WriteFirmwareLibertyHs);
			// Routing "0" is set for this first stage; every later stage sets its own route before
			// writing.
			MainParent.Uploader.EnableRouting("0");

			WriteFirmware(bw, MainParent.Uploader, "CCR_HS");
		}

		private void Bw1_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ProgressChanged(_bw1, _bw2, _progressBar1, e.ProgressPercentage, _label1, _result1);
		}

		private void Bw2_DoWork(object sender, DoWorkEventArgs e)
		{
			MainParent.Uploader.PingLiberty();

			// If LibertyMultipleUpload is null, HasValue is false and the skip branch runs;
			// otherwise only values ordered above OneHandset write to HS2.
			if (Engine.LibertyMultipleUpload.HasValue && Engine.LibertyMultipleUpload > LibertyMultipleUploadType.OneHandset)
			{
				MainParent.Uploader.EnableRouting("1.0");
				Engine.SelectAction(Engine.Action.WriteFirmwareLibertyHs);
				WriteFirmware(_bw2, MainParent.Uploader, "CCR_HS");
			}
			else
			{
				// If there is no Cu2 -> skip 3 and to 4
				if (Engine.LibertyDeviceInfo.Cu2 == null)
				{
					// This worker reports no progress on this path, so its handler cannot start
					// the next stage; it is started directly here after a 1 s pause, going to CU1
					// when there is no CU2.
					_bw2.CancelAsync();
					_bw2.Dispose();
					Thread.Sleep(1000);
					_bw4.RunWorkerAsync();
				}
				else
				{
					_bw2.CancelAsync();
					_bw2.Dispose();
					Thread.Sleep(1000);
					_bw3.RunWorkerAsync();
				}
			}
		}

		private void Bw2_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Without a CU2 the chain goes on to CU1, as in Bw2_DoWork.
			ProgressChanged(_bw2, Engine.LibertyDeviceInfo.Cu2 == null ? _bw4 : _bw3, _progressBar2, e.ProgressPercentage, _label2, _result2);
		}

		private void Bw3_DoWork(object sender, DoWorkEventArgs e)
		{
			MainParent.Uploader.PingLiberty();
			// Routing "1" is set for the CU2 write.
			MainParent.Uploader.EnableRouting("1");

			Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);

			WriteFirmware(_bw3, MainParent.Uploader, "CCR_CU");
		}

		private void Bw3_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ProgressChanged(_bw3, _bw4, _progressBar3, e.ProgressPercentage, _label3, _result3);
		}

		private void Bw4_DoWork(object sender, DoWorkEventArgs e)
		{
			MainParent.Uploader.PingLiberty();
			// CU1 is written with routing disabled.
			MainParent.Uploader.DisableRouting();

			Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);

			WriteFirmware(_bw4, MainParent.Uploader, "CCR_CU");
		}

		private void Bw4_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// A null next worker marks this as the last stage, so nothing further is chained.
			ProgressChanged(_bw4, null, _progressBar4, e.ProgressPercentage, _label4, _result4);

			// The overall result is decided only here, from the ErrorFlag built up over all
			// stages.
			if (_progressBar4.Value >= 100)
			{
				// Success is shown only if no stage set ErrorFlag; Next is then enabled and this
				// becomes the finish page.
				if (!MainParent.ErrorFlag)
				{
					ThreadHelper.SetText(MainParent, _resultText, "Upload successful.");
					ThreadHelper.SetColor(MainParent, _resultText, Color.DarkGreen);
					Logger.InfoFormat(85801, "{0}", ThreadHelper.GetText(MainParent, _resultText));
					MainParent.Uploader.ClosePort();
					ThreadHelper.SetAllowNext(MainParent, this, true);
					ThreadHelper.SetIsFinishPage(MainParent, this, true);
				}
				else
				{
					DisplayError("Error uploading.");
					MainParent.Uploader.ClosePort();
					ThreadHelper.SetVisible(MainParent, _reportButton, true);
				}
			}
		}

		/// <summary>
		/// Reads the device status to learn its type, which both selects the firmware file through
		/// Engine.GetDeviceFilename and labels the progress log lines. If the status cannot be
		/// read, the error is shown and the worker never reports, so the chain stops here.
		/// </summary>
		private void WriteFirmware(WriteBackgroundWorker worker, Uploader uploader, string deviceTypeStr)
		{
			try
			{
				if (!uploader.GetStatusInfo(out BPROT_STATUSINFO statusInfo))
				{
					DisplayError($"No connection ({deviceTypeStr})");
					MainParent.Uploader.ClosePort();
					return;
				}

				worker.DeviceType = statusInfo.devtype;
				Logger.InfoFormat(85802, "Connected {0}: {1}", deviceTypeStr, statusInfo.devtype);
				_lastPercentage = 0;

				string filename = Engine.GetDeviceFilename(statusInfo.devtype);
				uploader.WriteFirmware(filename, worker);
			}
			catch (Exception ex)
			{
				MainParent.ErrorFlag = true;
				Logger.Error(85803, ex);
				// The progress handler's error branch is keyed on BytesToSend being 0.
				worker?.Report(0, 0, 0);
				MainParent.Uploader.ClosePort();
				ThreadHelper.SetVisible(MainParent, _reportButton, true);
			}
		}

		/// <summary>
		/// Shared progress handling for every stage: it updates the bar and byte label, logs each
		/// 10% step, and at 100 marks the unit as done and starts nextWorker after a 1 s pause.
		/// </summary>
		private void ProgressChanged(WriteBackgroundWorker worker, WriteBackgroundWorker nextWorker, ProgressBar progressBar, int progressPercentage, Label label, Label result)
		{
			try
			{
				ThreadHelper.SetProgressbarValue(MainParent, progressBar, progressPercentage);

				// A missing worker or a zero byte total is shown as an upload error, and no next
				// stage is started.
				if (worker == null || worker.BytesToSend == 0)
				{
					ThreadHelper.SetText(MainParent, label, string.Empty);
					DisplayError("Error uploading.");
					MainParent.Uploader.ClosePort();
				}
				else
				{
					ThreadHelper.SetText(MainParent, label, $"{progressPercentage}% ({worker.BytesSent:N0} of {worker.BytesToSend:N0} bytes)");

					// For example, 10, 20 and up to 100 are each logged once, 45 is never logged,
					// and 0 is skipped because _lastPercentage starts at 0.
					if (progressPercentage % 10 == 0 && progressPercentage != _lastPercentage)
					{
						Logger.InfoFormat(85804, "{0}: {1}", worker.DeviceType.ToString(), ThreadHelper.GetText(MainParent, label));
						_lastPercentage = progressPercentage;
					}

					if (progressBar.Value >= 100)
					{
						worker.CancelAsync();
						worker.Dispose();
						ThreadHelper.SetText(MainParent, result, "Success");
						ThreadHelper.SetColor(MainParent, result, Color.DarkGreen);
						// The 1 s pause blocks the thread running this handler before the next
						// stage starts.
						Thread.Sleep(1000);
						nextWorker?.RunWorkerAsync();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(85805, ex);
				MainParent.ErrorFlag = true;
				ThreadHelper.SetAllowNext(MainParent, this, true);
				ThreadHelper.SetIsFinishPage(MainParent, this, false);
				ThreadHelper.SetVisible(MainParent, _reportButton, true);
			}
		}

		/// <summary>
		/// Shows the message in red, logs it and sets ErrorFlag. It enables Next but not as a
		/// finish page. It does not close the port; callers do that.
		/// </summary>
		private void DisplayError(string message)
		{
			ThreadHelper.SetText(MainParent, _resultText, message);
			ThreadHelper.SetColor(MainParent, _resultText, Color.Red);

			Logger.ErrorFormat(85806, "{0}", message);

			MainParent.ErrorFlag = true;
			ThreadHelper.SetAllowNext(MainParent, this, true);
			ThreadHelper.SetIsFinishPage(MainParent, this, false);
		}

		/// <summary>
		/// All four workers are always created, but the HS2 and CU2 rows are added only when the
		/// device info has those units. y accumulates the height of each row.
		/// </summary>
		private void PageInit()
		{
			int y = 0;

			_bw1 = new WriteBackgroundWorker
			{
				WorkerReportsProgress = true,
				WorkerSupportsCancellation = true
			};
			_bw1.ProgressChanged += Bw1_ProgressChanged;
			_bw1.DoWork += Bw1_DoWork;

			_bw2 = new WriteBackgroundWorker
			{
				WorkerReportsProgress = true,
				WorkerSupportsCancellation = true
			};
			_bw2.ProgressChanged += Bw2_ProgressChanged;
			_bw2.DoWork += Bw2_DoWork;

			_bw3 = new WriteBackgroundWorker
			{
				WorkerReportsProgress = true,
				WorkerSupportsCancellation = true
			};
			_bw3.ProgressChanged += Bw3_ProgressChanged;
			_bw3.DoWork += Bw3_DoWork;

			_bw4 = new WriteBackgroundWorker
			{
				WorkerReportsProgress = true,
				WorkerSupportsCancellation = true
			};
			_bw4.ProgressChanged += Bw4_ProgressChanged;
			_bw4.DoWork += Bw4_DoWork;

			Label label1 = new Label
			{
				Text = "CCR Liberty HS1:",
				Location = new System.Drawing.Point(0, y + 3),
				Width = 150
			};

			_progressBar1 = new ProgressBar
			{
				Value = 0,
				Width = 460,
				Step = 1,
				Location = new System.Drawing.Point(150, y)
			};

			// Each row advances y by the taller of its name label and progress bar, then by the
			// byte-count label height plus a 10-pixel gap.
			y += Math.Max(label1.Height, _progressBar1.Height);

			_label1 = new Label
			{
				Location = new System.Drawing.Point(150, y),
				Width = 320
			};

			_result1 = new Label
			{
				Location = new System.Drawing.Point(450, y),
				Width = 160,
				ForeColor = Color.DarkGreen,
				TextAlign = System.Drawing.ContentAlignment.TopRight
			};

			y += _label1.Height + 10;

			Controls.Add(label1);
			Controls.Add(_progressBar1);
			Controls.Add(_label1);
			Controls.Add(_result1);

			// The HS2 row is shown only when the device info reports an HS2.
			if (Engine.LibertyDeviceInfo.Hs2 != null)
			{
				Label label2 = new Label
				{
					Text = "CCR Liberty HS2:",
					Location = new System.Drawing.Point(0, y + 3),
					Width = 150
				};

				_progressBar2 = new ProgressBar
				{
					Value = 0,
					Width = 460,
					Step = 1,
					Location = new System.Drawing.Point(150, y)
				};

				y += Math.Max(label2.Height, _progressBar2.Height);

				_label2 = new Label
				{
					Location = new System.Drawing.Point(150, y),
					Width = 320
				};
				_result2 = new Label
				{
					Location = new System.Drawing.Point(450, y),
					Width = 160,
					ForeColor = Color.DarkGreen,
					TextAlign = System.Drawing.ContentAlignment.TopRight
				};

				y += _label2.Height + 10;

				Controls.Add(label2);
				Controls.Add(_progressBar2);
				Controls.Add(_label2);
				Controls.Add(_result2);
			}

			// The CU2 row is shown only when the device info reports a CU2.
			if (Engine.LibertyDeviceInfo.Cu2 != null)
			{
				Label label3 = new Label
				{
					Text = "CCR Liberty CU2:",
					Location = new System.Drawing.Point(0, y + 3),
					Width = 150
				};
				_progressBar3 = new ProgressBar
				{
					Value = 0,
					Width = 460,
					Step = 1,
					Location = new System.Drawing.Point(150, y)
				};

				y += Math.Max(label3.Height, _progressBar3.Height);

				_label3 = new Label
				{
					Location = new System.Drawing.Point(150, y),
					Width = 320
				};

				_result3 = new Label
				{
					Location = new System.Drawing.Point(450, y),
					Width = 160,
					ForeColor = Color.DarkGreen,
					TextAlign = System.Drawing.ContentAlignment.TopRight
				};

				y += _label3.Height + 10;

				Controls.Add(label3);
				Controls.Add(_progressBar3);
				Controls.Add(_label3);
				Controls.Add(_result3);
			}

			// The CU1 row is always shown, as it is the last stage of every chain.
			Label label4 = new Label
			{
				Text = "CCR Liberty CU1:",
				Location = new System.Drawing.Point(0, y + 3),
				Width = 150
			};

			_progressBar4 = new ProgressBar
			{
				Value = 0,
				Width = 460,
				Step = 1,
				Location = new System.Drawing.Point(150, y)
			};

			y += Math.Max(label4.Height, _progressBar4.Height);

			_label4 = new Label
			{
				Location = new System.Drawing.Point(150, y),
				Width = 320
			};

			_result4 = new Label
			{
				Location = new System.Drawing.Point(450, y),
				Width = 160,
				ForeColor = Color.DarkGreen,
				TextAlign = System.Drawing.ContentAlignment.TopRight
			};

			y += _label4.Height + 10;

			Controls.Add(label4);
			Controls.Add(_progressBar4);
			Controls.Add(_label4);
			Controls.Add(_result4);

			// last status label
			_resultText = new Label
			{
				Width = 580,
				Location = new System.Drawing.Point(0, y + 10),
				Height = 30
			};
			_resultText.Font = new System.Drawing.Font(_resultText.Font.FontFamily.Name, 16);

			y += _resultText.Height + 10;

			Controls.Add(_resultText);

			// Error report button
			_reportButton = PageTools.CreateErrorReportButton(new System.Drawing.Point(0, y));
			Controls.Add(_reportButton);
		}
	}
}
