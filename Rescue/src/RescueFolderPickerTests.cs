/*
 * Runs a scripted self-test of a folder picker form against a new fixture directory under the
 * output folder, pumping the Windows Forms message loop so the picker's asynchronous navigation
 * can finish. Run builds the fixture, then checks directory listing, rejection of invalid paths,
 * recovery afterwards, folder creation with its pre-creation callback, button layout, and the
 * select and cancel outcomes, saving a screenshot along the way. Any failed check throws, and the
 * single catch turns that into FAILED.txt and exit code 1, while reaching the end writes
 * RESULT.txt and returns 0.
 */
namespace AlleZa
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    internal static class RescueFolderPickerTests
    {
        /// <summary>
        /// Polls every 5 ms and calls DoEvents so UI-thread work keeps running while waiting, and
        /// gives up with an exception after 15 seconds; GetAwaiter().GetResult() rethrows a faulted
        /// task's own exception instead of an AggregateException.
        /// </summary>
        static T Wait<T>(Task<T> task)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!task.IsCompleted && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            if (!task.IsCompleted) throw new Exception("Picker operation timed out");
            return task.GetAwaiter().GetResult();
        }

        static void Check(bool ok, string reason)
        {
            if (!ok) throw new Exception(reason);
        }

        internal static int Run(string output)
        {
            Directory.CreateDirectory(output);
            try
            {
                // A GUID-named fixture ("N" gives 32 hex digits without hyphens) keeps each run
                // apart from folders left by earlier runs in the same output directory.
                var root = Path.Combine(Path.GetFullPath(output), "fixture-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(root, "Documents"));
                Directory.CreateDirectory(Path.Combine(root, "Photos"));
                // The file exists so the listing can prove files are excluded, and so the end of
                // the run can confirm browsing never rewrote it.
                File.WriteAllText(Path.Combine(root, "unchanged.txt"), "Read-only browse fixture");

                using (var picker = new RescueFolderPicker("Choose workspace", "", _ => { }))
                {
                    picker.Show();
                    Application.DoEvents();
                    Check(Wait(picker.Navigate(root)), "Initial filesystem navigation failed");
                    // Single() throws unless the form holds exactly one ListBox anywhere in its
                    // control tree, which fails the run.
                    var listBox = All(picker).OfType<ListBox>().Single();
                    // The fixture has exactly two subdirectories, Documents and Photos, so a count
                    // of 2 without the text file means only directories were listed.
                    Check(listBox.Items.Count == 2 && !listBox.Items.Contains("unchanged.txt"),
                        "Picker should list only directories");

                    // Empty folders are valid selection targets even though they contain no children.
                    Check(Wait(picker.Navigate(Path.Combine(root, "Documents"))), "Empty folder cannot be opened");
                    Check(listBox.Items.Count == 0,
                        "Empty folder retained stale entries");

                    // A rejected navigation returns false, and SelectedPath must stay null because
                    // navigating alone never commits a choice.
                    Check(!Wait(picker.Navigate(Path.Combine(root, "Missing"))),
                        "Nonexistent path accepted");
                    Check(picker.SelectedPath == null,
                        "Navigation committed a selection");

                    // Relative paths and network paths are outside the accepted local filesystem scope.
                    Check(!Wait(picker.Navigate("relative")), "Relative path accepted");
                    Check(!Wait(picker.Navigate(@"\\server\share")), "Network path accepted");
                    // The picker must still accept a valid folder after the rejected paths above.
                    Check(Wait(picker.Navigate(root)), "Picker did not recover after invalid path");

                    var safetyBlocked = false;
                    // The callback throws before any directory is made, so the IOException must
                    // propagate and the blocked folder must not exist afterwards.
                    try { RescueFolderPicker.NewFolder(root, "blocked", _ => { throw new IOException("Unsafe destination"); }); }
                    catch (IOException) { safetyBlocked = true; }
                    Check(safetyBlocked && !Directory.Exists(Path.Combine(root, "blocked")),
                        "Destination check must precede creation");

                    // Each of these names is either a relative step or contains a separator, and
                    // each must be refused with an IOException.
                    foreach (var badName in new[] { "..", "bad/name", @"bad\name", "." })
                    {
                        var blocked = false;
                        try { RescueFolderPicker.NewFolder(root, badName, _ => { }); }
                        catch (IOException) { blocked = true; }
                        Check(blocked, "Invalid folder name accepted: " + badName);
                    }
                    // The callback receives the parent folder, and the return value is the full
                    // path of the new directory.
                    var created = RescueFolderPicker.NewFolder(root, "New workspace", path =>
                    {
                        Check(path == root, "Wrong creation parent");
                    });
                    Check(Directory.Exists(created), "New folder missing");
                    // Navigating to the same folder again reloads the list so the new folder
                    // appears.
                    Check(Wait(picker.Navigate(root)), "Refresh after creation failed");
                    Check(listBox.Items.Contains("New workspace"), "New folder absent");

                    // After shrinking to 640x520 and forcing layout, each button's Bounds, which
                    // are in its parent's coordinates, must fit inside that parent's client area.
                    picker.Size = new Size(640, 520);
                    picker.PerformLayout();
                    Application.DoEvents();
                    foreach (var button in All(picker).OfType<Button>())
                    {
                        var bounds = button.Parent.ClientRectangle;
                        Check(bounds.Contains(button.Bounds),
                            "Button clipped: " + button.Text + " " + button.Bounds + " / " + button.Parent.ClientRectangle);
                    }
                    using (var screenshot = new Bitmap(picker.Width, picker.Height))
                    {
                        picker.DrawToBitmap(screenshot, new Rectangle(Point.Empty, screenshot.Size));
                        screenshot.Save(Path.Combine(output, "folder-picker.png"));
                    }

                    var selectButton = All(picker).OfType<Button>().Single(b => b.Text == "Use this folder");
                    selectButton.PerformClick();
                    // Waits until the form is disposed, reports OK, or 15 seconds pass; the check
                    // then requires OK and the current folder, root, as the selection.
                    var deadline = DateTime.UtcNow.AddSeconds(15);
                    while (!picker.IsDisposed && picker.DialogResult != DialogResult.OK && DateTime.UtcNow < deadline)
                    {
                        Application.DoEvents();
                        Thread.Sleep(5);
                    }
                    Check(picker.SelectedPath == root && picker.DialogResult == DialogResult.OK,
                        "Select did not return current folder");
                }

                // With a null callback, clicking the form's CancelButton must leave SelectedPath
                // null, as it was before showing.
                using (var canceling = new RescueFolderPicker("Choose workspace", "", null))
                {
                    Check(canceling.SelectedPath == null, "Cancel starts selected");
                    canceling.Show();
                    Application.DoEvents();
                    canceling.CancelButton.PerformClick();
                    Check(canceling.SelectedPath == null, "Cancel changed destination");
                }
                Check(File.ReadAllText(Path.Combine(root, "unchanged.txt")) == "Read-only browse fixture",
                    "Browsing changed a file");

                File.WriteAllText(Path.Combine(output, "RESULT.txt"),
                    "PASS: filesystem navigation, selection, cancellation, invalid paths, recovery, " +
                    "creation validation and compact layout.");
                return 0;
            }
            catch (Exception ex)
            {
                // Every exception, including fixture setup errors, lands here, and ToString keeps
                // the message and stack trace.
                File.WriteAllText(Path.Combine(output, "FAILED.txt"), ex.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Lazily walks the whole control tree depth first, yielding each child before that child's
        /// own descendants.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var nested in All(child)) yield return nested;
            }
        }
    }
}
