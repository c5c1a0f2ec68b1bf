using System.Diagnostics;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Service.Services;

/// <summary>
/// Installs a verified release zip. A service cannot replace its own files while it runs, so
/// the work is handed to a detached PowerShell script: it stops the service, backs up the
/// install folder, expands the release over it and starts the service again. When the new
/// version does not confirm itself (its first delivered report) within
/// UpdateRollbackMinutes, the script restores the backup and starts the old version, which
/// then marks the release failed.
/// </summary>
public class WindowsUpdateInstaller : IUpdateInstaller
{
    private readonly ILogger<WindowsUpdateInstaller> _logger;

    public WindowsUpdateInstaller(ILogger<WindowsUpdateInstaller> logger)
    {
        _logger = logger;
    }

    public void Install(string stagedFile, string version, MonitorSettings settings, UpdateState state)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Agent updates are installed only on Windows");
        }

        // The pending state is written before the script exists, recording the target and current
        // version for whichever version runs next.
        state.WritePending(new UpdateState.Pending(version, AgentInfo.Version, DateTime.UtcNow));

        var script = Path.Combine(state.WorkDirectory, $"install-{version}.ps1");
        // In this $$ raw string, {{...}} inserts C# values and single braces stay as PowerShell.
        // The empty catch lets a failed step still reach the rollback, which runs whenever the
        // confirmed marker is missing after the deadline (polled every 5 s).
        File.WriteAllText(script, $$"""
            $ErrorActionPreference = 'Stop'
            $service = {{Quote(settings.ServiceName)}}
            $target = {{Quote(AppContext.BaseDirectory)}}
            $backup = {{Quote(Path.Combine(state.WorkDirectory, "backup-" + AgentInfo.Version))}}
            $confirmed = {{Quote(state.ConfirmedPath(version))}}
            try {
                Stop-Service -Name $service -Force
                if (Test-Path $backup) { Remove-Item $backup -Recurse -Force }
                Copy-Item -Path $target -Destination $backup -Recurse
                Expand-Archive -Path {{Quote(stagedFile)}} -DestinationPath $target -Force
                Start-Service -Name $service
                $deadline = (Get-Date).AddMinutes({{settings.UpdateRollbackMinutes}})
                while (-not (Test-Path $confirmed) -and (Get-Date) -lt $deadline) { Start-Sleep -Seconds 5 }
            } catch { }
            if (-not (Test-Path $confirmed) -and (Test-Path $backup)) {
                Stop-Service -Name $service -Force -ErrorAction SilentlyContinue
                Copy-Item -Path (Join-Path $backup '*') -Destination $target -Recurse -Force
                Start-Service -Name $service
            }
            """);

        // The script is started and not waited for, because it stops this very service.
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{script}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });

        _logger.LogInformation("Installing {Version}: the service restarts now", version);
    }

    /// <summary>
    /// Builds a PowerShell single-quoted literal, in which $ is not expanded and a quote is
    /// doubled: O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
