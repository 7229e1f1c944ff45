/*
 * Runs a wizard page that writes a bootloader to up to four Liberty units in turn: the first
 * handset, an optional second handset, an optional second control unit and the first control unit.
 * Each unit has its own WriteBackgroundWorker. Each worker's DoWork sets the routing and action
 * and calls WriteBootloader, and its progress handler goes through ProgressChanged. At 100%,
 * ProgressChanged starts the new bootloader, waits for the unit to report its device type again,
 * and only then starts the next worker. The order is bw1, then bw2, then bw3 or bw4, then bw4.
 * Errors set the shared MainParent.ErrorFlag and enable Next.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager.Pages
{
    internal class UploadBootloaderLibertyAll : WizardPage 
    {
        /// <summary>
        /// Bars 1 to 4 belong to HS1, HS2, CU2 and CU1 in that order. Bars 2 and 3 are created only
        /// when PageInit finds the matching unit in LibertyDeviceInfo.
        /// </summary>
        private ProgressBar _progressBar1;
        private ProgressBar _progressBar2;
        private ProgressBar _progressBar3;
        private ProgressBar _progressBar4;
        /// <summary>
        /// _label1 to _label4 show the percentage and byte counts under each bar. _result1 to
        /// _result4 show each unit's outcome, and _resultText is the page-wide status line.
        /// </summary>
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
        /// Last percentage that was logged. It is shared by all four workers, and WriteBootloader
        /// resets it to 0 before each unit so every upload logs its own 10% steps.
        /// </summary>
        private int _lastPercentage = 0;

        private Button _reportButton;
        /// <summary>
        /// Workers for HS1, the second step (second handset or dispatch), CU2 and CU1. They are
        /// created in PageInit and handed on one to the next through ProgressChanged's nextWorker
        /// argument.
        /// </summary>
        private WriteBackgroundWorker _bw1;
        private WriteBackgroundWorker _bw2;
        private WriteBackgroundWorker _bw3;
        private WriteBackgroundWorker _bw4;

        public UploadBootloaderLibertyAll() : base(PageId.UploadBootloaderLibertyAll)
        {
        }

        #region Event handlers
        /// <summary>
        /// Rebuilds the page each time it is shown. With no selected product the page stays empty
        /// and Back and Next stay disabled; otherwise it builds the rows and workers and starts the
        /// chain with the HS1 worker.
        /// </summary>
        protected override void OnPageInit()
        {
            Text = "Upload bootloader to the CCR Liberty";

            IsFinishPage = false;
            AllowNext = false;
            AllowBack = false;

            Controls.Clear();
            if (Engine.SelectedProduct == null)
                return;

            PageInit();

            _bw1.RunWorkerAsync();
        }

        /// <summary>
        /// Nothing needs saving or undoing on this page, so commit always succeeds and rollback
        /// does nothing.
        /// </summary>
        protected override bool OnPageCommit()
        {
            return true;
        }

        protected override void OnPageRollback()
        {
        }

        /// <summary>
        /// Only this first step searches for the COM port. The later steps reuse that port, pinging
        /// the unit before they change routing.
        /// </summary>
        private void Bw1_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as WriteBackgroundWorker;

            if (!ComPortTools.SelectComPort(MainParent.Uploader, out _))
            {
                DisplayError("Device not found.");
                return;
            }  
            // Action and routing are set before WriteBootloader, which picks the bootloader file
            // from the device type the routed unit reports.
            Engine.SelectAction(Engine.Action.WriteBootloaderLibertyHs);
            MainParent.Uploader.EnableRouting("0");
            WriteBootloader(worker, MainParent.Uploader, "CCR_HS");
        }

        private void Bw1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(_bw1, _bw2, _progressBar1, e.ProgressPercentage, _label1, _result1);
        }

        /// <summary>
        /// Second step, started by HS1's ProgressChanged once HS1 has restarted. With more than one
        /// handset selected it uploads through routing "1.0"; otherwise it uploads nothing and
        /// starts CU2's worker, or CU1's when no CU2 is listed.
        /// </summary>
        private void Bw2_DoWork(object sender, DoWorkEventArgs e)
        {
            MainParent.Uploader.PingLiberty();
            // Example: with LibertyMultipleUpload null or equal to OneHandset, the condition fails
            // and control falls through to the dispatch below.
            if ((Engine.LibertyMultipleUpload != null) && (Engine.LibertyMultipleUpload > LibertyMultipleUploadType.OneHandset))
            {
                MainParent.Uploader.EnableRouting("1.0");
                Engine.SelectAction(Engine.Action.WriteBootloaderLibertyHs);
                WriteBootloader(_bw2, MainParent.Uploader, "CCR_HS");
                return;
            }

            if (Engine.LibertyDeviceInfo.Cu2 == null)
            {
                // No upload runs on this path, so Bw2_ProgressChanged is never raised and the next
                // worker has to be started here instead.
                _bw2.CancelAsync();
                _bw2.Dispose();
                Thread.Sleep(1000);
                _bw4.RunWorkerAsync();
                return;
            }

            _bw2.CancelAsync();
            _bw2.Dispose();
            Thread.Sleep(1000);
            _bw3.RunWorkerAsync();
        }

        private void Bw2_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Without a CU2 the chain goes on to CU1, as in Bw2_DoWork.
            ProgressChanged(_bw2, Engine.LibertyDeviceInfo.Cu2 == null ? _bw4 : _bw3, _progressBar2, e.ProgressPercentage, _label2, _result2);
        }

        /// <summary>
        /// CU2 upload through routing "1". It runs only when a CU2 is listed, and its progress
        /// handler hands on to CU1.
        /// </summary>
        private void Bw3_DoWork(object sender, DoWorkEventArgs e)
        {
            MainParent.Uploader.PingLiberty();
            MainParent.Uploader.EnableRouting("1");
            Engine.SelectAction(Engine.Action.WriteBootloaderLibertyCu); 
            WriteBootloader(_bw3, MainParent.Uploader, "CCR_CU");
        }

        private void Bw3_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(_bw3, _bw4, _progressBar3, e.ProgressPercentage, _label3, _result3);
        }

        /// <summary>
        /// CU1 upload, always the last unit. Routing is turned off before the write, and its
        /// ProgressChanged gets no next worker.
        /// </summary>
        private void Bw4_DoWork(object sender, DoWorkEventArgs e)
        {
            MainParent.Uploader.PingLiberty();
            MainParent.Uploader.DisableRouting();
            Engine.SelectAction(Engine.Action.WriteBootloaderLibertyCu);
            WriteBootloader(_bw4, MainParent.Uploader, "CCR_CU");
        }

        /// <summary>
        /// Runs the shared handler first, which at 100% blocks through the restart wait, and then
        /// decides the page result from ErrorFlag.
        /// </summary>
        private void Bw4_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChanged(_bw4, null, _progressBar4, e.ProgressPercentage, _label4, _result4);

            if (_progressBar4.Value >= 100)
            {
                // A failure flagged by any earlier step or by the restart wait leads to the error
                // branch. Example: if RunFirmware fails for CU1, ProgressChanged sets ErrorFlag
                // and returns, and this branch then replaces its message with "Error uploading.".
                if (!MainParent.ErrorFlag)
                {
                    ThreadHelper.SetText(MainParent, _resultText, "Bootloader upload successful.");
                    ThreadHelper.SetColor(MainParent, _resultText, Color.DarkGreen);
                    Logger.InfoFormat(77808, "{0}", ThreadHelper.GetText(MainParent, _resultText));
                    MainParent.Uploader.ClosePort();
                    ThreadHelper.SetAllowNext(MainParent, this, true);
                    // The CU firmware write action is selected only after a run with no error
                    // flagged.
                    Engine.SelectAction(Engine.Action.WriteFirmwareLibertyCu);                   
                    return;
                }
                DisplayError("Error uploading.");
                MainParent.Uploader.ClosePort();
                ThreadHelper.SetVisible(MainParent, _reportButton, true);
            }
        }

        #endregion

        /// <summary>
        /// Reads status from the unit that the current routing points at. It stores that device
        /// type on the worker for the progress text and the restart check, then writes the
        /// bootloader file for that type while the worker receives progress. Missing status shows
        /// "No connection" with the unit's label and closes the port.
        /// </summary>
        private void WriteBootloader(WriteBackgroundWorker worker, Uploader uploader, string deviceTypeStr)
        {
            try
            {
                BPROT_STATUSINFO statusInfo;
                if (!uploader.GetStatusInfo(out statusInfo))
                {
                    DisplayError("No connection (" + deviceTypeStr + ")");
                    MainParent.Uploader.ClosePort();
                    return;
                }
                worker.DeviceType = statusInfo.devtype;
                Logger.InfoFormat(85713, "Connected {0}: {1}", deviceTypeStr, statusInfo.devtype);

                _lastPercentage = 0;
                var fileName = Engine.GetDeviceBootloaderFilename(statusInfo.devtype);

                uploader.WriteFirmware(fileName, worker);               
            }
            catch (Exception ex)
            {
                // Any exception ends this unit: ErrorFlag is set, zeros are reported through the
                // worker, the port is closed and the report button is shown. ProgressChanged takes
                // its error branch whenever BytesToSend is zero.
                MainParent.ErrorFlag = true;
                Logger.Error(85714, ex);
                if (worker != null) worker.Report(0, 0, 0);
                MainParent.Uploader.ClosePort();
                ThreadHelper.SetVisible(MainParent, _reportButton, true);
            }
        }

        /// <summary>
        /// Shared progress handler. It updates the bar and byte text and logs each tenth. At 100%
        /// it starts the written bootloader, waits for the unit to come back with the same device
        /// type, then disposes this worker and starts nextWorker. A null nextWorker marks the last
        /// unit, and the 100% path blocks for at least six seconds and up to about three minutes.
        /// </summary>
        private void ProgressChanged(WriteBackgroundWorker worker, WriteBackgroundWorker nextWorker, ProgressBar progressBar, int progressPercentage, Label label, Label result)
        {
            try
            {
                ThreadHelper.SetProgressbarValue(MainParent, progressBar, progressPercentage);

                // A worker with zero bytes to send means no transfer took place, so this report is
                // treated as a failed upload.
                if ((worker == null) || (worker.BytesToSend == 0))
                {
                    ThreadHelper.SetText(MainParent, label, string.Empty);
                    DisplayError("Error uploading.");
                    MainParent.Uploader.ClosePort();
                    return;
                }

                ThreadHelper.SetText(MainParent, label, string.Format("{0}% ({1:N0} of {2:N0} bytes)", progressPercentage, worker.BytesSent, worker.BytesToSend));
                // Logs once per multiple of ten. Example: reports 9, 10, 10, 11 log only the first
                // 10, and 0 is never logged because _lastPercentage starts at 0.
                if (((progressPercentage % 10) == 0) && (progressPercentage != _lastPercentage))
                {
                    Logger.InfoFormat(85707, "{0}: {1}", worker.DeviceType.ToString(), ThreadHelper.GetText(MainParent, label));
                    _lastPercentage = progressPercentage;
                }
                
                // Completion is judged from the bar value set just above.
                if (progressBar.Value >= 100)
                {
                    // Handsets may show a message the user must confirm, so they get a pointer to
                    // the handset. Control units get a wait message instead.
                    if ((worker.DeviceType == DeviceType.CCR_HS) || (worker.DeviceType == DeviceType.CCR_HS3) || (worker.DeviceType == DeviceType.CCR_HS3T))
                    {
                        ThreadHelper.SetText(MainParent, result, "Look at the handset");
                    }
                    else
                    {
                        ThreadHelper.SetText(MainParent, result, "Please wait...");
                    }
                    ThreadHelper.SetColor(MainParent, result, Color.DarkOrange);

                    if ((worker.DeviceType == DeviceType.CCR_CU) || (worker.DeviceType == DeviceType.CCR_CU15))
                    {
                        ThreadHelper.SetText(MainParent, _resultText, "Please wait a minute.");
                        Logger.InfoFormat(85709, "{0}", ThreadHelper.GetText(MainParent, _resultText));
                    }
                    if ((worker.DeviceType == DeviceType.CCR_HS) || (worker.DeviceType == DeviceType.CCR_HS3) || (worker.DeviceType == DeviceType.CCR_HS3T))
                    {
                        ThreadHelper.SetText(MainParent, _resultText, "Please confirm the message on handset, if needed.");
                        Logger.InfoFormat(85788, "{0}", ThreadHelper.GetText(MainParent, _resultText));
                    }
                    ThreadHelper.Refresh(MainParent, progressBar);
                    ThreadHelper.Refresh(MainParent, this);

                    // After a one-second pause, RunFirmware starts the bootloader that was just
                    // written.
                    Thread.Sleep(1000);
                    // If the unit cannot be started, the page stops here with ErrorFlag set and Next
                    // allowed, without starting the next unit.
                    if (!MainParent.Uploader.RunFirmware())
                    {
                        ThreadHelper.SetText(MainParent, _resultText, "An error was detected on running the bootloader.");
                        Logger.WarnFormat(85789, "{0}", ThreadHelper.GetText(MainParent, _resultText));
                        MainParent.ErrorFlag = true;
                        ThreadHelper.SetAllowNext(MainParent, this, true);
                        return;
                    }

                    // Waits 5 seconds before polling, or 8 seconds in total for the last unit.
                    Thread.Sleep(5000);
                    if (nextWorker == null)
                    {
                        Thread.Sleep(3000);
                    }
                    bool restarted = false;
                    var start = DateTime.Now;
                    // Poll for up to three minutes until the unit answers with the same device
                    // type it reported before the upload. If it never matches, the loop ends with
                    // restarted false, which is reported as an error rather than an exception.
                    while (DateTime.Now - start < new TimeSpan(0, 3, 0))
                    {
                        BPROT_STATUSINFO statusInfo;
                        // Between units the port stays as it is. For the last unit, the COM port
                        // is searched again on each pass before status is read.
                        if ((nextWorker != null) || ComPortTools.SelectComPort(MainParent.Uploader, out _))
                        {
                            if (MainParent.Uploader.GetStatusInfo(out statusInfo) && (statusInfo.devtype == worker.DeviceType))
                            {
                                restarted = true;
                                break;
                            }
                            else
                            {
                                Thread.Sleep(2000);
                            }
                        }
                    }
                    ThreadHelper.SetText(MainParent, _resultText, string.Empty);
                    // The worker is ended only after the wait, whatever the outcome. On failure
                    // nextWorker is never started, so the chain stops at this unit.
                    worker.CancelAsync();
                    worker.Dispose();

                    if (restarted)
                    {
                        ThreadHelper.SetText(MainParent, result, "Success");
                        ThreadHelper.SetColor(MainParent, result, Color.DarkGreen);
                        Logger.InfoFormat(85790, "Bootloader run successfuly.");

                        ThreadHelper.Refresh(MainParent, this);
                        Thread.Sleep(1000);
                        // Starting the next worker here is what moves the chain on. For the last
                        // unit nextWorker is null, and Bw4_ProgressChanged finishes the page.
                        nextWorker?.RunWorkerAsync();
                    }
                    else
                    {
                        ThreadHelper.SetText(MainParent, result, "Error");
                        ThreadHelper.SetColor(MainParent, result, Color.Red);
                        Logger.InfoFormat(85791, "Error running bootloader.");
                        MainParent.ErrorFlag = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the chain: Next is enabled, the page is marked as not a
                // finish page, and the error report button is shown.
                Logger.Error(85710, ex);
                MainParent.ErrorFlag = true;
                ThreadHelper.SetAllowNext(MainParent, this, true);
                ThreadHelper.SetIsFinishPage(MainParent, this, false);
                ThreadHelper.SetVisible(MainParent, _reportButton, true);
                return;
            }
        }

        /// <summary>
        /// Shows the message in red in the page-wide status and marks the run as failed. Unlike the
        /// exception paths, it neither shows the report button nor closes the port.
        /// </summary>
        private void DisplayError(string message)
        {
            ThreadHelper.SetText(MainParent, _resultText, message);
            ThreadHelper.SetColor(MainParent, _resultText, Color.Red);
            Logger.ErrorFormat(77807, "{0}", message);
            MainParent.ErrorFlag = true;
            ThreadHelper.SetAllowNext(MainParent, this, true);
            ThreadHelper.SetIsFinishPage(MainParent, this, false);
        }

        /// <summary>
        /// Creates all four workers with progress and cancellation enabled, even when a row is not
        /// built. It then lays out one row per unit from top to bottom: HS1, HS2 if listed, CU2 if
        /// listed, CU1, and finally the status text and report button.
        /// </summary>
        private void PageInit()
        {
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

            // currentRow is the running y offset. Each row puts the name at x 0 and the bar at x
            // 150, moves down by the taller of the two, puts the byte text at x 150 and the
            // right-aligned result at x 450, then moves down by the label height plus 10.
            int currentRow = 0;
            var name1 = new Label
            {
                Text = "CCR Liberty HS1:",
                Location = new Point(0, currentRow + 3),        // 3 pixels padding from top
                Width = 150
            };

            _progressBar1 = new ProgressBar
            {
                Value = 0,
                Width = 460,
                Step = 1,
                Location = new Point(150, currentRow)
            };
            currentRow += Math.Max(name1.Height, _progressBar1.Height);

            _label1 = new Label
            {
                Location = new Point(150, currentRow),
                Width = 320
            };

            _result1 = new Label
            {
                Location = new Point(450, currentRow),
                Width = 160,
                ForeColor = Color.DarkGreen,
                TextAlign = ContentAlignment.TopRight
            };
            currentRow += (_label1.Height + 10);

            Controls.Add(name1);
            Controls.Add(_progressBar1);
            Controls.Add(_label1);
            Controls.Add(_result1);

            // Without an HS2, _progressBar2, _label2 and _result2 stay null.
            if (Engine.LibertyDeviceInfo.Hs2 != null)
            {
                var name2 = new Label
                {
                    Text = "CCR Liberty HS2:",
                    Location = new Point(0, currentRow + 3),        // 3 pixels padding from top
                    Width = 150
                };

                _progressBar2 = new ProgressBar
                {
                    Value = 0,
                    Width = 460,
                    Step = 1,
                    Location = new Point(150, currentRow)
                };

                currentRow += Math.Max(name2.Height, _progressBar2.Height);

                _label2 = new Label
                {
                    Location = new Point(150, currentRow),
                    Width = 320
                };

                _result2 = new Label
                {
                    Location = new Point(450, currentRow),
                    Width = 160,
                    ForeColor = Color.DarkGreen,
                    TextAlign = ContentAlignment.TopRight
                };
                currentRow += (_label2.Height + 10);

                Controls.Add(name2);
                Controls.Add(_progressBar2);
                Controls.Add(_label2);
                Controls.Add(_result2);
            }

            // Without a CU2, _progressBar3, _label3 and _result3 stay null.
            if (Engine.LibertyDeviceInfo.Cu2 != null)
            {
                var name3 = new Label
                {
                    Text = "CCR Liberty CU2:",
                    Location = new Point(0, currentRow + 3),        // 3 pixels padding from top
                    Width = 150
                };

                _progressBar3 = new ProgressBar
                {
                    Value = 0,
                    Width = 460,
                    Step = 1,
                    Location = new Point(150, currentRow)
                };

                currentRow += Math.Max(name3.Height, _progressBar3.Height);

                _label3 = new Label
                {
                    Location = new Point(150, currentRow),
                    Width = 320
                };

                _result3 = new Label
                {
                    Location = new Point(450, currentRow),
                    Width = 160,
                    ForeColor = Color.DarkGreen,
                    TextAlign = ContentAlignment.TopRight
                };
                currentRow += (_label3.Height + 10);

                Controls.Add(name3);
                Controls.Add(_progressBar3);
                Controls.Add(_label3);
                Controls.Add(_result3);
            }

            var name4 = new Label
            {
                Text = "CCR Liberty CU1:",
                Location = new Point(0, currentRow + 3),        // 3 pixels padding from top
                Width = 150
            };

            _progressBar4 = new ProgressBar
            {
                Value = 0,
                Width = 460,
                Step = 1,
                Location = new Point(150, currentRow)
            };

            currentRow += Math.Max(name4.Height, _progressBar4.Height);

            _label4 = new Label
            {
                Location = new Point(150, currentRow),
                Width = 320
            };

            _result4 = new Label
            {
                Location = new Point(450, currentRow),
                Width = 160,
                ForeColor = Color.DarkGreen,
                TextAlign = ContentAlignment.TopRight
            };
            currentRow += (_label4.Height + 10);

            Controls.Add(name4);
            Controls.Add(_progressBar4);
            Controls.Add(_label4);
            Controls.Add(_result4);

            // Result text
            _resultText = new Label
            {
                Width = 580,
                Location = new Point(0, currentRow + 10),
                Height = 30
            };
            // Same font family as the label, at 16 points, for the page-wide status.
            _resultText.Font = new Font(_resultText.Font.FontFamily.Name, 16);
            currentRow += (_resultText.Height + 10);
            Controls.Add(_resultText);

            // Placed below the status text; the error paths set it visible later.
            _reportButton = PageTools.CreateErrorReportButton(new Point(0, currentRow));
            Controls.Add(_reportButton);
        }
    }
}
