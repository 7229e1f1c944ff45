/*
 * Builds the small modal dialogs and shared controls that the wizard pages use, and sends failure
 * reports. SetVisible moves visibility changes onto the UI thread so that worker code can call it.
 * CreateErrorReportButton wires a hidden button to the report dialog. The dialog's Send handler
 * passes the typed fields to SendFailureReport, which posts them with the current log file and
 * shows the server's answer. On an error it logs and shows the message while the dialog stays
 * open. Each dialog is built in code, shown modally and disposed when it closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Alvotra.FirmwareManager.Core.Reporting;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Dialogs and controls that several pages share.
    /// </summary>
    public static class PageTools
    {
        /// <summary>
        /// Sets Visible on the UI thread through the control's form, so workers may call it: under
        /// Mono a hidden control has no window yet, and setting it or invoking through it from a
        /// worker makes its window on the worker's thread, never drawn nor clicked.
        /// </summary>
        public static void SetVisible(Control control, bool value)
        {
            // A null control is ignored, so callers may pass a control that may not have been
            // created.
            if (control == null)
                return;
            // A control that is not on a form has no form to invoke through; it is then set
            // directly on the calling thread.
            var form = control.FindForm();
            // Form.Invoke blocks the worker until the UI thread has applied the value, so the
            // change is done when this returns.
            if (form != null && form.InvokeRequired)
                form.Invoke(new Action(() => control.Visible = value));
            else
                control.Visible = value;
        }

        /// <summary>
        /// Asks for a password; null when the user cancels.
        /// </summary>
        public static string ShowPasswordDialog(string text, string caption)
        {
            // The fixed border and the missing minimize and maximize boxes keep the dialog at the
            // size that the absolute control positions below assume.
            using (var form = new Form { Text = caption, Width = 300, Height = 140, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var label = new Label { Text = text, Location = new Point(10, 10), Width = 260 };
                var box = new TextBox { Location = new Point(10, 35), Width = 260, UseSystemPasswordChar = true };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(110, 65) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(195, 65) };
                form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                // AcceptButton and CancelButton let Enter mean OK and Escape mean Cancel; the
                // buttons' DialogResult values close the modal form.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // An empty entry confirmed with OK returns an empty string, not null, so only a
                // cancel gives null.
                return form.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }

        /// <summary>
        /// Shows text with a check box under it; true when the box was ticked on OK.
        /// </summary>
        public static bool ShowDialogWithCheckBox(string text, string caption, string checkBoxText, string note)
        {
            using (var form = new Form { Text = caption, Width = 420, Height = 190, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var label = new Label { Text = text, Location = new Point(10, 10), Width = 380, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
                var noteLabel = new Label { Text = note, Location = new Point(10, 35), Width = 380, Height = 40 };
                var checkBox = new CheckBox { Text = checkBoxText, Location = new Point(10, 80), Width = 300 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(310, 115) };
                form.Controls.AddRange(new Control[] { label, noteLabel, checkBox, ok });
                form.AcceptButton = ok;
                // The only button is OK, and the box's state is read once the modal dialog has
                // closed, however it was closed.
                form.ShowDialog();
                return checkBox.Checked;
            }
        }

        /// <summary>
        /// A hidden button that opens the failure report dialog; pages show it after an error.
        /// </summary>
        public static Button CreateErrorReportButton(Point location)
        {
            // The button starts hidden; pages reveal it, for example through SetVisible from a
            // worker.
            var button = new Button { Text = "Report a problem", Location = location, Width = 140, Height = 26, Visible = false };
            button.Click += (sender, e) => ShowReportDialog();
            return button;
        }

        /// <summary>
        /// The dialog's Send button has no DialogResult, so a failed send leaves the dialog open
        /// for another try; only success sets DialogResult and closes it.
        /// </summary>
        private static void ShowReportDialog()
        {
            using (var form = new Form { Text = "Report a problem", Width = 420, Height = 300, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var email = new TextBox { Location = new Point(100, 10), Width = 290 };
                var fullName = new TextBox { Location = new Point(100, 40), Width = 290 };
                var note = new TextBox { Location = new Point(100, 70), Width = 290, Height = 120, Multiline = true };
                var send = new Button { Text = "Send", Location = new Point(230, 220) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(315, 220) };
                form.Controls.AddRange(new Control[]
                {
                    new Label { Text = "E-mail:", Location = new Point(10, 13), Width = 85 }, email,
                    new Label { Text = "Full name:", Location = new Point(10, 43), Width = 85 }, fullName,
                    new Label { Text = "Note:", Location = new Point(10, 73), Width = 85 }, note,
                    new Label { Text = "The log file is sent with the report.", Location = new Point(10, 195), Width = 380 },
                    send, cancel,
                });
                form.CancelButton = cancel;
                send.Click += (sender, e) =>
                {
                    try
                    {
                        var response = SendFailureReport(email.Text, fullName.Text, note.Text);
                        // The server's message and feedback id are shown so that the user can
                        // quote the id.
                        MessageBox.Show(string.Format("{0}\nFeedback id: {1}", response.Message, response.FeedbackId), "Report a problem", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        form.DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex)
                    {
                        // The exception is written to the log before the box appears, so the
                        // failure is also in the log that a later report sends.
                        Logger.Error(86900, ex);
                        MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                };
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Posts the report with the current log file to Engine.ReportFailureUrl as JSON and
        /// returns the server's answer.
        /// </summary>
        public static ReportFailureResponse SendFailureReport(string email, string fullName, string note)
        {
            // Without a selected product the report carries a null product. A missing log file
            // sends an empty byte array rather than null.
            var request = new ReportFailureRequest
            {
                IsFailure = true,
                Product = Engine.SelectedProduct != null ? Engine.SelectedProduct.Name : null,
                Email = email,
                FullName = fullName,
                Note = note,
                LogRaw = File.Exists(Logger.LogFileName) ? File.ReadAllBytes(Logger.LogFileName) : new byte[0],
            };
            using (var body = new MemoryStream())
            using (var client = new WebClientFactory(Engine.ReportFailureUrl).Create())
            {
                new DataContractJsonSerializer(typeof(ReportFailureRequest)).WriteObject(body, request);
                client.Headers["Content-Type"] = "application/json";
                // The empty address is resolved against the BaseAddress of the WebClient that the
                // factory returned. The request body is the serialized JSON bytes.
                var answer = client.UploadData(string.Empty, "POST", body.ToArray());
                using (var stream = new MemoryStream(answer))
                {
                    // The answer must deserialize as a ReportFailureResponse; a body that does not
                    // parse throws to the dialog's handler, which logs and shows it.
                    return (ReportFailureResponse)new DataContractJsonSerializer(typeof(ReportFailureResponse)).ReadObject(stream);
                }
            }
        }
    }
}
