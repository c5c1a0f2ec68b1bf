/*
 * Defines the snapshot of one machine's metrics that is sent as MessagePack. SystemMetrics is the
 * root object and holds single instances or lists of the other classes, and HostInfo in turn holds
 * a ShutdownInfo. Every class is marked MessagePackObject and every property has an integer Key,
 * so each object is written as an array ordered by key number rather than as a map of property
 * names. The classes have no behavior, and callers set every value.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace WindowsMonitor.Contracts;

/// <summary>
/// The integer keys fix each property's slot in the serialized array. Renumbering or reusing a key
/// makes payloads written with the old layout load into the wrong properties, so a new member
/// should take the next unused number.
/// </summary>
[MessagePackObject]
public class SystemMetrics
{
	[Key(0)]
	public string MachineName { get; set; } = string.Empty;

	[Key(1)]
	public DateTime Timestamp { get; set; }

	[Key(2)]
	public double CpuUsagePercent { get; set; }

	[Key(3)]
	public long MemoryUsedBytes { get; set; }

	[Key(4)]
	public long MemoryTotalBytes { get; set; }

	/// <summary>
	/// These three lists start as empty lists on a new instance. The nullable lists at keys 11, 12,
	/// 14, 15 and 16 start as null, so readers must check those for null before enumerating them.
	/// </summary>
	[Key(5)]
	public List<DiskMetrics> DiskMetrics { get; set; } = new();

	[Key(6)]
	public List<ServiceStatus> ServiceStatuses { get; set; } = new();

	[Key(7)]
	public List<WindowsUpdate> WindowsUpdates { get; set; } = new();

	/// <summary>
	/// The peak is nullable while the current value is not. Null means no peak was supplied, which
	/// is not the same as a peak of 0.
	/// </summary>
	[Key(8)]
	public double? CpuUsagePercentPeak { get; set; }

	[Key(9)]
	public long? MemoryUsedBytesPeak { get; set; }

	[Key(10)]
	public HostInfo? HostInfo { get; set; }

	[Key(11)]
	public List<NetworkAdapterMetrics>? NetworkAdapters { get; set; }

	[Key(12)]
	public List<ProcessInfo>? TopProcesses { get; set; }

	[Key(13)]
	public EventLogSummary? EventLog { get; set; }

	[Key(14)]
	public List<CertificateInfo>? Certificates { get; set; }

	[Key(15)]
	public List<CheckResult>? Checks { get; set; }

	[Key(16)]
	public List<string>? Tags { get; set; }

	/// <summary>
	/// This is a plain string. The structured ShutdownInfo lives on HostInfo.LastShutdown, and
	/// nothing here keeps the two in step.
	/// </summary>
	[Key(17)]
	public string? Shutdown { get; set; }
}

[MessagePackObject]
public class HostInfo
{
	[Key(0)]
	public string? OsName { get; set; }

	[Key(1)]
	public string? OsVersion { get; set; }

	[Key(2)]
	public string? OsBuild { get; set; }

	[Key(3)]
	public DateTime? LastBootTime { get; set; }

	[Key(4)]
	public bool? RebootPending { get; set; }

	[Key(5)]
	public List<string>? RebootPendingReasons { get; set; }

	[Key(6)]
	public string? AgentVersion { get; set; }

	[Key(7)]
	public string? CpuModel { get; set; }

	[Key(8)]
	public int? LogicalProcessorCount { get; set; }

	[Key(9)]
	public string? Domain { get; set; }

	[Key(10)]
	public ShutdownInfo? LastShutdown { get; set; }
}

[MessagePackObject]
public class ShutdownInfo
{
	/// <summary>
	/// Kind is the only member here that is non-null and starts as an empty string. The other
	/// members start as null.
	/// </summary>
	[Key(0)]
	public string Kind { get; set; } = string.Empty;

	[Key(1)]
	public DateTime? Time { get; set; }

	[Key(2)]
	public string? User { get; set; }

	[Key(3)]
	public string? Process { get; set; }

	[Key(4)]
	public string? Reason { get; set; }

	[Key(5)]
	public string? Comment { get; set; }
}

[MessagePackObject]
public class NetworkAdapterMetrics
{
	[Key(0)]
	public string Name { get; set; } = string.Empty;

	[Key(1)]
	public double BytesReceivedPerSecond { get; set; }

	[Key(2)]
	public double BytesSentPerSecond { get; set; }

	[Key(3)]
	public double? BytesReceivedPerSecondPeak { get; set; }

	[Key(4)]
	public double? BytesSentPerSecondPeak { get; set; }

	/// <summary>
	/// If the units in the names hold, link speed is in bits while throughput is in bytes. A link
	/// of 1,000,000,000 bits per second therefore matches 125,000,000 bytes per second.
	/// </summary>
	[Key(5)]
	public long? LinkSpeedBitsPerSecond { get; set; }

	[Key(6)]
	public long? Errors { get; set; }

	[Key(7)]
	public long? Discards { get; set; }
}

[MessagePackObject]
public class DiskMetrics
{
	[Key(0)]
	public string DriveName { get; set; } = string.Empty;

	[Key(1)]
	public long UsedBytes { get; set; }

	[Key(2)]
	public long TotalBytes { get; set; }

	/// <summary>
	/// UsagePercent is stored, not derived. Nothing checks it against UsedBytes and TotalBytes; for
	/// example, 50 used of 200 total would be expected to read 25.
	/// </summary>
	[Key(3)]
	public double UsagePercent { get; set; }

	[Key(4)]
	public double? ReadLatencyMs { get; set; }

	[Key(5)]
	public double? WriteLatencyMs { get; set; }

	[Key(6)]
	public double? ReadLatencyMsPeak { get; set; }

	[Key(7)]
	public double? WriteLatencyMsPeak { get; set; }

	[Key(8)]
	public double? QueueLength { get; set; }

	[Key(9)]
	public double? QueueLengthPeak { get; set; }

	[Key(10)]
	public double? ReadBytesPerSecond { get; set; }

	[Key(11)]
	public double? WriteBytesPerSecond { get; set; }

	[Key(12)]
	public double? IdlePercent { get; set; }
}

[MessagePackObject]
public class ServiceStatus
{
	[Key(0)]
	public string ServiceName { get; set; } = string.Empty;

	[Key(1)]
	public string Status { get; set; } = string.Empty;

	[Key(2)]
	public string? DisplayName { get; set; }

	[Key(3)]
	public string? StartType { get; set; }

	/// <summary>
	/// As a nullable bool this has three states, and null is distinct from false.
	/// </summary>
	[Key(4)]
	public bool? IsConfigured { get; set; }
}

[MessagePackObject]
public class WindowsUpdate
{
	[Key(0)]
	public string UpdateId { get; set; } = string.Empty;

	[Key(1)]
	public string KbArticleId { get; set; } = string.Empty;

	[Key(2)]
	public string Title { get; set; } = string.Empty;

	[Key(3)]
	public string Severity { get; set; } = string.Empty;
}

[MessagePackObject]
public class ProcessInfo
{
	[Key(0)]
	public string Name { get; set; } = string.Empty;

	[Key(1)]
	public int ProcessId { get; set; }

	[Key(2)]
	public double CpuPercent { get; set; }

	[Key(3)]
	public long WorkingSetBytes { get; set; }
}

[MessagePackObject]
public class EventLogSummary
{
	/// <summary>
	/// These totals are stored separately from Entries, and no code ties them to the list's length.
	/// </summary>
	[Key(0)]
	public int CriticalCount { get; set; }

	[Key(1)]
	public int ErrorCount { get; set; }

	[Key(2)]
	public List<EventLogEntry> Entries { get; set; } = new();
}

[MessagePackObject]
public class EventLogEntry
{
	[Key(0)]
	public string LogName { get; set; } = string.Empty;

	[Key(1)]
	public string Source { get; set; } = string.Empty;

	[Key(2)]
	public int EventId { get; set; }

	[Key(3)]
	public string Level { get; set; } = string.Empty;

	[Key(4)]
	public DateTime TimeCreated { get; set; }

	[Key(5)]
	public string? Message { get; set; }

	/// <summary>
	/// A new entry counts as one occurrence unless Count is set. A payload that carries key 6
	/// overwrites the default.
	/// </summary>
	[Key(6)]
	public int Count { get; set; } = 1;

	[Key(7)]
	public long RecordId { get; set; }
}

[MessagePackObject]
public class CertificateInfo
{
	[Key(0)]
	public string Store { get; set; } = string.Empty;

	[Key(1)]
	public string Thumbprint { get; set; } = string.Empty;

	[Key(2)]
	public string Subject { get; set; } = string.Empty;

	[Key(3)]
	public string? Issuer { get; set; }

	/// <summary>
	/// These dates are not nullable, so an unset value stays at default(DateTime) rather than null.
	/// </summary>
	[Key(4)]
	public DateTime NotBefore { get; set; }

	[Key(5)]
	public DateTime NotAfter { get; set; }

	[Key(6)]
	public string? FriendlyName { get; set; }

	[Key(7)]
	public List<string>? DnsNames { get; set; }

	[Key(8)]
	public List<string>? Bindings { get; set; }
}

[MessagePackObject]
public class CheckResult
{
	[Key(0)]
	public string Name { get; set; } = string.Empty;

	[Key(1)]
	public string Type { get; set; } = string.Empty;

	[Key(2)]
	public string Status { get; set; } = string.Empty;

	[Key(3)]
	public string? Message { get; set; }

	[Key(4)]
	public double? Value { get; set; }

	[Key(5)]
	public double DurationMs { get; set; }

	[Key(6)]
	public DateTime CheckedAt { get; set; }

	/// <summary>
	/// This is separate from Value and DurationMs, and it stays null unless a caller sets it.
	/// </summary>
	[Key(7)]
	public DateTime? CertificateExpiresAt { get; set; }
}
