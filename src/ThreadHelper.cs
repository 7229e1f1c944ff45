/*
 * Lets worker threads read and change wizard controls. Each public method checks whether the
 * caller is off the control's thread. If so, it passes itself through a private delegate of the
 * same signature to Form.Invoke. The repeated call then runs on the form's thread, finds no invoke
 * needed and touches the control directly. Invoke blocks the worker until the UI thread has run
 * the call, so calling these while the UI thread waits on that worker would hang both. Marshalling
 * goes through the form, so the control is expected to belong to that form's thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager
{
    public static class ThreadHelper
    {
        private delegate void SetTextCallback(Form f, Control ctrl, string text);

        private delegate string GetTextCallback(Form f, Control ctrl);

        /// <summary>
        /// For example, a worker setting a status label sees InvokeRequired as true, and Invoke
        /// reruns SetText on the UI thread. There InvokeRequired is false, and Text is assigned.
        /// </summary>
        public static void SetText(Form form, Control ctrl, string text)
        {
            if (ctrl.InvokeRequired)
            {
                var d = new SetTextCallback(SetText);
                form.Invoke(d, new object[] { form, ctrl, text });
            }
            else
            {
                ctrl.Text = text;
            }
        }

        public static string GetText(Form form, Control ctrl)
        {
            if (ctrl.InvokeRequired)
            {
                var d = new GetTextCallback(GetText);
                // Invoke returns what the repeated GetText returned on the UI thread, boxed as
                // object, which is why the cast is needed.
                return (string)form.Invoke(d, new object[] { form, ctrl });
            }
            
            return ctrl.Text;
        }

        private delegate void SetColorCallback(Form f, Control ctrl, Color color);

        public static void SetColor(Form form, Control ctrl, Color color)
        {
            if (ctrl.InvokeRequired)
            {
                var d = new SetColorCallback(SetColor);
                form.Invoke(d, new object[] { form, ctrl, color });
                
            }
            else
            {
                ctrl.ForeColor = color;
            }
        }

        private delegate void SetVisibleCallback(Form f, Control ctrl, bool value);

        public static void SetVisible(Form form, Control ctrl, bool value)
        {
            // Asks the form: under Mono a hidden control with no window yet answers false on a
            // worker, which would then make the control's window on its own thread.
            if (form.InvokeRequired)
            {
                var d = new SetVisibleCallback(SetVisible);
                form.Invoke(d, new object[] { form, ctrl, value });

            }
            else
            {
                ctrl.Visible = value;
            }
        }

        private delegate void SetProgressBarValueCallback(Form f, ProgressBar ctrl, int value);

        /// <summary>
        /// A value outside the bar's Minimum to Maximum range throws on the UI thread, and Invoke
        /// rethrows it on the worker.
        /// </summary>
        public static void SetProgressbarValue(Form form, ProgressBar ctrl, int value)
        {
            if (ctrl.InvokeRequired)
            {
                var d = new SetProgressBarValueCallback(SetProgressbarValue);
                form.Invoke(d, new object[] { form, ctrl, value });

            }
            else
            {
                ctrl.Value = value;
            }
        }

        private delegate void SetAllowNextCallback(Form f, WizardPage ctrl, bool value);

        /// <summary>
        /// Takes the project's WizardPage so that AllowNext and IsFinishPage can be set, and the
        /// page's own thread decides whether to marshal.
        /// </summary>
        public static void SetAllowNext(Form form, WizardPage ctrl, bool value)
        {
            if (ctrl.InvokeRequired)
            {
                var d = new SetAllowNextCallback(SetAllowNext);
                form.Invoke(d, new object[] { form, ctrl, value });

            }
            else
            {
                ctrl.AllowNext = value;
            }
        }

        private delegate void SetIsFinishPageCallback(Form f, WizardPage ctrl, bool value);

        public static void SetIsFinishPage(Form form, WizardPage ctrl, bool value)
        {
            if (ctrl.InvokeRequired)
            {
                var d = new SetIsFinishPageCallback(SetIsFinishPage);
                form.Invoke(d, new object[] { form, ctrl, value });
            }
            else
            {
                ctrl.IsFinishPage = value;
            }
        }

        private delegate void RefreshCallback(Form f, Control ctrl);

        public static void Refresh(Form form, Control ctrl)
        {
            if (ctrl.InvokeRequired)
            {
                var d = new RefreshCallback(Refresh);
                form.Invoke(d, new object[] { form, ctrl });
            }
            else
            {
                ctrl.Refresh();
            }
        }

    }
}
