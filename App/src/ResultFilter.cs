using System;
using System.Linq;

namespace AlleZa
{
    /// <summary>
    /// Which recovered files the results list shows: the Filters dialog's choices, the search box
    /// and the method list.
    /// </summary>
    internal sealed class ResultFilter
    {
        internal string Category = "All types", Health = "All health", Search = "", Method;
        internal double MinimumMiB;
        internal bool HideDuplicates;

        internal bool Shows(RecoveredFile file)
        {
            if (Category != "All types" && file.Category != Category) return false;
            if (Health == "Issues only" && !file.HasIssue) return false;
            if (Health == "Hide empty / damaged" && new[] { "Empty", "All zeros", "Possible damage", "Unreadable" }.Contains(file.ContentStatus)) return false;
            if (Health == "Structure checked" && file.Health != "Structure checked") return false;
            if (Health == "Not checked" && file.ContentStatus != "Not checked") return false;
            // 0 shows every size; 1.5 hides files under 1,572,864 bytes.
            if (file.Length < MinimumMiB * 1048576) return false;
            if (HideDuplicates && file.DuplicateOf != null) return false;
            if (Method != null && file.Method != Method) return false;
            // The search matches the name or the original location and ignores case.
            return string.IsNullOrWhiteSpace(Search) || (file.Name + " " + file.Location).IndexOf(Search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
