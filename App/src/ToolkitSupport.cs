using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace AlleZa
{
    /// <summary>
    /// The toolkit's own folders. Base is the folder MELRORIA.exe runs from (the extracted ZIP),
    /// Engine holds the bundled tools and their notices, and Logs is made on first use.
    /// </summary>
    internal static class Paths
    {
        internal static string Base { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        internal static string Engine { get { return Path.Combine(Base, "engine"); } }
        internal static string Logs { get { return Directory.CreateDirectory(Path.Combine(Base, "logs")).FullName; } }
    }

    /// <summary>
    /// What About shows of this release: the day MELRORIA.exe was built, the recovery backend
    /// (engine\photorec_win.exe) and the SHA-256 that engine\ALLEZA-HASHES.sha256 pins for it.
    /// Backend stays empty until the file on disk matches the pinned hash.
    /// </summary>
    internal static class ReleaseIdentity
    {
        const string Engine = "photorec_win.exe";

        internal static string Build
        { get { return File.GetLastWriteTimeUtc(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd"); } }

        internal static string Marker
        {
            get
            {
                string list = Path.Combine(Paths.Engine, "ALLEZA-HASHES.sha256");
                // The same "hash *name" lines the About page reads.
                string line = File.Exists(list) ? File.ReadAllLines(list).FirstOrDefault(x => x.EndsWith(" *" + Engine) || x.EndsWith(" " + Engine)) : null;
                return line == null ? "Not listed" : line.Substring(0, line.IndexOf(' '));
            }
        }

        internal static string Backend
        {
            get
            {
                string file = Path.Combine(Paths.Engine, Engine);
                return File.Exists(file) && string.Equals(UpdateTrust.HashFile(file), Marker, StringComparison.OrdinalIgnoreCase) ? Engine : "";
            }
        }
    }

    /// <summary>
    /// Where a page's Back leads: the overview, or the page's own handler (a detail page that
    /// re-opens itself).
    /// </summary>
    internal enum PageBack { Overview, Custom }

    /// <summary>
    /// Wording switch of the Memory page. On, the hour cells of the trend graph are described as
    /// MemoryTrendGraph draws them: bright with a history record, muted with the live estimate.
    /// </summary>
    internal static class MemoryWording
    {
        internal static readonly bool RecordedHistory = true;
    }

    internal static class SaveLog
    {
        /// <summary>
        /// Writes a log file in the folder, made if missing, with no dialog; an existing file is
        /// replaced. Errors reach the caller.
        /// </summary>
        internal static string SaveSilently(string folder, string name, string text)
        {
            string path = Path.Combine(Directory.CreateDirectory(folder).FullName, name);
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }
    }

    /// <summary>
    /// The desktop shortcut to this MELRORIA.exe, written through the Windows Script Host.
    /// </summary>
    internal static class DesktopShortcut
    {
        static string Link
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MELRORIA.lnk"); } }

        internal static void Create()
        {
            string target = Assembly.GetExecutingAssembly().Location;
            Type type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) throw new IOException("Windows Script Host is not available, so no shortcut can be made.");
            object shell = Activator.CreateInstance(type), link = null;
            try
            {
                link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Link });
                Type kind = link.GetType();
                kind.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                kind.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                kind.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                kind.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "MELRORIA Universal Toolkit" });
                kind.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// At start, a shortcut already on the desktop is pointed at this copy again, so it follows
        /// a moved or updated toolkit. None is made, and a failure never stops the start.
        /// </summary>
        internal static void RefreshExisting()
        {
            try { if (File.Exists(Link)) Create(); } catch (Exception) { }
        }
    }

    internal static class UpdateApplier
    {
        /// <summary>
        /// Closes the main window through its usual guards, then starts this program again. A
        /// refused close (running work) leaves everything as it is.
        /// </summary>
        internal static void Restart()
        {
            Window main = Application.Current.MainWindow;
            bool closed = false;
            EventHandler done = (s, e) => closed = true;
            main.Closed += done;
            main.Close();
            main.Closed -= done;
            if (!closed) return;
            string exe = Assembly.GetExecutingAssembly().Location;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) }).Dispose();
        }
    }

    /// <summary>
    /// Moves an open tool page that shows as a window of its own, found by its navigation key, to
    /// the given bounds. Embedded pages and keys that no open page has are left alone.
    /// </summary>
    internal static class GotoWindow
    {
        internal static class SetWindowRect
        {
            internal static void SetValue<T>(string key, T value)
            {
                Rect bounds = (Rect)(object)value;
                foreach (Window window in Application.Current.Windows)
                {
                    var page = window as ToolkitPageWindow;
                    if (page == null || page.Embedded || page.NavigationKey != key) continue;
                    page.Left = bounds.Left; page.Top = bounds.Top; page.Width = bounds.Width; page.Height = bounds.Height;
                }
            }
        }
    }

    /// <summary>
    /// Keeps an element's tooltip equal to its text, so a long path cut off on screen can still be
    /// read in full.
    /// </summary>
    internal static class Watch
    {
        internal static void On(FrameworkElement element)
        {
            TextBox box = element as TextBox;
            Func<string> text = () => box != null ? box.Text : ((TextBlock)element).Text;
            Action update = () => element.ToolTip = string.IsNullOrEmpty(text()) ? null : text();
            if (box != null) box.TextChanged += (s, e) => update();
            else DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(element, (s, e) => update());
            update();
        }
    }
}
