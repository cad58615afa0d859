/*
 * Declares the P/Invoke signatures, constants and struct layouts for native file copying and
 * volume queries on each platform. On Windows these come from kernel32: CopyFile2, CreateFile with
 * DeviceIoControl, volume information and symbolic links. On macOS, libc provides copyfile with
 * its state object, plus statfs. On Linux, libc provides copy_file_range. Nothing here checks the
 * platform, so callers must choose the group that matches the running OS, for example through
 * PlatformDetection. Struct layouts must match the native ones byte for byte, because native code
 * reads and writes them by offset.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace KopioRapido.Core.Native;

/// <summary>
/// Platform-specific native copy API declarations.
/// Wraps CopyFile2 (Windows), copyfile (macOS), and copy_file_range (Linux).
/// </summary>
internal static class NativeCopyAPIs
{
    // CopyFile2 constants
    internal const uint COPYFILE2_PROGRESS_CONTINUE = 0;
    /// <summary>
    /// Values the progress routine returns: CANCEL aborts and deletes the partial destination, STOP
    /// aborts and keeps it for a restartable copy, and QUIET goes on without further callbacks.
    /// </summary>
    internal const uint COPYFILE2_PROGRESS_CANCEL = 1;
    internal const uint COPYFILE2_PROGRESS_STOP = 2;
    internal const uint COPYFILE2_PROGRESS_QUIET = 3;
    /// <summary>
    /// Bit flags ORed into dwCopyFlags of the extended parameters.
    /// </summary>
    internal const uint COPY_FILE_FAIL_IF_EXISTS = 0x00000001;
    internal const uint COPY_FILE_RESTARTABLE = 0x00000002;
    internal const uint COPY_FILE_OPEN_SOURCE_FOR_WRITE = 0x00000004;
    internal const uint COPY_FILE_ALLOW_DECRYPTED_DESTINATION = 0x00000008;
    internal const uint COPY_FILE_COPY_SYMLINK = 0x00000800;
    internal const uint COPY_FILE_NO_BUFFERING = 0x00001000;
    internal const uint COPY_FILE_REQUEST_COMPRESSED_TRAFFIC = 0x10000000;

    [StructLayout(LayoutKind.Sequential)]
    internal struct COPYFILE2_EXTENDED_PARAMETERS
    {
        /// <summary>
        /// Must hold the size of this struct, for example via Marshal.SizeOf, or CopyFile2 rejects
        /// the call.
        /// </summary>
        public uint dwSize;
        public uint dwCopyFlags;
        /// <summary>
        /// Pointer to a native BOOL that cancels the copy once it becomes nonzero; zero means none.
        /// </summary>
        public nint pfCancel;
        /// <summary>
        /// Marshaled as a native function pointer, so the caller must keep the delegate referenced
        /// until CopyFile2 returns.
        /// </summary>
        public PCOPYFILE2_PROGRESS_ROUTINE pProgressRoutine;
        public nint pvCallbackContext;
    }

    /// <summary>
    /// Called back during the copy; it must return one of the COPYFILE2_PROGRESS values.
    /// </summary>
    internal delegate uint PCOPYFILE2_PROGRESS_ROUTINE(
        [In] ref COPYFILE2_MESSAGE pMessage,
        [In] nint pvCallbackContext);

    /// <summary>
    /// Explicit offsets follow the native union on 64-bit Windows: the ChunkFinished fields come
    /// after the stream number, flags and the two file handles, and the error fields overlay them
    /// at 8 and 16; which set is valid depends on Type.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct COPYFILE2_MESSAGE
    {
        /// <summary>
        /// A COPYFILE2_MESSAGE_TYPE value that decides which of the overlaid fields hold data.
        /// </summary>
        [FieldOffset(0)] public uint Type;
        [FieldOffset(4)] public uint dwReserved;
        [FieldOffset(12)] public uint dwChunkFinishedFlags;
        [FieldOffset(40)] public ulong ulChunkSize;
        [FieldOffset(48)] public ulong ulStreamSize;
        [FieldOffset(56)] public ulong ulStreamBytesTransferred;
        [FieldOffset(72)] public ulong ulTotalBytesTransferred;
        /// <summary>
        /// Declared out of order: total file size sits at 64, before total bytes transferred at 72.
        /// </summary>
        [FieldOffset(64)] public ulong ulTotalFileSize;
        /// <summary>
        /// The copy phase at offset 8 of the error message; read it only when Type is
        /// COPYFILE2_CALLBACK_ERROR.
        /// </summary>
        [FieldOffset(8)] public uint dwErrorFlags;
        /// <summary>
        /// HRESULT of the failure, meaningful only for error messages.
        /// </summary>
        [FieldOffset(16)] public uint dwError;
    }

    internal enum COPYFILE2_MESSAGE_TYPE : uint
    {
        COPYFILE2_CALLBACK_CHUNK_STARTED = 1,
        COPYFILE2_CALLBACK_CHUNK_FINISHED = 2,
        COPYFILE2_CALLBACK_STREAM_STARTED = 3,
        COPYFILE2_CALLBACK_STREAM_FINISHED = 4,
        COPYFILE2_CALLBACK_POLL_CONTINUE = 5,
        COPYFILE2_CALLBACK_ERROR = 6,
    }

    /// <summary>
    /// Returns an HRESULT as int: 0 means success and a negative value means failure, which this
    /// declaration does not turn into an exception.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern int CopyFile2(
        string pwszExistingFileName,
        string pwszNewFileName,
        ref COPYFILE2_EXTENDED_PARAMETERS pExtendedParameters);

    // DeviceIoControl / Duplicate Extents constants
    internal const uint GENERIC_READ = 0x80000000;
    internal const uint GENERIC_WRITE = 0x40000000;
    internal const uint FILE_SHARE_READ = 0x00000001;
    internal const uint FILE_SHARE_WRITE = 0x00000002;
    internal const uint FILE_SHARE_DELETE = 0x00000004;
    internal const uint CREATE_NEW = 1;
    internal const uint CREATE_ALWAYS = 2;
    internal const uint OPEN_EXISTING = 3;
    internal const uint OPEN_ALWAYS = 4;
    internal const uint TRUNCATE_EXISTING = 5;
    internal const uint FILE_READ_ATTRIBUTES = 0x80;
    internal const uint FSCTL_CREATE_OR_GET_OBJECT_ID = 0x000900C0;
    internal const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    /// <summary>
    /// Together with FILE_FLAG_BACKUP_SEMANTICS, CreateFile can open a directory handle.
    /// </summary>
    internal const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    internal const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    /// <summary>
    /// Control codes passed as dwIoControlCode to the matching DeviceIoControl overload.
    /// </summary>
    internal const uint FSCTL_DUPLICATE_EXTENTS_TO_FILE = 0x00098344;

    [StructLayout(LayoutKind.Sequential)]
    internal struct STORAGE_PROPERTY_QUERY
    {
        public uint PropertyId;
        public uint QueryType;
        /// <summary>
        /// One-element array matching the native one-byte trailing field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public byte[] AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DEVICE_SEEK_PENALTY_DESCRIPTOR
    {
        public uint Version;
        public uint Size;
        /// <summary>
        /// Marshaled as one byte to match the native BOOLEAN; the default four-byte bool would
        /// misread it.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool IncursSeekPenalty;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DUPLICATE_EXTENTS_DATA
    {
        /// <summary>
        /// Handle of the source file; the ioctl is issued on the target handle, and ByteCount bytes
        /// go from the source offset to the target offset.
        /// </summary>
        public nint FileHandle;
        public long SourceFileOffset;
        public long TargetFileOffset;
        public long ByteCount;
    }

    /// <summary>
    /// CharSet.Auto resolves to the Unicode entry point on Windows; failure yields a handle whose
    /// IsInvalid is true, with the code from Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    internal static extern SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    /// <summary>
    /// Raw-pointer overload for codes whose buffers the caller marshals itself.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        nint lpInBuffer,
        uint nInBufferSize,
        nint lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        nint lpOverlapped);

    /// <summary>
    /// Seek-penalty query overload: the query goes in and the descriptor comes back by reference.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        ref STORAGE_PROPERTY_QUERY lpInBuffer,
        uint nInBufferSize,
        ref DEVICE_SEEK_PENALTY_DESCRIPTOR lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        nint lpOverlapped);

    /// <summary>
    /// Extent duplication overload: input struct only, no output buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        ref DUPLICATE_EXTENTS_DATA lpInBuffer,
        uint nInBufferSize,
        nint lpOutBuffer,
        uint nOutBufferSize,
        out uint lpBytesReturned,
        nint lpOverlapped);

    /// <summary>
    /// Each size is in characters and should match the capacity of its StringBuilder.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool GetVolumeInformationW(
        string lpRootPathName,
        System.Text.StringBuilder lpVolumeNameBuffer,
        uint nVolumeNameSize,
        out uint lpVolumeSerialNumber,
        out uint lpMaximumComponentLength,
        out uint lpFileSystemFlags,
        System.Text.StringBuilder lpFileSystemNameBuffer,
        uint nFileSystemNameSize);

    /// <summary>
    /// The native function returns a one-byte BOOLEAN, hence the U1 return marshaling.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool CreateSymbolicLinkW(
        string lpSymlinkFileName,
        string lpTargetFileName,
        int dwFlags);

    /// <summary>
    /// Takes the target first but passes the link path first, as the native call expects; the 0x1
    /// flag is set only for directories.
    /// </summary>
    public static bool CreateSymlink(string target, string symlinkPath, bool isDirectory)
    {
        int flags = isDirectory ? 0x1 : 0x0;
        return CreateSymbolicLinkW(symlinkPath, target, flags);
    }

    // macOS copyfile constants
    [Flags]
    internal enum copyfile_flags_t : uint
    {
        /// <summary>
        /// Flags for copyfile: ALL combines data with stat, ACL and extended attributes, and CLONE
        /// tries a clone before falling back to a copy, while CLONE_FORCE fails instead.
        /// </summary>
        COPYFILE_ACL = 1 << 0,
        COPYFILE_STAT = 1 << 1,
        COPYFILE_XATTR = 1 << 2,
        COPYFILE_DATA = 1 << 3,
        COPYFILE_SECURITY = COPYFILE_STAT | COPYFILE_ACL,
        COPYFILE_METADATA = COPYFILE_SECURITY | COPYFILE_XATTR,
        COPYFILE_ALL = COPYFILE_METADATA | COPYFILE_DATA,
        COPYFILE_RECURSIVE = 1 << 15,
        COPYFILE_CHECK = 1 << 16,
        COPYFILE_EXCL = 1 << 17,
        COPYFILE_NOFOLLOW_SRC = 1 << 18,
        COPYFILE_NOFOLLOW_DST = 1 << 19,
        COPYFILE_MOVE = 1 << 20,
        COPYFILE_UNLINK = 1 << 21,
        COPYFILE_NOFOLLOW = COPYFILE_NOFOLLOW_SRC | COPYFILE_NOFOLLOW_DST,
        COPYFILE_CLONE = 1 << 24,
        COPYFILE_CLONE_FORCE = 1 << 25,
    }

    /// <summary>
    /// The RECURSE_ values arrive in the callback's what argument and START through PROGRESS in
    /// stage; CONTINUE, SKIP and QUIT are what the callback returns.
    /// </summary>
    internal const int COPYFILE_RECURSE_FILE = 1;
    internal const int COPYFILE_RECURSE_DIR = 2;
    internal const int COPYFILE_RECURSE_DIR_CLEANUP = 3;
    internal const int COPYFILE_RECURSE_ERROR = 4;
    internal const int COPYFILE_START = 1;
    internal const int COPYFILE_FINISH = 2;
    internal const int COPYFILE_ERR = 3;
    internal const int COPYFILE_PROGRESS = 4;
    internal const int COPYFILE_CONTINUE = 0;
    internal const int COPYFILE_SKIP = 1;
    internal const int COPYFILE_QUIT = 2;
    /// <summary>
    /// Keys for copyfile_state_set and copyfile_state_get: the status callback, its context pointer
    /// and the count of bytes copied.
    /// </summary>
    internal const uint COPYFILE_STATE_STATUS_CB = 6;
    internal const uint COPYFILE_STATE_STATUS_CTX = 7;
    internal const uint COPYFILE_STATE_COPIED = 8;

    /// <summary>
    /// Must stay referenced while copyfile runs, because the state holds only a native function
    /// pointer.
    /// </summary>
    internal delegate int copyfile_callback_t(
        int what,
        int stage,
        nint state,
        [MarshalAs(UnmanagedType.LPStr)] string? src,
        [MarshalAs(UnmanagedType.LPStr)] string? dst,
        nint ctx);

    /// <summary>
    /// Returns 0 on success, or -1 with errno readable through Marshal.GetLastWin32Error; state may
    /// be zero when no callback is needed.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern int copyfile(
        [MarshalAs(UnmanagedType.LPStr)] string from,
        [MarshalAs(UnmanagedType.LPStr)] string to,
        nint state,
        copyfile_flags_t flags);

    /// <summary>
    /// The caller owns the returned state and must release it with copyfile_state_free after
    /// copyfile returns.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern nint copyfile_state_alloc();

    [DllImport("libc", SetLastError = true)]
    internal static extern int copyfile_state_free(nint state);

    [DllImport("libc", SetLastError = true)]
    internal static extern int copyfile_state_set(nint state, uint flag, nint value);

    /// <summary>
    /// Writes the requested value into value; with COPYFILE_STATE_COPIED it gives the bytes copied.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static extern int copyfile_state_get(nint state, uint flag, ref long value);

    /// <summary>
    /// Sizes of the fixed name buffers in StatFs; MNT_LOCAL is the f_flags bit for a local file
    /// system.
    /// </summary>
    internal const int MFSTYPENAMELEN = 16;
    internal const int MAXPATHLEN = 1024;
    internal const int MNT_LOCAL = 0x1000;

    // macOS filesystem detection via statfs
    // Uses unsafe pointers because the libc struct requires blittable fixed arrays with exact offsets
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct StatFs
    {
        public uint f_bsize;
        public int f_iosize;
        public ulong f_blocks;
        public ulong f_bfree;
        public ulong f_bavail;
        public ulong f_files;
        public ulong f_ffree;
        public fixed int f_fsid[2];
        public uint f_owner;
        public uint f_type;
        public uint f_flags;
        public uint f_fssubtype;
        public fixed byte f_fstypename[MFSTYPENAMELEN];
        public fixed byte f_mntonname[MAXPATHLEN];
        public fixed byte f_mntfromname[MAXPATHLEN];
        public fixed byte f_tail[32];
    }

    /// <summary>
    /// Returns 0 on success; buf must point to a caller-provided StatFs, such as a stack local.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    internal static unsafe extern int statfs(string path, StatFs* buf);

    // Linux copy_file_range
    [DllImport("libc", SetLastError = true)]
    internal static extern long copy_file_range(
        int fd_in,
        ref long off_in,
        int fd_out,
        ref long off_out,
        nint len,
        uint flags);
}
