using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AeroWizard;
using Alvotra.FirmwareManager.Pages;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// The main window: the logo and the page title above the wizard, which holds every page once,
    /// in PageId order. Leaving a page asks Workflow where to go next.
    /// </summary>
    public class WizardForm : Form
    {
        public readonly WizardControl Wizard = new WizardControl { Dock = DockStyle.Fill };

        public readonly Dictionary<PageId, WizardPage> Pages = new Dictionary<PageId, WizardPage>();

        /// <summary>Shows the title of the current page.</summary>
        public readonly Label pageName = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(SystemFonts.DefaultFont.FontFamily, 12, FontStyle.Bold) };

        /// <summary>The link to the unit, shared by all pages.</summary>
        public readonly Uploader Uploader = new Uploader();

        /// <summary>Set by a page that failed; Workflow then takes the error route.</summary>
        public bool ErrorFlag;

        public WizardForm()
        {
            Text = Program.ProductName;
            ClientSize = new Size(720, 460);
            StartPosition = FormStartPosition.CenterScreen;

            var logo = new PictureBox { Image = Properties.Resources.Logo_ALVOTRA_horizontal_RGB_positive_h44px, SizeMode = PictureBoxSizeMode.AutoSize, Dock = DockStyle.Left };
            var header = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(10, 5, 10, 5) };
            header.Controls.Add(pageName);
            header.Controls.Add(logo);
            Controls.Add(Wizard);
            Controls.Add(header);

            foreach (var page in new WizardPage[]
            {
                new StartPage(), new CheckManagerUpdate(), new DownloadManager(), new CheckInternet(),
                new ChooseCurrentProduct(), new DownloadFirmware(), new ChooseAction(), new ChooseFirmwareVersion(),
                new ChooseLicence(), new ChooseOutputFile(), new CheckSerialPort(), new ConnectDevice(),
                new ConnectLiberty1(), new ConnectLiberty2(), new ShowFwVersion(), new ShowFwVersionLiberty(),
                new ShowLicense(), new ShowLicense2(), new ReadLicense(), new UploadFile(), new UploadLicense(),
                new UploadLiberty(), new FinishPage(), new UploadLibertySecondSideInit(), new UploadLibertyAll(),
                new ShowBootloaderVersion(), new ShowBootloaderVersionLiberty(), new UploadBootloader(),
                new UploadBootloaderLibertyAll(),
            })
            {
                Pages.Add(page.PageId, page);
                Wizard.Pages.Add(page);
            }

            Wizard.Finished += (sender, e) => Close();
            Wizard.Cancelled += (sender, e) => Close();
        }

        /// <summary>
        /// Called when a page is committed: routes the wizard on from that page.
        /// </summary>
        public void Update(PageId pageId)
        {
            Workflow.Update(pageId, Pages);
        }
    }
}
