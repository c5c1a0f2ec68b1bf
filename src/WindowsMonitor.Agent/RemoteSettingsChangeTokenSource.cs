using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>Signals the options system when the remote settings store changes, so
/// IOptionsMonitor subscribers pick up a new remote version without a restart.</summary>
public class RemoteSettingsChangeTokenSource(RemoteSettingsStore store) : IOptionsChangeTokenSource<MonitorSettings>
{
    /// <summary>
    /// Only the unnamed options instance is signalled; named MonitorSettings instances get no
    /// remote change notification.
    /// </summary>
    public string Name => Options.DefaultName;

    public IChangeToken GetChangeToken() => store.GetChangeToken();
}
