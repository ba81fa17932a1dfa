using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using SelsaFen;

namespace DalleZa {
    /// <summary>What FileCopy.Run does with one destination file that already exists.</summary>
    public enum ConflictChoice { Replace, Skip, Cancel }

    /// <summary>
    /// The file manager window: two panes side by side, the active one highlighted. Copy keeps the
    /// active pane's selection, and Paste copies it into the active pane's folder.
    /// </summary>
    public sealed class FileManagerForm : SurfaceForm {
        private readonly BrowserPane left, right;
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ActivityBar progress = new ActivityBar { Dock = DockStyle.Fill, Visible = false };
        private readonly ActionButton cancel = new ActionButton { Text = "Cancel", Dock = DockStyle.Fill, Enabled = false };
        private BrowserPane active;
        /// <summary>
        /// Starts empty, so a Paste before any Copy only shows the prompt to copy first.
        /// </summary>
        private string[] copied = new string[0];
        private CancellationTokenSource job;
        private bool closing;

        public FileManagerForm() {
            Text = "MB File Manager"; ClientSize = new Size(1200, 720); MinimumSize = new Size(900, 480); StartPosition = FormStartPosition.CenterScreen;
            // Both panes report back through the same callbacks, so there is one active pane, one
            // copied list and at most one running job for the whole window.
            left = new BrowserPane("Left", SetActive, Say, Copy, Paste);
            right = new BrowserPane("Right", SetActive, Say, Copy, Paste);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            root.Controls.Add(left, 0, 0); root.Controls.Add(right, 1, 0);
            var bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5 };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
            // Column layout: status takes the remaining width, then 180 px for progress and three
            // 90 px columns for Copy, Paste and Cancel.
            foreach (int i in Enumerable.Range(0, 3)) bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            var copy = new ActionButton { Text = "Copy", Dock = DockStyle.Fill };
            var paste = new ActionButton { Text = "Paste", Dock = DockStyle.Fill };
            bar.Controls.Add(status, 0, 0); bar.Controls.Add(progress, 1, 0);
            bar.Controls.Add(copy, 2, 0); bar.Controls.Add(paste, 3, 0); bar.Controls.Add(cancel, 4, 0);
            root.Controls.Add(bar, 0, 1); root.SetColumnSpan(bar, 2);
            Controls.Add(root);
            Theme.Apply(this); Theme.Accent(paste);
            copy.Click += (s, e) => Copy();
            paste.Click += (s, e) => Paste();
            // Cancel only signals the token. The job stops when the copy notices it, and Paste's
            // finally block then resets the buttons and the bar.
            cancel.Click += (s, e) => job?.Cancel();
            // Closing during a copy waits for it to stop, so no partial file is left behind, then closes.
            FormClosing += (s, e) => { if (job != null) { closing = true; job.Cancel(); e.Cancel = true; } };
            SetActive(left);
            Shown += async (s, e) => {
                // With no drives reported, both panes stay without a folder, and Paste refuses to
                // run until one is opened.
                var drive = DriveInfo.GetDrives().FirstOrDefault();
                if (drive != null) { await right.Open(drive.Name); await left.Open(drive.Name); }
            };
        }

        private void SetActive(BrowserPane pane) { active = pane; left.Highlight(pane == left); right.Highlight(pane == right); }
        private void Say(string message) { status.Text = message; }

        private void Copy() {
            // The selection is taken now. Paste uses this array, not whatever the pane has
            // selected later.
            copied = active.Selection();
            Say(copied.Length == 0 ? "Select files or folders to copy first." : copied.Length + " items to copy. Open the destination folder in a pane, then Paste.");
        }

        private async void Paste() {
            // Only one copy runs at a time. A second Paste while a job is set does nothing.
            if (job != null) return;
            if (copied.Length == 0 || active.Folder == null) { Say("Select Copy, then Paste into the destination folder."); return; }
            // The pane, folder and inputs are captured before the await. Switching panes or
            // pressing Copy during the job cannot change what is copied, where it goes, or which
            // pane is refreshed.
            var pane = active; string destination = pane.Folder; string[] inputs = copied;
            job = new CancellationTokenSource(); var token = job.Token;
            cancel.Enabled = true; progress.Value = 0; progress.Visible = true;
            // This Progress is created on the UI thread, so its callback runs there and may touch
            // the controls. The percent is for the current file only. For example, 3,000 of 12,000
            // bytes shows 25. Max(1, …) keeps a zero-length file from dividing by zero.
            var report = new Progress<CopyProgress>(p => {
                progress.Value = (int)Math.Min(100, 100 * p.FileBytes / Math.Max(1, p.FileLength));
                Say("Copying " + p.Path + " · " + p.Copied + " files copied");
            });
            try {
                // The copy runs on a worker. Each existing file is asked about on the UI thread.
                var result = await Task.Run(() => FileCopy.Run(inputs, destination, token,
                    target => (ConflictChoice)Invoke(new Func<ConflictChoice>(() => Ask(target))),
                    p => ((IProgress<CopyProgress>)report).Report(p)));
                // Reached only when Run returns normally. Cancellation and failures end up in the
                // catch below.
                await pane.Open(destination);
                Say(result.ToString());
                // At most 20 detail lines are shown, so a long list cannot produce an oversized
                // message box.
                if (result.Details.Count > 0) MessageBox.Show(this, string.Join(Environment.NewLine, result.Details.Take(20)), result.ToString());
            }
            catch (Exception ex) { Say("Cannot copy: " + ex.Message); }
            finally { job.Dispose(); job = null; cancel.Enabled = false; progress.Visible = false; if (closing) Close(); }
        }

        /// <summary>Asks about one existing file; closing the prompt cancels the copy.</summary>
        private ConflictChoice Ask(string target) {
            using (var prompt = new SurfaceForm { Text = "File already exists", ClientSize = new Size(560, 150), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false }) {
                // Stays Cancel unless a button's Click ran, which covers closing the prompt with
                // the title bar.
                var choice = ConflictChoice.Cancel;
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                // In a right-to-left flow the first button added is placed rightmost, so the row
                // reads Replace, Skip, Cancel from left to right.
                foreach (var option in new[] { ConflictChoice.Cancel, ConflictChoice.Skip, ConflictChoice.Replace }) {
                    // DialogResult makes every button close the modal prompt. Its Click handler
                    // has already set choice by then.
                    var button = new ActionButton { Text = option.ToString(), Size = new Size(96, 32), DialogResult = DialogResult.OK };
                    button.Click += (s, e) => choice = option;
                    buttons.Controls.Add(button);
                }
                prompt.Controls.Add(new Label { Text = target + "\n\nThis file already exists. Replace it, skip it, or cancel the copy?", Dock = DockStyle.Fill, Padding = new Padding(12) });
                prompt.Controls.Add(buttons);
                Theme.Apply(prompt); prompt.ShowDialog(this);
                return choice;
            }
        }

        /// <summary>
        /// Windows Forms and its modal dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread] static void Main() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FileManagerForm());
        }
    }
}
