using System.Runtime.InteropServices;

namespace WindowsMonitor.Agent;

/// <summary>
/// The handful of file-system facts the script trust rule needs, asked of the C library
/// directly. <see cref="File.GetUnixFileMode"/> reports permission bits and nothing else -
/// not the owning group, not a sticky bit - and shelling out for them would trust what
/// <c>PATH</c> resolves, which is exactly the lookup the policy exists to avoid.
///
/// Linux only.
/// </summary>
internal static partial class UnixFiles
{
    /// <summary>Stats relative to the current directory.</summary>
    private const int AtFdCwd = -100;
    /// <summary>
    /// Asks for the basic statx fields, which cover the owner and the mode read below.
    /// </summary>
    private const int StatxBasicStats = 0x7ff;

    /// <remarks>
    /// The size of <c>struct statx</c> from <c>linux/stat.h</c>, 256 bytes.
    /// </remarks>
    private const int StatxSize = 256;

    [LibraryImport("libc", EntryPoint = "free")]
    private static partial void Free(nint pointer);

    [LibraryImport("libc", EntryPoint = "statx", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int StatxNative(int directoryFd, string path, int flags, int mask, [Out] byte[] buffer);

    [LibraryImport("libc", EntryPoint = "realpath", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint RealPathNative(string path, nint resolved);

    [LibraryImport("libc", EntryPoint = "geteuid")]
    private static partial uint GetEffectiveUserId();

    /// <summary>The raw process identity.</summary>
    public static uint EffectiveUserId => GetEffectiveUserId();

    /// <summary>
    /// The owner (stx_uid) and the full mode (stx_mode) of a path, following symlinks to
    /// the target - the question that matters is who writes the bytes that run, not who
    /// owns the link. Null when the path does not exist or the kernel cannot answer.
    /// </summary>
    public static (uint Uid, uint Mode)? Stat(string path)
    {
        var buffer = new byte[StatxSize];
        // Flags 0 follow a final symlink. Any failure returns null and errno is not read, so a
        // denied lookup looks like a missing path.
        if (StatxNative(AtFdCwd, path, 0, StatxBasicStats, buffer) != 0)
        {
            return null;
        }

        // stx_uid sits at byte 20 and the 16-bit stx_mode at 28, in native byte order. The mode
        // keeps the file type and the sticky bit.
        return (BitConverter.ToUInt32(buffer, 20), BitConverter.ToUInt16(buffer, 28));
    }

    /// <summary>
    /// The symlinks resolved. The rule checks every link in a path, so a link cannot
    /// front a trusted directory with a writable one.
    /// </summary>
    public static string? RealPath(string path)
    {
        // Passing null makes realpath allocate the result, so the C library's free must release
        // it.
        var resolved = RealPathNative(path, 0);
        if (resolved == 0)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(resolved);
        }
        finally
        {
            // The string is already copied out. The finally releases the buffer even if decoding
            // throws.
            Free(resolved);
        }
    }
}
