/*
 * Holds the help text that explains the scan choices to the user. Its only member is a
 * compile-time constant string, so callers read it directly and nothing needs setting up first.
 */
namespace AlleZa
{
    /// <summary>
    /// Static and stateless, so the guide can be shown from anywhere without creating an instance.
    /// </summary>
    public static class ScanOptions
    {
        /// <summary>
        /// Each line ends with CRLF, the line break Windows Forms text boxes expect, and sections
        /// are divided by a blank line made of two CRLF pairs. The sections run in order: Standard,
        /// Thorough and Content scans, then progress and time left, then where recovered files are
        /// stored. Because it is const, the concatenation becomes one string at compile time and is
        /// copied into every assembly that uses it, so callers in other assemblies must be rebuilt
        /// to see edited text.
        /// </summary>
        public const string Guide = "STANDARD SCAN - default\r\n" +
            "1. Detects recognised filesystems and searches their file records, including deleted records where supported. Uses surviving names, folders and allocation information when available.\r\n" +
            "2. Runs a whole-source content/signature search for photos, videos, documents and other selected types.\r\n\r\n" +
            "THOROUGH SCAN - most recovery checks\r\n" +
            "Includes everything in Standard, plus a whole-source search for lost filesystems; additional content and orphaned-record checks; video-index/fragment reconstruction; old SD-card layout and allocation-table recovery; and archive/document salvage where supported. Usually takes longest. Useful after formatting or when Standard misses files.\r\n\r\n" +
            "CONTENT SCAN - fewer checks\r\n" +
            "Runs only the whole-source content/signature search. Skips MBUT's file-record, lost-filesystem and reconstruction searches. Original names and folders are usually unavailable. It often takes less time, but it is not a quick directory scan: it still reads the whole source.\r\n\r\n" +
            "PROGRESS AND TIME LEFT\r\n" +
            "The percentage measures the current pass, using source positions or records examined. It resets when the next pass starts. It is not an overall completion percentage: the amount of later reconstruction work is not known in advance.\r\n" +
            "Time left is an estimate for the current pass, based on recent measured progress. It appears once enough progress is available and is hidden if updates stop. Reconstruction steps without a measurable total show Working instead of a made-up percentage. Damaged sectors, large files and extra passes can extend the scan.\r\n\r\n" +
            "All options scan read-only and store recovered files in your workspace. When scanning ends, use Open recovered files to access them directly. Copy selected to another folder is optional and uses additional space; it leaves the workspace files in place. Finding a file does not guarantee its contents are intact.";
    }
}
