namespace WindowsMonitor.Agent;

/// <summary>
/// One sample of one adapter. <c>Errors</c>, <c>Discards</c> and <c>LinkSpeedBitsPerSecond</c>
/// are null where the platform did not say.
/// </summary>
public record AdapterReading(
    string Id,
    string Name,
    long BytesReceived,
    long BytesSent,
    long? Errors,
    long? Discards,
    long? LinkSpeedBitsPerSecond);
