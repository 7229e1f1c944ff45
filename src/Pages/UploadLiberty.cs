/*
 * Uploads firmware to the two units of a CCR Liberty in turn. The first worker writes the control
 * unit, and when its progress reaches 100 percent the handler switches the engine to the handset
 * action and starts the second worker. That worker sets routing, asks the handset for its type and
 * writes the matching file. Engine.Liberty1Done and Liberty2Done record progress across visits and
 * decide the title, the finish page, the routing sent and whether the handset step is skipped.
 * Both workers report failure with a zero byte total.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager.Pages
{
    internal class UploadLiberty : WizardPage
    {
        /// <summary>
        /// _progressBar and _label show the control unit upload; _progressBar2 and _label2 show the
        /// handset upload.
        /// </summary>
        private ProgressBar _progressBar;
        private ProgressBar _progressBar2;
        private Label _label;
        private Label _label2;
        private Label _handsetLabel;
        private Label _resultText;
        /// <summary>
        /// Shared by both workers for ten-percent logging; each DoWork resets it to 0 before its
        /// write starts.
        /// </summary>
        private int _lastPercentage;
        private Button _reportButton;

        /// <summary>
        /// _bw writes the control unit and _bw2 the handset. _bw2 is only ever started from
        /// Bw_ProgressChanged.
        /// </summary>
        private WriteBackgroundWorker _bw;
        private WriteBackgroundWorker _bw2;

        public UploadLiberty()
            : base(PageId.UploadLiberty)
        {

        }

        protected override void OnPageInit()
        {
            // Before Liberty1Done is set the page targets the left-hand side. After that it
            // targets the right-hand side and is marked as the finish page from the start.
            if (!Engine.Liberty1Done)
            {
                Text = @"Upload firmware to the left-hand side of the CCR Liberty";
                IsFinishPage = false;
            }
            else
            {
                Text = @"Upload firmware to the right-hand side of the CCR Liberty";
                IsFinishPage = true;
            }
            AllowNext = false;
            AllowBack = false;
            Controls.Clear();
            // Without a product the page stays empty with Next and Back disabled, and neither
            // worker is created or started.
            if (Engine.SelectedProduct == null) return;

            // Both workers are created up front so that Bw_ProgressChanged can start _bw2 later;
            // only _bw is started in this method.
            _bw = new WriteBackgroundWorker();
            _bw.WorkerReportsProgress = true;
            _bw.WorkerSupportsCancellation = true;
            _bw.ProgressChanged += Bw_ProgressChanged;
            _bw.DoWork += Bw_DoWork;

            _bw2 = new WriteBackgroundWorker();
            _bw2.WorkerReportsProgress = true;
            _bw2.WorkerSupportsCancellation = true;
            _bw2.ProgressChanged += Bw2_ProgressChanged;
            _bw2.DoWork += Bw2_DoWork;

            var nexttop = 0;

            var controlUnitLabel = new Label { Text = @"CCR Liberty Control unit:", Location = new Point(0, nexttop), Width = 320 };
            Controls.Add(controlUnitLabel);
            nexttop += controlUnitLabel.Height;

            _progressBar = new ProgressBar
            {
                Value = 0,
                Width = 620,
                Step = 1,
                Location = new Point(0, nexttop)
            };
            nexttop += _progressBar.Height;

            _label = new Label { Location = new Point(0, nexttop), Width = 320 };
            // The extra 10 pixels separate the control unit block from the handset block.
            nexttop += _label.Height + 10;

            _handsetLabel = new Label { Text = @"CCR Liberty Handset:", Location = new Point(0, nexttop), Width = 320 };
            Controls.Add(_handsetLabel);
            nexttop += _handsetLabel.Height;

            _progressBar2 = new ProgressBar
            {
                Value = 0,
                Width = 620,
                Step = 1,
                Location = new Point(0, nexttop)
            };
            nexttop += _progressBar2.Height;

            _label2 = new Label { Location = new Point(0, nexttop), Width = 320 };
            nexttop += _label2.Height;

            // Result
            _resultText = new Label() { Width = 400, Location = new Point(0, nexttop + 10), Height = 40 };
            _resultText.Font = new Font(_resultText.Font.FontFamily.Name, 20);
            nexttop += _resultText.Height + 20;
            _reportButton = PageTools.CreateErrorReportButton(new Point(0, nexttop));
           
            Controls.Add(_progressBar);
            Controls.Add(_label);
            Controls.Add(_progressBar2);
            Controls.Add(_label2);
            Controls.Add(_resultText);
            Controls.Add(_reportButton);

            // On the second side with the OneHandset type, the handset caption and bar are hidden.
            // In that case Bw_ProgressChanged finishes after the control unit and never starts
            // _bw2.
            if (Engine.Liberty1Done)
            {
                if (Engine.LibertyMultipleUpload.HasValue)
                {
                    if (Engine.LibertyMultipleUpload.Value == LibertyMultipleUploadType.OneHandset)
                    {
                        _handsetLabel.Visible = false;
                        _progressBar2.Visible = false;
                    }
                }
            }

            _bw.RunWorkerAsync();
        }

        protected override bool OnPageCommit()
        {
            // Only after Liberty2Done is set does commit close the main form; before that it just
            // returns true.
            if (Engine.Liberty2Done)
            {
                MainParent.Close();
            }

            return true;
        }

        protected override void OnPageRollback()
        {
        }

        void Bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as WriteBackgroundWorker;

            try
            {
                DeviceType devtype;
                if (!ComPortTools.SelectComPort(MainParent.Uploader, out devtype))
                {
                    ThreadHelper.SetText(MainParent, _resultText, @"Device not found.");
                    ThreadHelper.SetColor(MainParent, _resultText, Color.Red);
                    Logger.ErrorFormat(77801, "{0}", ThreadHelper.GetText(MainParent, _resultText));
                    ThreadHelper.SetAllowNext(MainParent, this, true);
                    ThreadHelper.SetIsFinishPage(MainParent, this, false);
                    MainParent.ErrorFlag = true;
                    return;
                }
                // On the second side, routing "1" is sent when the upload type is OneHandset or
                // ranks above it in the enum. On the first side the port is used as selected.
                if (Engine.Liberty1Done)
                {
                    if (Engine.LibertyMultipleUpload.HasValue)
                    {
                        if (Engine.LibertyMultipleUpload.Value >= LibertyMultipleUploadType.OneHandset)
                        {
                            MainParent.Uploader.EnableRouting("1");
                        }
                    }
                }

                // Resetting here lets the first ten-percent step of this write be logged; a 0
                // percent report is never logged.
                _lastPercentage = 0;
                var filename = Engine.GetDeviceFilename(devtype);
                // The control unit file is chosen by the device type returned for the selected
                // port.
                MainParent.Uploader.WriteFirmware(filename, worker);
                MainParent.Uploader.ClosePort();
            }
            catch (Exception ex)
            {
                MainParent.ErrorFlag = true;
                Logger.Error(77802, ex);
                if (worker != null)
                {
                    worker.Report(0, 0, 0);
                }
                PageTools.SetVisible(_reportButton, true);
            }
        }
        void Bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                var worker = sender as WriteBackgroundWorker;
                _progressBar.Value = e.ProgressPercentage;
                // A null sender or a zero byte total counts as a failed control unit upload. That
                // branch returns, so the handset worker is not started.
                if ((worker == null) || (worker.BytesToSend == 0)) // error
                {
                    _label.Text = String.Empty;
                    _resultText.Text = @"Error uploading.";
                    _resultText.ForeColor = Color.Red;
                    Logger.ErrorFormat(77803, "{0}", _resultText.Text);
                    MainParent.ErrorFlag = true;
                    AllowNext = true;
                    IsFinishPage = false;
                    MainParent.Uploader.ClosePort();
                    return;
                }
                // N0 adds group separators, for example "40% (4,000 of 10,000 bytes)".
                _label.Text = String.Format("{0}% ({1:N0} of {2:N0} bytes)", e.ProgressPercentage, worker.BytesSent, worker.BytesToSend);
                if (e.ProgressPercentage % 10 == 0 && e.ProgressPercentage != _lastPercentage)
                {
                    Logger.InfoFormat(77830, "CU: {0}", _label.Text);
                    _lastPercentage = e.ProgressPercentage;
                }
                // Reaching 100 percent hands over to the handset. The finished worker is cancelled
                // and disposed, the UI thread is blocked for one second, and the engine action
                // switches to WriteFirmwareLibertyHs before the handset step.
                if (_progressBar.Value >= 100) // end
                {
                    _bw.CancelAsync();
                    _bw.Dispose();
                    Thread.Sleep(1000);
                    Engine.SelectAction(Engine.Action.WriteFirmwareLibertyHs);

                    // On the second side with OneHandset, the control unit is the last write.
                    // Liberty2Done is set and the page becomes the finish page, so Next reaches
                    // OnPageCommit, which closes the main form.
                    if (Engine.Liberty1Done)
                    {
                        if (Engine.LibertyMultipleUpload.HasValue)
                        {
                            if (Engine.LibertyMultipleUpload.Value == LibertyMultipleUploadType.OneHandset)
                            {
                                _resultText.Text = @"Upload successful.";
                                _resultText.ForeColor = Color.Black;
                                Logger.InfoFormat(85798, "{0}", _resultText.Text);
                                Engine.Liberty2Done = true;
                                AllowNext = true;
                                IsFinishPage = true;
                                MainParent.Uploader.ClosePort();
                                return;
                            }
                        }
                    }

                    // In every other case the handset upload runs on the second worker, and its
                    // progress drives _progressBar2.
                    _bw2.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(77804, ex);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                IsFinishPage = false;
                PageTools.SetVisible(_reportButton, true);
            }
        }

        void Bw2_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as WriteBackgroundWorker;
            // With neither handset file name set, the handset step reports a failed upload.
            if (String.IsNullOrEmpty(Engine.SelectedHsFilename) && String.IsNullOrEmpty(Engine.SelectedHstFilename))
            {
                worker.Report(0, 0, 0);
                return;
            }
            try
            {
                DeviceType devtype;
                if (!ComPortTools.SelectComPort(MainParent.Uploader, out devtype))
                {
                    ThreadHelper.SetText(MainParent, _resultText, @"Device not found.");
                    ThreadHelper.SetColor(MainParent, _resultText, Color.Red);
                    Logger.ErrorFormat(77805, "{0}", ThreadHelper.GetText(MainParent, _resultText));
                    ThreadHelper.SetAllowNext(MainParent, this, true);
                    ThreadHelper.SetIsFinishPage(MainParent, this, false);
                    MainParent.ErrorFlag = true;
                    return;
                }
                // The routing depends on side and upload type: on the second side a type above
                // OneHandset sends "1.0", and the first side, or a missing type, sends "0".
                if (Engine.Liberty1Done && Engine.LibertyMultipleUpload.HasValue
                    && Engine.LibertyMultipleUpload.Value > LibertyMultipleUploadType.OneHandset)
                {
                    MainParent.Uploader.EnableRouting("1.0");
                }
                else if (Engine.Liberty1Done && Engine.LibertyMultipleUpload.HasValue
                    && Engine.LibertyMultipleUpload.Value == LibertyMultipleUploadType.OneHandset)
                {
                    AllowNext = true;
                    IsFinishPage = false;
                    MainParent.ErrorFlag = true;
                }
                else
                {
                    MainParent.Uploader.EnableRouting("0");
                }
                // After routing, the status query reports which handset is connected. Its devtype,
                // not the one from SelectComPort, chooses the handset file. A failed query ends
                // the step with Next enabled.
                BPROT_STATUSINFO statusinfo;
                if (!MainParent.Uploader.GetStatusInfo(out statusinfo))
                {
                    ThreadHelper.SetText(MainParent, _resultText, @"No connection (CCR_HS)");
                    ThreadHelper.SetColor(MainParent, _resultText, Color.Red);
                    Logger.ErrorFormat(81032, "{0}", ThreadHelper.GetText(MainParent, _resultText));
                    ThreadHelper.SetAllowNext(MainParent, this, true);
                    ThreadHelper.SetIsFinishPage(MainParent, this, false);
                    MainParent.ErrorFlag = true;
                    MainParent.Uploader.ClosePort();
                    return;
                }
                Logger.InfoFormat(81033, "Connected handset: {0}", statusinfo.devtype);
                var filename = Engine.GetDeviceFilename(statusinfo.devtype);
                // Reset so the handset's ten-percent steps are logged from the start,
                // independently of the control unit run.
                _lastPercentage = 0;
                MainParent.Uploader.WriteFirmware(filename, worker);
                MainParent.Uploader.ClosePort();
            }
            catch (Exception ex)
            {
                MainParent.ErrorFlag = true;
                Logger.Error(77806, ex);
                if (worker != null)
                {
                    worker.Report(0, 0, 0);
                }
                MainParent.Uploader.ClosePort();
                PageTools.SetVisible(_reportButton, true);
            }
        }
        void Bw2_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                var worker = sender as WriteBackgroundWorker;
                _progressBar2.Value = e.ProgressPercentage;
                // Same failure rule as the control unit: the error is shown and Next enabled
                // without setting Liberty1Done or Liberty2Done, so neither side counts as done.
                if ((worker == null) || (worker.BytesToSend == 0)) // error
                {
                    _label2.Text = String.Empty;
                    _resultText.Text = @"Error uploading.";
                    _resultText.ForeColor = Color.Red;
                    Logger.ErrorFormat(85799, "{0}", _resultText.Text);
                    MainParent.ErrorFlag = true;
                    AllowNext = true;
                    IsFinishPage = false;
                    MainParent.Uploader.ClosePort();
                    return;
                }
                _label2.Text = String.Format("{0}% ({1:N0} of {2:N0} bytes)", e.ProgressPercentage, worker.BytesSent, worker.BytesToSend);
                if (e.ProgressPercentage % 10 == 0 && e.ProgressPercentage != _lastPercentage)
                {
                    Logger.InfoFormat(77831, "HS: {0}", _label2.Text);
                    _lastPercentage = e.ProgressPercentage;
                }
                // Success needs 100 percent with ErrorFlag clear. The first successful pass sets
                // Liberty1Done, so the next init shows the right-hand side title. A later pass
                // sets Liberty2Done, which makes commit close the main form.
                if ((_progressBar2.Value >= 100) && (!MainParent.ErrorFlag))
                {
                    _resultText.Text = @"Upload successful.";
                    _resultText.ForeColor = Color.Black;
                    Logger.InfoFormat(85800, "{0}", _resultText.Text);
                    MainParent.Uploader.ClosePort();
                    AllowNext = true;
                    if (!Engine.Liberty1Done)
                    {
                        Engine.Liberty1Done = true;
                    }
                    else if (!Engine.Liberty2Done)
                    {
                        Engine.Liberty2Done = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A display failure records the error, enables Next, drops the finish page, closes
                // the port and shows the report button.
                Logger.Error(77809, ex);
                MainParent.ErrorFlag = true;
                AllowNext = true;
                IsFinishPage = false;
                MainParent.Uploader.ClosePort();
                PageTools.SetVisible(_reportButton, true);
            }
        }
    }
}
