using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SelsaFen;

namespace AlleZa
{
    /// <summary>
    /// The SMART / drive health report of one drive, as the SMART buttons show it: the summary in
    /// its severity colour, every reading with its status (most serious first) and the report's
    /// notes. It only shows the report; nothing is read or written here.
    /// </summary>
    internal sealed class NativeSmartView : SurfaceForm
    {
        internal NativeSmartView(SmartReport report)
        {
            Text = "SMART / Drive Health · MB Data Recovery"; Size = new Size(900, 680); MinimumSize = new Size(600, 440); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F); Padding = new Padding(16);
            var summary = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 10), Text = report.Summary + " · " + report.SeverityLabel + "\r\n" + report.Source + " · " + report.Model + " · Firmware " + report.Firmware + " · " + report.Transport + "\r\nTemperature " + report.Temperature + " · Power-on hours " + report.PowerOnHours + " · Wear " + report.Wear };
            var rows = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            foreach (var column in new[] { "Status", "Id", "Name", "Value", "Note" })
                rows.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = column == "Note" ? "Interpretation" : column, DataPropertyName = column, Width = column == "Note" ? 330 : column == "Name" ? 200 : 80 });
            var notes = new TextBox { Dock = DockStyle.Bottom, Height = 130, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = string.Join("\r\n", report.Notes.Concat(new[] { "SMART is a device-reported snapshot, not a surface scan or a guarantee of future reliability. Missing readings do not mean healthy." })) };
            var close = new ActionButton { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            // The Fill grid is added first so it is docked last and takes the space that is left.
            Controls.Add(rows); Controls.Add(summary); Controls.Add(notes); Controls.Add(close); CancelButton = close;
            RescueStyle.Apply(this);
            // Colours are set after Apply so the severity wins: the summary like the Disk Tools
            // summary line, each row in its own status colour.
            summary.ForeColor = report.Severity == HealthSeverity.Critical ? Color.Salmon : report.Severity == HealthSeverity.Caution ? Color.Gold : RescueStyle.Ink;
            rows.DataBindingComplete += (s, e) => { foreach (DataGridViewRow row in rows.Rows) row.DefaultCellStyle.ForeColor = ColorTranslator.FromHtml(((SmartRow)row.DataBoundItem).StatusColor); };
            rows.DataSource = report.Rows.OrderByDescending(x => x.Severity).ToList();
        }
    }
}
