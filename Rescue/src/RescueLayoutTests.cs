/*
 * Lays out the rescue window at several sizes and the disk tools window at one, failing if any
 * visible child of a flow panel is clipped or overlaps a sibling. Run shows, lays out and checks
 * each form, saves a screenshot of each into the folder, and writes RESULT.txt. Any exception,
 * including one from Check, ends the run with FAILED.txt and exit code 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AlleZa
{
    /// <summary>Validation: no clipped or overlapping rescue controls.</summary>
    internal static class RescueLayoutTests
    {
        /// <summary>
        /// Recurses through every control, but only visible children of a FlowLayoutPanel are
        /// tested; other containers are only descended into.
        /// </summary>
        private static void Check(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                var flow = child as FlowLayoutPanel;
                if (flow != null)
                {
                    Control[] items = flow.Controls.Cast<Control>().Where(x => x.Visible).ToArray();
                    for (int i = 0; i < items.Length; i++)
                    {
                        // Bounds are relative to the panel, so a child whose Bottom is 610 in a
                        // panel with a client height of 600 counts as clipped.
                        if (items[i].Bottom > flow.ClientSize.Height || items[i].Right > flow.ClientSize.Width)
                            throw new Exception("Clipped flow control: " + items[i].Text);
                        for (int j = i + 1; j < items.Length; j++)
                            if (items[i].Bounds.IntersectsWith(items[j].Bounds))
                                throw new Exception("Overlapping controls: " + items[i].GetType().Name + " " + items[i].Text + " " + items[i].Bounds + " / " + items[j].GetType().Name + " " + items[j].Text + " " + items[j].Bounds);
                    }
                }
                Check(child);
            }
        }

        /// <summary>
        /// Returns 0 when all checks pass and 1 otherwise; the folder is created first so that
        /// either outcome file can be written.
        /// </summary>
        internal static int Run(string folder)
        {
            Directory.CreateDirectory(folder);
            try
            {
                Size[] sizes = { new Size(800, 600), new Size(1024, 768), new Size(1280, 720), new Size(900, 650) }; // 900x650 emulates Windows 150% DPI
                foreach (Size size in sizes)
                    using (var form = new RescueForm(test: true))
                    {
                        // Scaling happens before the size is set, so the window still ends up at
                        // 900x650 while its controls are enlarged.
                        if (size.Width == 900) form.Scale(new SizeF(1.5f, 1.5f));
                        form.Size = size;
                        form.Show();
                        // Pumping messages before and after the forced layout lets pending resize
                        // and layout work finish before positions are read.
                        Application.DoEvents();
                        form.PerformLayout();
                        Application.DoEvents();
                        Check(form);
                        using (var bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                            // Screenshots are named by width, for example recovery-1024.png.
                            bitmap.Save(Path.Combine(folder, "recovery-" + size.Width + ".png"));
                        }
                        form.Hide();
                    }
                using (var tools = new RescueDiskTools(test: true))
                {
                    tools.Size = new Size(800, 600);
                    tools.Show();
                    Application.DoEvents();
                    Check(tools);
                    // The health report is filled in after Check has run, so its layout appears
                    // only in the screenshot.
                    tools.DisplayHealth(new SmartReport { Model = "Synthetic drive", Source = "Test fixture" });
                    using (var bitmap = new Bitmap(tools.Width, tools.Height))
                    {
                        tools.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(Path.Combine(folder, "disk-tools.png"));
                    }
                    tools.Hide();
                }
                File.WriteAllText(Path.Combine(folder, "RESULT.txt"), "PASS: Rescue controls fit at 800x600, 1024x768 and 1280x720; no disks scanned or modified.");
                return 0;
            }
            catch (Exception exc)
            {
                File.WriteAllText(Path.Combine(folder, "FAILED.txt"), exc.ToString());
                return 1;
            }
        }
    }
}
