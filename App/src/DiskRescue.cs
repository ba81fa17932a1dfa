/*
 * Declares shared scan types: two small enums for check modes and health severity, a disposable
 * interface for random-access reads from an image of known length, and a constant help text that
 * describes the available scan options. Nothing here holds state or calls other code; these are
 * plain declarations used by other parts of the program.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace AlleZa {
    /// <summary>
    /// Values take 0, 1 and 2 in declaration order, so reordering them changes any integer that is
    /// stored or cast from this enum.
    /// </summary>
    public enum DiskCheckMode { CheckOnly, FixFilesystem, RecoverBadClusters }
    /// <summary>
    /// None is 0, so it is the value of any HealthSeverity field that has not been assigned.
    /// </summary>
    public enum HealthSeverity { None, Caution, Critical }

    /// <summary>
    /// Reads are addressed by absolute offset and count, so callers can fetch any range without
    /// seeking first; Dispose comes from IDisposable.
    /// </summary>
    internal interface IImageInput : IDisposable { long Length { get; } byte[] Read(long offset, int count); }
    public static class ScanOptions {
        /// <summary>
        /// Because this is a const, its text is copied into each calling assembly when that
        /// assembly is compiled, so edits only appear after those assemblies are rebuilt; sections
        /// are separated by blank CRLF lines.
        /// </summary>
        public const string Guide =
"STANDARD SCAN - default\r\n" +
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
