/*
 * Grid row for a scanned folder or file: Size and Share format the raw numbers, and Count shows a
 * dash whenever no SpaceFolder is attached.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using WpfGrid = System.Windows.Controls.DataGrid;

namespace AlleZa;

public sealed class SpaceRow
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "";
    public long Bytes { get; set; }
    public long Files { get; set; }
    public double Percent { get; set; }
    public SpaceFolder? Folder;
    public string Size => DiskSpaceScan.Size(Bytes);
    public string Share => Percent.ToString("N1") + "%";
    public string Count => Folder == null ? "—" : Files.ToString("N0");
}
