/*
 * Lets a window run either as an ordinary dialog or as a page inside a host window, depending on
 * static hooks that may be set. ShowDialog, ShowPageAsync, DialogResult and Close use normal
 * Window behaviour when the hooks or Embedded are unset. When embedded, TryClosePage runs the
 * closing steps by hand, and Finished keeps them from running twice.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace AlleZa
{
    // Shows utility windows as pages inside a shared host window.
    // Without a host, they open as ordinary dialogs.
    public class ToolkitPageWindow : Window
    {
        internal static Func<ToolkitPageWindow, bool?> Present;
        internal static Func<ToolkitPageWindow, Task<bool?>> PresentAsync;
        internal string NavigationKey;
        internal Func<bool> WorkRunning;
        internal static Func<ToolkitPageWindow, bool, bool> AllowOperation;
        internal Func<bool> ExclusiveWork;
        internal bool Embedded;
        internal bool Finished;
        internal Window HostWindow;
        internal Action EndPresentation;
        private bool? result;
        private bool closedEventRaised;

        internal bool HasWork
        { get { return WorkRunning != null && WorkRunning(); } }
        internal bool HasExclusiveWork
        { get { return ExclusiveWork != null && ExclusiveWork(); } }
        internal bool CanStartOperation(bool exclusive = false)
        {
            return AllowOperation == null || AllowOperation(this, exclusive);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Once the page is finished, Closing handlers are not raised, so they can no longer
            // cancel a close.
            if (!Finished) base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Ensures Closed is raised only once, whether TryClosePage or the real window close
            // comes first.
            if (closedEventRaised) return;
            closedEventRaised = true;
            Finished = true;
            base.OnClosed(e);
        }

        public Window DialogOwner { get { return OwnerFor(this); } }
        public static Window OwnerFor(Window view)
        {
            ToolkitPageWindow page = view as ToolkitPageWindow;
            return page != null && page.Embedded ? page.HostWindow : view;
        }

        /// <summary>
        /// These members hide the Window ones rather than override them, so a call through a
        /// Window-typed reference skips the hooks.
        /// </summary>
        public new bool? ShowDialog()
        {
            return Present != null ? Present(this) : base.ShowDialog();
        }

        public Task<bool?> ShowPageAsync(ToolkitPageWindow parent = null, string key = null)
        {
            // Uses an explicit key first, then the parent's key, and otherwise keeps the page's
            // own key.
            NavigationKey = key ?? (parent == null ? NavigationKey : parent.NavigationKey);
            return PresentAsync != null ? PresentAsync(this)
                : Task.FromResult(ShowDialog());
        }

        public new bool? DialogResult
        {
            get { return Embedded ? result : base.DialogResult; }
            set
            {
                if (!Embedded) { base.DialogResult = value; return; }
                result = value;
                Close();
            }
        }

        public new void Close()
        {
            if (Finished) return;
            if (Embedded) TryClosePage();
            else base.Close();
        }

        internal bool TryClosePage()
        {
            if (Finished) return true;
            // Runs the Closing and Closed steps a real window would, then ends the host's
            // presentation. If Closing is cancelled, the page stays open and this returns false.
            CancelEventArgs e = new CancelEventArgs();
            OnClosing(e);
            if (e.Cancel) return false;
            Finished = true;
            OnClosed(EventArgs.Empty);
            if (EndPresentation != null) EndPresentation();
            return true;
        }

        internal void ReleasePresentation()
        {
            EndPresentation = null; Embedded = false; Owner = null;
            // A finished embedded page never closed its real window, so it is closed now; Finished
            // skips Closing, and the guard stops Closed from firing again.
            if (Finished) base.Close();
        }

        internal void StartPage()
        {
            if (Finished) return;
            // Raises Loaded by hand. ContentRendered follows only if no Loaded handler finished
            // the page.
            RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent, this));
            if (!Finished) OnContentRendered(EventArgs.Empty);
        }
    }
}
