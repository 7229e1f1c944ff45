/*
 * Final wizard page titled "Finished": it disables back navigation, keeps next enabled, always
 * reports a successful commit and does nothing on rollback.
 */
namespace Alvotra.FirmwareManager.Pages
{
    internal class FinishPage : WizardPage
    {
        public FinishPage()
            : base(PageId.FinishPage)
        {
            Text = "Finished";
        }

        protected override void OnPageInit()
        {
            AllowBack = false;
            AllowNext = true;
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
