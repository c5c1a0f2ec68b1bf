using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>Last layer of options configuration: applied after the appsettings files
/// and environment variables. Only the keys in RemoteSettingsApplier.Allowed can be
/// set, so a server-authored value cannot override a machine's own bootstrap
/// settings.</summary>
public class RemoteSettingsPostConfigure(RemoteSettingsStore store, ILogger<RemoteSettingsPostConfigure> logger)
    : IPostConfigureOptions<MonitorSettings>
{
    public void PostConfigure(string? name, MonitorSettings options)
    {
        // Remote values apply only when local configuration enables them. With an empty store the
        // bootstrap values stand untouched.
        if (!options.EnableRemoteConfig || store.Settings.Count == 0)
        {
            return;
        }

        // This runs on every options rebuild, so each reload logs the applied and ignored keys
        // again.
        var (applied, ignored) = RemoteSettingsApplier.Apply(options, store.Settings);
        if (applied.Count > 0)
        {
            logger.LogInformation("Remote configuration {Version}: {Settings}", store.Version, string.Join(", ", applied));
        }

        if (ignored.Count > 0)
        {
            logger.LogWarning("Remote configuration {Version} ignored: {Settings}", store.Version, string.Join(", ", ignored));
        }
    }
}
