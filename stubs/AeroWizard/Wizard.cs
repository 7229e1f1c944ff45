// Stand-in for the AeroWizard library, which no package registry serves. It holds only the
// members the firmware manager calls, written from those callers: a WizardControl that shows one
// WizardPage at a time with Back, Next (Finish) and Cancel buttons, commits a page before leaving
// it, rolls it back on Back, passes over suppressed pages and follows each page's NextPage.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AeroWizard
{
    public class WizardPageInitEventArgs : EventArgs
    {
        public WizardPageInitEventArgs(WizardPage previousPage)
        {
            PreviousPage = previousPage;
        }

        public WizardPage PreviousPage { get; }
    }

    public class WizardPageConfirmEventArgs : CancelEventArgs
    {
        public WizardPageConfirmEventArgs(WizardPage page)
        {
            Page = page;
        }

        public WizardPage Page { get; }
    }

    /// <summary>
    /// One step of the wizard. Changing a flag updates the wizard's buttons when the page is shown.
    /// </summary>
    public class WizardPage : Panel
    {
        private bool allowBack = true, allowNext = true, allowCancel = true, showCancel = true, isFinishPage;

        public WizardPage()
        {
            Dock = DockStyle.Fill;
            Visible = false;
        }

        public event EventHandler<WizardPageInitEventArgs> Initialize;
        public event EventHandler<WizardPageConfirmEventArgs> Commit;
        public event EventHandler<WizardPageConfirmEventArgs> Rollback;

        public bool AllowBack { get => allowBack; set { allowBack = value; Changed(); } }
        public bool AllowNext { get => allowNext; set { allowNext = value; Changed(); } }
        public bool AllowCancel { get => allowCancel; set { allowCancel = value; Changed(); } }
        public bool ShowCancel { get => showCancel; set { showCancel = value; Changed(); } }
        public bool IsFinishPage { get => isFinishPage; set { isFinishPage = value; Changed(); } }

        /// <summary>Passed over by the wizard's navigation.</summary>
        public bool Suppress { get; set; }

        /// <summary>Page that Next goes to; null means the next page in order.</summary>
        public WizardPage NextPage { get; set; }

        internal WizardControl Owner { get; set; }

        protected virtual void OnInitialize(WizardPage prevPage)
        {
            Initialize?.Invoke(this, new WizardPageInitEventArgs(prevPage));
        }

        internal void RaiseInitialize(WizardPage prevPage)
        {
            OnInitialize(prevPage);
        }

        /// <summary>Returns false when a handler cancelled the commit.</summary>
        internal bool RaiseCommit()
        {
            var e = new WizardPageConfirmEventArgs(this);
            Commit?.Invoke(this, e);
            return !e.Cancel;
        }

        internal bool RaiseRollback()
        {
            var e = new WizardPageConfirmEventArgs(this);
            Rollback?.Invoke(this, e);
            return !e.Cancel;
        }

        private void Changed()
        {
            Owner?.UpdateButtons(this);
        }
    }

    public class WizardPageCollection : List<WizardPage>
    {
        private readonly WizardControl owner;

        internal WizardPageCollection(WizardControl owner)
        {
            this.owner = owner;
        }

        public new void Add(WizardPage page)
        {
            base.Add(page);
            owner.Attach(page);
        }
    }

    /// <summary>
    /// Hosts the pages. Navigation asked for while a page is being initialized is carried out once
    /// that initialization has finished, so a page may move the wizard on from its own Initialize.
    /// </summary>
    public class WizardControl : UserControl
    {
        private readonly Panel content = new Panel { Dock = DockStyle.Fill };
        private readonly Button backButton = new Button { Text = "< &Back", Width = 80 };
        private readonly Button nextButton = new Button { Text = "&Next >", Width = 80 };
        private readonly Button cancelButton = new Button { Text = "Cancel", Width = 80 };
        private readonly Stack<WizardPage> history = new Stack<WizardPage>();
        private bool initializing;
        private Action pending;

        public WizardControl()
        {
            Pages = new WizardPageCollection(this);
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, Width = 270, Padding = new Padding(0, 6, 0, 0) };
            flow.Controls.Add(backButton);
            flow.Controls.Add(nextButton);
            flow.Controls.Add(cancelButton);
            buttons.Controls.Add(flow);
            Controls.Add(content);
            Controls.Add(buttons);
            backButton.Click += (s, e) => PreviousPage();
            nextButton.Click += (s, e) => NextPage();
            cancelButton.Click += (s, e) => Cancel();
        }

        public WizardPageCollection Pages { get; }

        public WizardPage SelectedPage { get; private set; }

        /// <summary>Raised by Finish on a finish page.</summary>
        public event EventHandler Finished;

        public event EventHandler Cancelled;

        internal void Attach(WizardPage page)
        {
            page.Owner = this;
            page.Visible = false;
            content.Controls.Add(page);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (SelectedPage == null)
                RestartPages();
        }

        /// <summary>Shows the first page that is not suppressed and forgets the way back.</summary>
        public void RestartPages()
        {
            history.Clear();
            var first = Pages.Find(p => !p.Suppress);
            if (first != null)
                Show(first, null);
        }

        /// <summary>
        /// Commits the shown page (a cancelled commit stays on it), then shows nextPage, else the
        /// page's NextPage, else the next page in order that is not suppressed. On a finish page,
        /// or with no page left, the wizard finishes.
        /// </summary>
        public void NextPage(WizardPage nextPage = null, bool skipCommit = false)
        {
            if (Defer(() => NextPage(nextPage, skipCommit)))
                return;
            var current = SelectedPage;
            if (current == null)
                return;
            if (!skipCommit && !current.RaiseCommit())
                return;
            if (IsDisposed || SelectedPage != current)
                return;
            var target = nextPage ?? current.NextPage;
            if (target != null && target.Suppress && target != current)
                target = Following(target);
            if (target == null)
                target = Following(current);
            if (current.IsFinishPage || target == null)
            {
                Finished?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (target != current)
                history.Push(current);
            Show(target, current);
        }

        /// <summary>Rolls the shown page back and returns to the page that led to it.</summary>
        public void PreviousPage()
        {
            if (Defer(PreviousPage))
                return;
            if (SelectedPage == null || history.Count == 0 || !SelectedPage.RaiseRollback())
                return;
            Show(history.Pop(), SelectedPage);
        }

        public void Cancel()
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        private WizardPage Following(WizardPage page)
        {
            for (int i = Pages.IndexOf(page) + 1; i < Pages.Count; i++)
                if (!Pages[i].Suppress)
                    return Pages[i];
            return null;
        }

        private bool Defer(Action action)
        {
            if (!initializing)
                return false;
            pending = action;
            return true;
        }

        private void Show(WizardPage page, WizardPage previous)
        {
            if (previous != null && previous != page)
                previous.Visible = false;
            SelectedPage = page;
            page.Visible = true;
            initializing = true;
            try
            {
                page.RaiseInitialize(previous);
            }
            finally
            {
                initializing = false;
            }
            UpdateButtons(page);
            var next = pending;
            pending = null;
            next?.Invoke();
        }

        internal void UpdateButtons(WizardPage page)
        {
            if (page != SelectedPage)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateButtons(page)));
                return;
            }
            backButton.Enabled = page.AllowBack && history.Count > 0;
            nextButton.Enabled = page.AllowNext;
            nextButton.Text = page.IsFinishPage ? "&Finish" : "&Next >";
            cancelButton.Visible = page.ShowCancel;
            cancelButton.Enabled = page.AllowCancel;
        }
    }
}
