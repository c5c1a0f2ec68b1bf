using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>
/// Holds the <c>MonitorSettings</c> bundle the hub's config endpoint served last. The
/// <see cref="GetChangeToken"/> token fires on every accepted change. The bundle survives
/// restarts and hub absence in <c>remote-config.json</c>, so the agent keeps running on the
/// last settings it received.
/// </summary>
public class RemoteSettingsStore
{
    private readonly string _path;
    private readonly ILogger<RemoteSettingsStore> _logger;
    private readonly object _lock = new();
    private CancellationTokenSource _changed = new();

    /// <summary><c>MonitorSettings</c>-shaped values - empty until a bundle arrives. Swapped
    /// as a whole object and never mutated, so readers don't lock.</summary>
    public JsonObject Settings { get; private set; } = new();

    public RemoteSettingsStore(IConfiguration configuration, ILogger<RemoteSettingsStore> logger)
    {
        // Bind the appsettings SECTION, not the full configuration.
        var local = configuration.GetSection("MonitorSettings").Get<MonitorSettings>()
            ?? new MonitorSettings();

        _path = Path.Combine(local.EffectiveStateDirectory, "remote-config.json");
        _logger = logger;

        // With remote config disabled, the saved file is ignored but not deleted, and Settings
        // stays empty.
        Load(local.EnableRemoteConfig);
    }

    /// <summary>The version of the last accepted bundle.</summary>
    public string? Version { get; private set; }

    /// <summary>A token that fires when the next bundle is accepted.</summary>
    public IChangeToken GetChangeToken()
    {
        lock (_lock)
        {
            // The source is replaced on each accepted bundle, so a listener must ask for a new
            // token after each fire.
            return new CancellationChangeToken(_changed.Token);
        }
    }

    /// <summary>Stores the bundle unless its version is already the current one.</summary>
    public bool Update(string version, JsonObject settings)
    {
        CancellationTokenSource changed;

        lock (_lock)
        {
            // Only the version decides. A bundle with the same version but different settings is
            // ignored. Before the first bundle Version is null.
            if (version == Version)
            {
                return false;
            }

            Version = version;
            Settings = settings;

            changed = _changed;
            _changed = new CancellationTokenSource();
        }

        // Saved before signalling, so the file already holds the bundle when listeners run. Both
        // steps are outside the lock so disk I/O and callbacks don't block GetChangeToken. A
        // failed save is only logged, and Update still returns true.
        Save();
        changed.Cancel();

        return true;
    }

    private void Load(bool enabled)
    {
        if (!enabled || !File.Exists(_path))
        {
            return;
        }

        try
        {
            var document = JsonNode.Parse(File.ReadAllText(_path)) as JsonObject;

            Version = document?["version"]?.GetValue<string>();
            // A file without "settings" loads as empty settings, and its version may be null.
            Settings = document?["settings"] as JsonObject ?? new JsonObject();

            _logger.LogInformation("Using saved remote configuration {Version}", Version);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the saved remote configuration {Path}", _path);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            // The settings node may still belong to the fetched response document, and a node can
            // have only one parent. Cloning avoids that and leaves Settings detached.
            var document = new JsonObject { ["version"] = Version, ["settings"] = Settings.DeepClone() };
            File.WriteAllText(temp, document.ToJsonString());
            // Writing to a temp file and then moving it means an interrupted write leaves the
            // previous file intact.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the remote configuration to {Path}", _path);
        }
    }

}
