/*
 * Holds one drive's SMART health reading and turns it into labels and a plain-text report.
 * SmartRow carries one attribute's readings as strings plus a severity, and derives a status word
 * and a hex display color from it. SmartReport gathers the device identity, headline readings,
 * rows and notes, and rolls them into one severity that drives both its label and its summary.
 * ReportText reads those derived properties fresh on each call, so fields and rows can be filled
 * in any order beforehand.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsTextBox = System.Windows.Forms.TextBox;
using WinFormsButton = System.Windows.Forms.Button;
using WinFormsLabel = System.Windows.Forms.Label;
using WinFormsTimer = System.Windows.Forms.Timer;
using WinFormsComboBox = System.Windows.Forms.ComboBox;
using WinFormsCheckBox = System.Windows.Forms.CheckBox;
using WinFormsNumericUpDown = System.Windows.Forms.NumericUpDown;
using WinFormsTabControl = System.Windows.Forms.TabControl;
using WinFormsTabPage = System.Windows.Forms.TabPage;
using WinFormMessageBox = System.Windows.Forms.MessageBox;
using WinFormMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormDialogResult = System.Windows.Forms.DialogResult;
using WinFormsDataGridView = System.Windows.Forms.DataGridView;
using WinFormDataGridViewTriState = System.Windows.Forms.DataGridViewTriState;
using WinFormAnchorStyles = System.Windows.Forms.AnchorStyles;
using WinFormRightToLeft = System.Windows.Forms.RightToLeft;

namespace AlleZa
{
    public sealed class SmartRow
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Current { get; set; }
        public string Worst { get; set; }
        public string Threshold { get; set; }
        public string Note { get; set; }
        public HealthSeverity Severity { get; set; }
        /// <summary>
        /// When Severity is neither Caution nor Critical, this tells a row judged fine ("OK") apart
        /// from one shown only for information ("Info").
        /// </summary>
        public bool Assessed { get; set; }
        public string Status { get { return Severity == HealthSeverity.Critical ? "Error" : Severity == HealthSeverity.Caution ? "Warning" : Assessed ? "OK" : "Info"; } }
        /// <summary>
        /// Uses the same precedence as Status, so each status word always pairs with one color.
        /// </summary>
        public string StatusColor { get { return Severity == HealthSeverity.Critical ? "#FFABAB" : Severity == HealthSeverity.Caution ? "#F9D18A" : Assessed ? "#54D6B1" : "#A8BED3"; } }
    }

    public sealed class SmartReport
    {
        public string Source;
        public string Identity;
        public string Model;
        public string Serial;
        public string Firmware;
        public string Transport = "Unknown";
        public string Protocol = "Unavailable";
        public DateTime ReadUtc = DateTime.UtcNow;
        /// <summary>
        /// Null means no failure prediction was obtained, and Summary words that case differently
        /// from false; only true forces Critical.
        /// </summary>
        public bool? FailurePredicted;
        public bool Nvme;
        /// <summary>
        /// Lifts the report to Caution even when no row does, but cannot lower a Critical result.
        /// </summary>
        public bool Warning;
        public string Temperature = "Not reported";
        public string PowerOnHours = "Not reported";
        public string Wear = "Not reported";
        public List<SmartRow> Rows = new List<SmartRow>();
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Checks in order: predicted failure, any Critical row, then this flag or any Caution row.
        /// For example, FailurePredicted false, Warning false and one Caution row gives Caution.
        /// </summary>
        public HealthSeverity Severity { get { return FailurePredicted == true ? HealthSeverity.Critical : Rows.Any(x => x.Severity == HealthSeverity.Critical) ? HealthSeverity.Critical : Warning || Rows.Any(x => x.Severity == HealthSeverity.Caution) ? HealthSeverity.Caution : HealthSeverity.None; } }
        public string SeverityLabel { get { return Severity == HealthSeverity.Critical ? "Serious issues" : Severity == HealthSeverity.Caution ? "Caution" : "No flagged indicators"; } }
        /// <summary>
        /// Only a None severity gets finer wording: a null prediction with no rows means nothing
        /// was read, a null prediction with rows means partial data, and a non-null prediction
        /// means no failure was reported. Caution and Critical both give "Attention needed".
        /// </summary>
        public string Summary { get { return Severity == HealthSeverity.None ? (FailurePredicted == null && Rows.Count == 0 ? "SMART unavailable" : FailurePredicted == null ? "Partial health information" : "No failure warning reported") : "Attention needed"; } }
        public string ReportText()
        {
            var sb=new StringBuilder("MBUT SMART / drive health\r\n");
            // The round-trip "o" format keeps the full UTC timestamp.
            sb.AppendLine("Read UTC: "+ReadUtc.ToString("o"));
            sb.AppendLine("Device: "+Source);sb.AppendLine("Identity: "+Identity);sb.AppendLine("Model: "+Model);sb.AppendLine("Serial: "+Serial);sb.AppendLine("Firmware: "+Firmware);
            sb.AppendLine("Transport: "+Transport);sb.AppendLine("Provider: "+Protocol);sb.AppendLine("Summary: "+Summary);
            sb.AppendLine("Temperature: "+Temperature);sb.AppendLine("Power-on hours: "+PowerOnHours);sb.AppendLine("Wear: "+Wear);sb.AppendLine();
            sb.AppendLine("Warning level: "+SeverityLabel);
            // Writes one pipe-separated line per row in list order; null fields print as empty
            // text because string concatenation treats null as empty.
            foreach(var r in Rows)sb.AppendLine(r.Id+" | "+r.Status+" | "+r.Name+" | "+r.Value+" | Current="+r.Current+" Worst="+r.Worst+" Threshold="+r.Threshold+" | "+r.Note);
            sb.AppendLine();foreach(var n in Notes)sb.AppendLine(n);
            // These caveats close every report, whatever was read.
            sb.AppendLine("SMART is a device-reported snapshot, not a surface scan or guarantee of future reliability. Missing readings do not mean healthy. Known read errors still matter even when no SMART warning is reported.");
            sb.AppendLine("ATA attribute labels are common conventions; vendor definitions and raw encodings vary. No universal ATA SSD life percentage is inferred.");
            return sb.ToString();
        }
    }
}
