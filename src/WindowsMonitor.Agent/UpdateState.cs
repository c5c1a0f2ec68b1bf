using System.Text.Json;

namespace WindowsMonitor.Agent;

/// On-disk self-update state, in two zones:
///  - Directory holds the pending update, the latest announced version and the
///    confirmation markers.
///  - WorkDirectory holds staged downloads and failed-version markers.
/// With only a state directory given, both are its "updates" folder.
public class UpdateState(string sharedDirectory, string workDirectory)
{
    /// <summary>
    /// Both zones share one folder here, so failure markers and staged files sit beside
    /// pending.json.
    /// </summary>
    public UpdateState(string stateDirectory) : this(Path.Combine(stateDirectory, "updates"), Path.Combine(stateDirectory, "updates"))
    {
    }

    public string Directory { get; } = sharedDirectory;
    public string WorkDirectory { get; } = workDirectory;

    public string PendingPath => Path.Combine(Directory, "pending.json");

    /// Written when the server announces a newer release.
    public string LatestVersionPath => Path.Combine(Directory, "latest-version");
    public string ConfirmedPath(string version) => Path.Combine(Directory, "confirmed-" + version);

    /// Failure markers live under the work directory.
    public string FailedPath(string version) => Path.Combine(WorkDirectory, "failed-" + version);
    /// <summary>
    /// GetFileName drops any directory part of the server-given name, keeping the file under
    /// WorkDirectory/version.
    /// </summary>
    public string StagedFile(string version, string fileName) => Path.Combine(WorkDirectory, version, Path.GetFileName(fileName));

    public Pending? ReadPending()
    {
        try
        {
            // Malformed JSON counts as no pending update; I/O errors are not caught here.
            return File.Exists(PendingPath)
                ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingPath))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void WritePending(Pending pending)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // Deleting first lets CreateNew succeed, since it throws on an existing file. It also
        // means the Unix create mode below applies to a fresh file.
        File.Delete(PendingPath);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // Owner read/write, group and others read only.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
        }

        using var stream = new FileStream(PendingPath, options);
        JsonSerializer.Serialize(stream, pending);
    }

    public void ClearPending() => File.Delete(PendingPath);

    /// On Windows, a work directory that ScriptTrust reports a problem with is
    /// deleted, and the directory is then ensured through ScriptTrust. Elsewhere the
    /// directory is left as is.
    public void SecureWorkDirectory()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // A directory with a reported problem is removed with all staged content, not repaired in
        // place.
        if (System.IO.Directory.Exists(WorkDirectory) && ScriptTrust.Problem(WorkDirectory) != null)
        {
            System.IO.Directory.Delete(WorkDirectory, recursive: true);
        }

        ScriptTrust.EnsureDirectory(WorkDirectory);
    }

    public bool HasFailed(string version) => File.Exists(FailedPath(version));

    public void MarkFailed(string version)
    {
        System.IO.Directory.CreateDirectory(WorkDirectory);
        // HasFailed checks only that the file exists; the timestamp is informational.
        File.WriteAllText(FailedPath(version), DateTime.UtcNow.ToString("O"));
    }

    /// The file holds a version number, so only a small prefix is read; a missing,
    /// unreadable or non-version marker yields null.
    public string? ReadLatestVersion()
    {
        try
        {
            if (!File.Exists(LatestVersionPath))
            {
                return null;
            }

            using var stream = File.OpenRead(LatestVersionPath);
            // At most 32 bytes are read. A longer file yields its first 32 bytes, which are kept
            // only if they parse as a version.
            var buffer = new byte[32];
            var text = System.Text.Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer)).Trim();
            return Version.TryParse(text, out _) ? text : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public record Pending(string Version, string PreviousVersion, DateTime StartedAt);
}
