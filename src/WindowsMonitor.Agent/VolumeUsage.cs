namespace WindowsMonitor.Agent;

/// <summary>
/// One local fixed volume's size and free space, as the agent reports it:
/// 'Name' is what the server matches plan volume names against (Windows
/// mount-point volume names, Linux mount paths), 'IoKey' is the short form
/// (drive letter, or the block device for Linux, which has none), which is
/// what disk counter lookups key on.
/// </summary>
public record VolumeUsage(string Name, string IoKey, long TotalBytes, long AvailableBytes);
