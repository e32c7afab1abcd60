using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

#nullable enable

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// Size, timestamps, attributes and 128-bit file ID of a regular file, read from an open handle.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct NtfsFileInfo(
    long Size, long CreationTime, long LastWriteTime, long ChangeTime,
    FileAttributes Attributes, UInt128 FileId)
{
    // FILE_INFO_BY_HANDLE_CLASS values: 0 basic, 1 standard, 18 id.
    private const int FileBasicInfoClass = 0;
    private const int FileStandardInfoClass = 1;
    private const int FileIdInfoClass = 18;

    /// <summary>File ID as 32 lowercase hex digits.</summary>
    public string FileIdHex => FileId.ToString("x32", System.Globalization.CultureInfo.InvariantCulture);

    // Field order matches the native layouts.
    [StructLayout(LayoutKind.Sequential)]
    private struct FileBasicInfo
    {
        /// <summary>
        /// Times are FILETIME values: 100 ns ticks since 1601 UTC.
        /// </summary>
        public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        public uint FileAttributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileStandardInfo
    {
        public long AllocationSize, EndOfFile;
        public uint NumberOfLinks;
        /// <summary>
        /// Native BOOLEAN fields are one byte each, so byte keeps the layout exact.
        /// </summary>
        public byte DeletePending, Directory;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdInfo
    {
        /// <summary>
        /// Matches FILE_ID_INFO: an 8-byte volume serial, then a 16-byte id read as two ulongs, low
        /// half first.
        /// </summary>
        public ulong VolumeSerialNumber, FileIdLow, FileIdHigh;
    }

    /// <summary>Reads the file's info, or null for a linked, directory, delete-pending or unreadable path.</summary>
    public static NtfsFileInfo? TryRead(string path)
    {
        try
        {
            // A symlinked path reads as unavailable.
            if (new FileInfo(path).LinkTarget != null)
                return null;
            using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None);
            unsafe
            {
                FileBasicInfo basic;
                if (!GetFileInformationByHandleEx(handle, FileBasicInfoClass, &basic, (uint)sizeof(FileBasicInfo)))
                    return null;
                FileStandardInfo std;
                if (!GetFileInformationByHandleEx(handle, FileStandardInfoClass, &std, (uint)sizeof(FileStandardInfo)))
                    return null;
                // A delete-pending handle still opens and stats - mirror the decoder's refusal.
                if (std.Directory != 0 || std.DeletePending != 0)
                    return null;
                var attributes = (FileAttributes)basic.FileAttributes;
                if ((attributes & FileAttributes.Directory) != 0)
                    return null;
                // The ID stays zero when the volume cannot report it.
                UInt128 fileId = default;
                FileIdInfo id;
                if (GetFileInformationByHandleEx(handle, FileIdInfoClass, &id, (uint)sizeof(FileIdInfo)))
                    fileId = ((UInt128)id.FileIdHigh << 64) | id.FileIdLow;
                // EndOfFile is the logical size; AllocationSize would include slack from
                // allocation.
                return new NtfsFileInfo(std.EndOfFile, basic.CreationTime, basic.LastWriteTime, basic.ChangeTime,
                    attributes, fileId);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    // Returns false when the handle is invalid or the info class unsupported.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool GetFileInformationByHandleEx(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle, int infoClass, void* info, uint size);
}
