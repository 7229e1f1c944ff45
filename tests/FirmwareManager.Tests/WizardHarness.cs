using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alvotra.FirmwareManager.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alvotra.FirmwareManager.Tests
{
    /// <summary>
    /// Runs the real WizardForm on one UI thread shared by all tests. Engine starts from its
    /// defaults with every path in a new temporary folder, and the settings point at a closed port
    /// on this machine (offline) unless the test says otherwise. Dialogs that the program opens are
    /// recorded and answered: by Answer when it returns a result, else with OK.
    /// </summary>
    public sealed class WizardHarness : IDisposable
    {
        private static Control ui;
        private readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };

        /// <summary>Caption and text of each dialog the program showed.</summary>
        public readonly List<string> Dialogs = new List<string>();

        /// <summary>Answers a dialog (null: OK); runs on the UI thread.</summary>
        public Func<Form, DialogResult?> Answer;

        public readonly string Root;

        public WizardForm Form { get; private set; }

        public const string Offline = "http://127.0.0.1:1/";

        private WizardHarness()
        {
            Root = Path.Combine(Path.GetTempPath(), "fwm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        /// <summary>
        /// Prepares Engine and the settings, lets the test change them (prepare), then opens the
        /// wizard window.
        /// </summary>
        public static WizardHarness Start(Action<WizardHarness> prepare = null, string serverUrl = Offline)
        {
            var harness = new WizardHarness();
            foreach (var field in typeof(Engine).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly))
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            Program.ProductName = "AlreTec";
            Engine.StartupPath = Engine.ResourcesPath = harness.Root;
            Engine.LogPath = Engine.LicensePath = harness.Dir("user");
            Engine.FirmwarePath = Engine.CfgPath = harness.Dir("common");
            Settings.Default.productsUrl = serverUrl + "products.json";
            Settings.Default.fwManagerLatestVersionUrl = serverUrl + "version.txt";
            Settings.Default.fwManagerUrl = serverUrl + "AlreTecSetup.exe";
            Settings.Default.reportFailureUrl = Engine.ReportFailureUrl = serverUrl + "api/reportFailure";
            Settings.Default.fwManagerMode = "world";
            prepare?.Invoke(harness);
            harness.Ui(() =>
            {
                harness.dialogTimer.Tick += (s, e) => harness.AnswerDialogs();
                harness.dialogTimer.Start();
                harness.Form = new WizardForm();
                harness.Form.Show();
            });
            return harness;
        }

        public string Dir(string name)
        {
            var path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs f on the UI thread and returns its result.</summary>
        public T Ui<T>(Func<T> f)
        {
            return (T)UiControl.Invoke(f);
        }

        public void Ui(Action a)
        {
            UiControl.Invoke(a);
        }

        public PageId Page
        {
            get { return Ui(() => Form.IsDisposed ? PageId.Unknown : ((WizardPage)Form.Wizard.SelectedPage).PageId); }
        }

        public bool Closed
        {
            get { return Ui(() => Form.IsDisposed || !Form.Visible); }
        }

        public T GetPage<T>(PageId id) where T : WizardPage
        {
            return (T)Form.Pages[id];
        }

        /// <summary>Presses Next (or Finish) as a user would.</summary>
        public void Next()
        {
            Ui(() => Form.Wizard.NextPage());
        }

        public void Back()
        {
            Ui(() => Form.Wizard.PreviousPage());
        }

        /// <summary>Waits until the wizard shows the page, and it allows Next unless told not to.</summary>
        public void WaitForPage(PageId id, int seconds = 20, bool nextAllowed = true)
        {
            WaitFor(() => Page == id && (!nextAllowed || Ui(() => Form.Wizard.SelectedPage.AllowNext)), "page " + id, seconds);
        }

        public void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException(string.Format("Waited for {0}; page {1}; dialogs: {2}; texts: {3}", what, Page, string.Join(" / ", Dialogs), string.Join(" | ", Texts())));
                Thread.Sleep(50);
            }
        }

        /// <summary>Texts of the visible controls on the current page.</summary>
        public List<string> Texts()
        {
            return Ui(() =>
            {
                var texts = new List<string>();
                if (!Form.IsDisposed)
                    Collect(Form.Wizard.SelectedPage, texts);
                return texts;
            });
        }

        private static void Collect(Control control, List<string> texts)
        {
            foreach (Control child in control.Controls)
            {
                if (!child.Visible)
                    continue;
                if (!string.IsNullOrEmpty(child.Text))
                    texts.Add(child.Text);
                Collect(child, texts);
            }
        }

        /// <summary>The first visible control of the page of the given type whose text passes the test.</summary>
        public T Find<T>(Func<T, bool> match = null) where T : Control
        {
            return Ui(() => Descendants(Form.Wizard.SelectedPage).OfType<T>().FirstOrDefault(c => c.Visible && (match == null || match(c))));
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (var grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        /// <summary>Sets a private field of a page, where the page takes the value from a file dialog.</summary>
        public static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        private void AnswerDialogs()
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().ToList())
            {
                if (dialog == Form || !dialog.Visible || !dialog.Modal)
                    continue;
                var text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog) as string;
                Dialogs.Add(dialog.Text + ": " + (text ?? string.Join(" ", Descendants(dialog).Select(c => c.Text))));
                dialog.DialogResult = Answer?.Invoke(dialog) ?? DialogResult.OK;
            }
        }

        private static Control UiControl
        {
            get
            {
                if (ui == null)
                {
                    var ready = new ManualResetEvent(false);
                    var thread = new Thread(() =>
                    {
                        ui = new Control();
                        ui.Handle.ToString();
                        ready.Set();
                        // A test of the manager update ends the loop with Application.Exit, which
                        // also takes the thread's synchronization context; without it the pages'
                        // workers would report from pool threads.
                        while (true)
                        {
                            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                            Application.Run();
                        }
                    });
                    thread.IsBackground = true;
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    ready.WaitOne();
                }
                return ui;
            }
        }

        public string Log
        {
            get { return File.Exists(Logger.LogFileName) ? File.ReadAllText(Logger.LogFileName) : string.Empty; }
        }

        public void Dispose()
        {
            Ui(() =>
            {
                dialogTimer.Stop();
                if (!Form.IsDisposed)
                    Form.Close();
            });
            try
            {
                Form.Uploader.ClosePort();
            }
            catch (Exception)
            {
                // The port may already be gone with the unit.
            }
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
