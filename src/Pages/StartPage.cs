/*
 * Shows an "Initializing..." page while a worker sleeps for 250 ms off the UI thread. Its
 * completion advances the wizard to the next page, and Back and Next stay disabled until then.
 */
using System.ComponentModel;
using System.Threading;

namespace Alvotra.FirmwareManager.Pages
{
	internal class StartPage : WizardPage
	{
		private BackgroundWorker bw;

		public StartPage() : base(PageId.StartPage)
		{
			this.Text = "Initializing...";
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
			Thread.Sleep(250);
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
