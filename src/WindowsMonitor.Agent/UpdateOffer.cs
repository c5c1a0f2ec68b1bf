namespace WindowsMonitor.Agent;

/// An agent update offered by the server.
public record UpdateOffer(
    string Version,
    string FileName,
    long SizeBytes,
    string Sha256,
    string Signature,
    string DownloadUrl);
