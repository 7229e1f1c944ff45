/*
 * Pass-through page that disables Back and Next and runs a worker whose DoWork does nothing. When
 * that worker completes, the wizard advances, so this page only shows its title briefly before
 * moving on.
 */
using System.ComponentModel;

namespace Alvotra.FirmwareManager.Pages
{
	internal class UploadLibertySecondSideInit : WizardPage
	{
		private BackgroundWorker bw;

		public UploadLibertySecondSideInit()
			: base(PageId.UploadLibertySecondSideInit)
		{
			Text = "Upload firmware to the right-hand side of the CCR Liberty";
		}

		protected override void OnPageInit()
		{
			AllowBack = false;
			AllowNext = false;

			bw = new BackgroundWorker();
			bw.DoWork += Bw_DoWork;
			bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
			bw.WorkerSupportsCancellation = false;
			bw.WorkerReportsProgress = false;
			bw.RunWorkerAsync();
		}

		private void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			MainParent.Wizard.NextPage();
		}

		private void Bw_DoWork(object sender, DoWorkEventArgs e)
		{
		}

		protected override bool OnPageCommit()
		{
			return true;
		}

		protected override void OnPageRollback()
		{
		}

	}
}
