/*
 * Walks a folder tree using a stack of pending folders and reads each folder's entries through
 * SpaceNative. On Windows that means Win32 find calls, and on Unix .NET directory enumeration. It
 * counts file bytes per folder and keeps the largest files in a bounded sorted set, while linked
 * or mounted folders are recorded but not entered. After the walk, totals roll up from children
 * into parents in reverse discovery order, so each folder ends with its whole subtree's bytes,
 * files and subfolder count. A failing folder is recorded and skipped, and cancellation stops the
 * walk but still returns the rolled-up partial result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AlleZa;

/// <summary>
/// Node of the scan tree; Bytes and Files start as the folder's own direct files and become subtree
/// totals after the roll-up in Scan, while Folders is filled only by that roll-up.
/// </summary>
public sealed class SpaceFolder
{
    public string Name;
    public SpaceFolder? Parent;
    public long Bytes, Files, Folders;
    /// <summary>
    /// Incomplete starts true and is cleared only when a folder's listing finishes without error,
    /// so a failed or cancelled folder, and through the roll-up each of its ancestors, stays
    /// marked.
    /// </summary>
    public bool Skipped, Incomplete = true;
    public readonly List<SpaceFolder> Children = new();
    /// <summary>
    /// Rebuilt by recursion up the Parent chain on every call; the root's Name holds the whole
    /// normalized path.
    /// </summary>
    public string FullPath => Parent == null ? Name : Path.Combine(Parent.FullPath, Name);
}

public sealed class SpaceFile
{
    public string Path = "";
    public long Bytes;
}

public sealed class SpaceProgress
{
    public string Path = "";
    public long Files, Folders, Bytes;
}

public sealed class SpaceResult
{
    public SpaceFolder Root = null!;
    public List<SpaceFile> LargestFiles = new();
    public readonly List<string> Issues = new();
    public long Errors, SkippedFolders;
    public bool Cancelled;
    public TimeSpan Elapsed;

    /// <summary>
    /// Counts every error but keeps text only for the first 100, so a tree full of denied folders
    /// cannot grow the list without bound.
    /// </summary>
    internal void Issue(string path, Exception ex)
    {
        Errors++;
        if (Issues.Count < 100)
            Issues.Add($"{path}: {ex.Message}");
    }
}

public sealed class SpaceListing
{
    public List<SpaceFile> Files = new();
    public long TotalFiles;
    public string? Error;
}

/// <summary>
/// Holds at most limit files, ordered smallest first so the smallest can be dropped cheaply when a
/// bigger one arrives.
/// </summary>
internal sealed class SpaceTopFiles
{
    private readonly int limit;
    private readonly SortedSet<SpaceFile> items = new(new Order());

    public SpaceTopFiles(int count) => limit = count;

    public void Add(string path, long bytes)
    {
        // When full, a file strictly smaller than the current minimum is skipped without
        // allocating; an equal size still goes in and the path order decides which one is removed.
        if (items.Count == limit && bytes < items.Min!.Bytes)
            return;
        items.Add(new SpaceFile { Path = path, Bytes = bytes });
        // Example with limit 2 holding 5 and 9 bytes: adding 7 makes three items, then 5 is
        // removed, leaving 7 and 9.
        if (items.Count > limit)
            items.Remove(items.Min!);
    }

    public List<SpaceFile> Get() => items.Reverse().ToList();

    private sealed class Order : IComparer<SpaceFile>
    {
        public int Compare(SpaceFile? a, SpaceFile? b)
        {
            var result = a!.Bytes.CompareTo(b!.Bytes);
            // Ties on size fall back to ordinal path order, so different files of equal size are
            // all kept, while the same path with the same size is stored once.
            return result == 0 ? StringComparer.Ordinal.Compare(a.Path, b.Path) : result;
        }
    }
}

public static class DiskSpaceScan
{
    public const int LargestFileLimit = 200;
    public const int FolderFileLimit = 1000;

    public static SpaceResult Scan(string path, CancellationToken token, Action<SpaceProgress>? progress)
    {
        path = Normalize(path);
        var attributes = SpaceNative.Attributes(path);
        if ((attributes & SpaceNative.Directory) == 0)
            throw new IOException("Choose a folder or drive to scan.");
        if ((attributes & SpaceNative.ReparsePoint) != 0)
            throw new IOException("Choose the original folder, rather than a folder link or mounted folder.");

        var result = new SpaceResult { Root = new SpaceFolder { Name = path } };
        var folders = new List<SpaceFolder> { result.Root };
        var pending = new Stack<SpaceFolder>();
        pending.Push(result.Root);
        var topFiles = new SpaceTopFiles(LargestFileLimit);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Starting at -250 makes the first entry look 250 ms past the last report, so the first
        // progress call happens at once instead of after 200 ms.
        var lastProgress = -250L;
        long files = 0, bytes = 0;
        try
        {
            while (pending.Count > 0)
            {
                // Checked before each folder and each entry; cancellation escapes to the outer
                // catch and leaves the current folder Incomplete.
                token.ThrowIfCancellationRequested();
                var folder = pending.Pop();
                var current = folder.FullPath;
                try
                {
                    foreach (var item in SpaceNative.Entries(current))
                    {
                        token.ThrowIfCancellationRequested();
                        if (item.IsDirectory)
                        {
                            var child = new SpaceFolder
                            {
                                Name = item.Name,
                                Parent = folder,
                                Skipped = item.IsReparse
                            };
                            folder.Children.Add(child);
                            // folders keeps discovery order, so every child sits after its parent;
                            // the reverse roll-up below depends on that.
                            folders.Add(child);
                            // Reparse folders stay in the tree and in the counts but are never
                            // pushed, so links and mount points are not followed.
                            if (child.Skipped)
                                result.SkippedFolders++;
                            else
                                pending.Push(child);
                        }
                        else
                        {
                            folder.Bytes += item.Bytes;
                            folder.Files++;
                            files++;
                            bytes += item.Bytes;
                            topFiles.Add(Path.Combine(current, item.Name), item.Bytes);
                        }
                        // Throttled to one report per 200 ms, raised on the scanning thread;
                        // Folders subtracts one to leave out the root.
                        if (progress != null && clock.ElapsedMilliseconds - lastProgress >= 200)
                        {
                            lastProgress = clock.ElapsedMilliseconds;
                            progress(new SpaceProgress { Path = current, Files = files, Folders = folders.Count - 1, Bytes = bytes });
                        }
                    }
                    // Reached only when enumeration ran to its end; an exception mid-listing keeps
                    // the files already counted but leaves the folder Incomplete.
                    folder.Incomplete = false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
                {
                    result.Issue(current, ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
            result.Cancelled = true;
        }
        // Going from last to first visits each child before its parent, so a folder already holds
        // its subtree's totals when it is added into its own parent. Example with root, A and A/B
        // owning 1, 2 and 4 bytes: B makes A 6 bytes with 1 folder, then A makes root 7 bytes with
        // 2 folders. Index 0 is the root, which has no parent.
        for (var i = folders.Count - 1; i > 0; i--)
        {
            var child = folders[i];
            var parent = child.Parent!;
            parent.Bytes += child.Bytes;
            parent.Files += child.Files;
            parent.Folders += child.Folders + 1;
            parent.Incomplete |= child.Incomplete;
        }
        result.LargestFiles = topFiles.Get();
        result.Elapsed = clock.Elapsed;
        return result;
    }

    /// <summary>
    /// Lists the largest files directly inside one folder, skipping subfolders, while TotalFiles
    /// counts every file seen; on error, whatever was gathered before it is returned along with
    /// Error.
    /// </summary>
    public static SpaceListing ListFiles(string path, CancellationToken token)
    {
        var result = new SpaceListing();
        var top = new SpaceTopFiles(FolderFileLimit);
        try
        {
            // The folder may have changed since the scan, so a link found now is refused.
            if ((SpaceNative.Attributes(path) & SpaceNative.ReparsePoint) != 0)
                throw new IOException("This folder is now a link. Scan its original location instead.");
            foreach (var item in SpaceNative.Entries(path))
            {
                token.ThrowIfCancellationRequested();
                if (item.IsDirectory)
                    continue;
                result.TotalFiles++;
                top.Add(Path.Combine(path, item.Name), item.Bytes);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            result.Error = ex.Message;
        }
        result.Files = top.Get();
        return result;
    }

    /// <summary>
    /// Accepts only drive paths such as C:\, paths starting with two backslashes, or on Unix paths
    /// starting with a slash. Relative forms like C:foo fail the length and separator check. The
    /// result is a full path with trailing separators trimmed except on a drive root, so C:\Users\
    /// becomes C:\Users while C:\ stays.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new IOException("Choose a drive or folder to scan.");
        path = path.Trim();
        if (!path.StartsWith(@"\\") && !(SpaceNative.Portable && path.StartsWith("/")))
        {
            if (path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' || (path[2] != '\\' && path[2] != '/'))
                throw new IOException(@"Enter a full folder path, such as C:\ or C:\Users.");
        }
        if (path.StartsWith(@"\\?\") || path.StartsWith(@"\\.\"))
            throw new IOException(@"Use a normal drive or network folder path.");
        var full = SpaceNative.FullPath(path);
        return full.Length == 3 && full[1] == ':' ? full : full.TrimEnd('\\', '/');
    }

    /// <summary>
    /// Divides by 1024 until under 1024 or at PiB; bytes show no decimals and larger units one, so
    /// 1536 gives 1.5 KiB.
    /// </summary>
    public static string Size(long value)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB", "PiB"];
        double number = value;
        var unit = 0;
        while (number >= 1024 && unit < units.Length - 1)
        {
            number /= 1024;
            unit++;
        }
        return number.ToString(unit == 0 ? "N0" : "N1") + " " + units[unit];
    }
}

/// <summary>
/// Wraps the Win32 find and attribute calls, with a Unix branch that yields the same Entry values
/// from .NET file calls.
/// </summary>
internal static class SpaceNative
{
    public const uint Directory = 0x10;
    public const uint ReparsePoint = 0x400;
    /// <summary>
    /// Off Windows the same listing comes from .NET's own file calls, whose attribute values are
    /// the Windows ones.
    /// </summary>
    public static bool Portable => Environment.OSVersion.Platform == PlatformID.Unix;

    /// <summary>
    /// Sequential Unicode layout of the Win32 find record; High and Low are the two halves of the
    /// file size, and Name is a fixed 260-character field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FindData
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint High, Low, Reserved0, Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string Alternate;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstFileW(string path, out FindData data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextFileW(nint handle, out FindData data);
    [DllImport("kernel32.dll")]
    private static extern bool FindClose(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFileAttributesW(string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFullPathNameW(string path, uint length, StringBuilder buffer, nint last);

    /// <summary>
    /// Adds the long-path prefix so calls are not held to the classic length limit; a UNC path
    /// \\server\share becomes \\?\UNC\server\share. The prefix needs a full path, as Normalize
    /// produces.
    /// </summary>
    private static string Extended(string path) => path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;

    public static string FullPath(string path)
    {
        if (Portable)
            return Path.GetFullPath(path);
        // A zero result means failure with the last error set, and a result at or above the
        // capacity means the path did not fit.
        var buffer = new StringBuilder(32768);
        var length = GetFullPathNameW(path, (uint)buffer.Capacity, buffer, IntPtr.Zero);
        if (length == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if (length >= buffer.Capacity)
            throw new PathTooLongException("This path exceeds the Windows path limit.");
        return buffer.ToString();
    }

    public static uint Attributes(string path)
    {
        if (Portable)
            return (uint)File.GetAttributes(path);
        // uint.MaxValue is the invalid-attributes result, with the cause in the last error.
        var result = GetFileAttributesW(Extended(path));
        if (result == uint.MaxValue)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return result;
    }

    public static IEnumerable<Entry> Entries(string path)
    {
        const nint invalid = -1;
        if (Portable)
        {
            foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos())
                yield return new Entry { Name = info.Name, Bytes = info is FileInfo file ? file.Length : 0, IsDirectory = info is DirectoryInfo, IsReparse = (info.Attributes & FileAttributes.ReparsePoint) != 0 };
            yield break;
        }
        // Appending \* makes the search return every entry in the folder.
        var handle = FindFirstFileW(Extended(path.TrimEnd('\\') + @"\*"), out var data);
        if (handle == invalid)
        {
            var error = Marshal.GetLastWin32Error();
            // Error 2 is file not found, which here means an empty listing rather than a failure.
            if (error == 2)
                yield break;
            throw new Win32Exception(error);
        }
        try
        {
            do
            {
                // continue in a do-while jumps to the condition, so FindNextFileW still advances.
                if (data.Name == "." || data.Name == "..")
                    continue;
                // The size is rebuilt by shifting High 32 bits left and joining Low.
                yield return new Entry
                {
                    Name = data.Name,
                    Bytes = ((long)data.High << 32) | data.Low,
                    IsDirectory = (data.Attributes & Directory) != 0,
                    IsReparse = (data.Attributes & ReparsePoint) != 0
                };
            }
            while (FindNextFileW(handle, out data));
            // The loop ends when FindNextFileW fails; only error 18, no more files, is a normal
            // end, and other codes throw after entries were already yielded.
            var error = Marshal.GetLastWin32Error();
            if (error != 18)
                throw new Win32Exception(error);
        }
        finally
        {
            // Runs also when the consumer stops enumerating early or an exception passes through,
            // because disposing the iterator runs its finally block.
            FindClose(handle);
        }
    }

    public sealed class Entry
    {
        public string Name = "";
        public long Bytes;
        public bool IsDirectory, IsReparse;
    }
}
