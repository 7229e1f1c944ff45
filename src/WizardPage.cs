using AeroWizard;
using System.Windows.Forms;

namespace Alvotra.FirmwareManager
{
    public abstract class WizardPage : AeroWizard.WizardPage
    {
        /// <summary>
        /// Defaults to true. The getter also requires a WizardForm ancestor, so OnPageInit runs
        /// only once the page is attached.
        /// </summary>
        private bool isInitialized = true;

        public PageId PageId;
        public WizardPage(PageId pageId) : base()
        {
            this.PageId = pageId;

            // Attach some event handlers for things we need to control outside of the wizard page
            Initialize += WizardPage_Initialize;
            Commit += WizardPage_Commit;
            Rollback += WizardPage_Rollback;

        }

        private void WizardPage_Initialize(object sender, WizardPageInitEventArgs e)
        {
            // Cancel is hidden again on every initialization.
            this.ShowCancel = false;

            if (IsInitialized)
            {
                OnPageInit();
                Logger.InfoFormat(77818, "Page: {0}", this.PageId);
            }

            // Disable back button if this is the first page
            if (IsFirstPage)
            {
                AllowBack = false;
            }

            if ((MainParent != null) && (MainParent.pageName != null) && (this.Text != null))
            {
                MainParent.pageName.Text = this.Text;
            }
            
        }

        private void WizardPage_Commit(object sender, WizardPageConfirmEventArgs e)
        {
            // Returning false from OnPageCommit keeps the wizard on this page. The parent is still
            // updated either way.
            e.Cancel = !OnPageCommit();
            
            WizardForm parent = MainParent;
            if (parent != null)
            {
                parent.Update(PageId);
            }
        }

        private void WizardPage_Rollback(object sender, WizardPageConfirmEventArgs e)
        {
            OnPageRollback();
        }

        public bool IsInitialized
        {
            get
            {
                return isInitialized && MainParent != null;
            }
            set
            {
                isInitialized = value;
            }
        }
        
        protected abstract void OnPageInit();
        protected abstract bool OnPageCommit();
        protected abstract void OnPageRollback();


        /// <summary>
        /// Walks to the top-level control. Returns null if the page is unparented or the top is not
        /// a WizardForm.
        /// </summary>
        public WizardForm MainParent
        {
            get
            {
                Control p = Parent;
                if (p == null)
                    return null;
                while (p.Parent != null)
                    p = p.Parent;

                return p as WizardForm;
            }

        }

        /// <summary>
        /// Counts as first only when this is the first non-suppressed page in Pages order. If every
        /// page is suppressed, or the page is not in a WizardForm, the result is false.
        /// </summary>
        public bool IsFirstPage
        {
            get
            {
                WizardForm mainParent = MainParent;
                if (mainParent == null)
                    return false;
                foreach (WizardPage p in mainParent.Pages.Values)
                {
                    if (!p.Suppress)
                    {
                        return p.PageId == PageId;
                    }
                }
                return false;
            }
        }
    }
}
