using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Tests;

public class RemoteConfigTests
{
    [Fact]
    public async Task A_fetched_bundle_changes_the_settings_without_a_restart_and_its_version_is_reported()
    {
        var state = Wait.TempDirectory();
        var handler = new CaptureHandler
        {
            Respond = _ => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"version":"v7","settings":{"CollectionIntervalSeconds":30,"TopProcessCount":9,"ExcludedProcesses":["sqlservr"],"ApiKey":"stolen"}}"""),
            },
        };
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MonitorSettings:ApiKey"] = "secret",
            ["MonitorSettings:EnableRemoteConfig"] = "true",
            ["MonitorSettings:StateDirectory"] = state,
            ["MonitorSettings:SpoolDirectory"] = Path.Combine(state, "spool"),
        });
        builder.AddMonitoringAgent();
        builder.Services.AddSingleton<AgentPlatform, TestPlatform>();
        builder.Services.AddSingleton<IUpdateCollector>(new ReportingTests.TestUpdates());
        builder.Services.AddSingleton<IHostInfoCollector>(new ReportingTests.TestHostInfo());
        builder.Services.AddHttpClient(RemoteConfigWorker.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => handler);
        using var services = builder.Services.BuildServiceProvider();
        var settings = services.GetRequiredService<IOptionsMonitor<MonitorSettings>>();
        var monitor = services.GetRequiredService<ISystemMonitor>();
        Assert.Equal("sqlservr", Assert.Single((await monitor.CollectMetricsAsync()).TopProcesses!).Name);
        var worker = ActivatorUtilities.CreateInstance<RemoteConfigWorker>(services);

        await worker.StartAsync(CancellationToken.None);
        await Wait.Until(() => settings.CurrentValue.CollectionIntervalSeconds == 30);
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal("/api/agent/config", handler.Requests[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal(9, settings.CurrentValue.TopProcessCount);
        Assert.Empty((await monitor.CollectMetricsAsync()).TopProcesses!);
        Assert.Equal("secret", settings.CurrentValue.ApiKey);
        Assert.True(File.Exists(Path.Combine(state, "remote-config.json")));
        var reportHandler = new CaptureHandler();
        await new MetricsReporter(NullLogger<MetricsReporter>.Instance, new HttpClient(reportHandler),
                services.GetRequiredService<IMetricsSpool>(), Options.Create(settings.CurrentValue),
                services.GetRequiredService<RemoteSettingsStore>())
            .ReportMetricsAsync(new SystemMetrics());
        Assert.Equal("v7", reportHandler.Requests[0].Request.Headers.GetValues("X-Agent-Config-Version").Single());
    }

    [Fact]
    public void Only_allowed_keys_apply_and_local_script_checks_survive_a_remote_push()
    {
        var target = new MonitorSettings
        {
            Checks = [new CheckDefinition { Name = "disk-script", Type = "script", Script = "disk.sh" }],
        };
        var overrides = JsonNode.Parse("""
            {
              "collectionintervalseconds": 5,
              "TopProcessCount": "many",
              "MaxEventLogEntries": null,
              "ApiEndpoint": "https://elsewhere/api/metrics",
              "ExcludedServices": ["Spooler"],
              "Checks": [
                { "Name": "web", "Type": "http", "Url": "https://web", "Script": "evil.ps1" },
                { "Name": "remote-script", "Type": "script", "Script": "evil.ps1" },
                { "Name": "disk-script", "Type": "tcp", "Host": "h", "Port": 1 }
              ]
            }
            """)!.AsObject();

        var (applied, ignored) = RemoteSettingsApplier.Apply(target, overrides);

        Assert.Equal(["ExcludedServices", "Checks"], applied);
        Assert.Equal(5, ignored.Count);
        Assert.Equal(60, target.CollectionIntervalSeconds);
        Assert.Equal("http://localhost:5000/api/metrics", target.ApiEndpoint);
        Assert.Equal(["Spooler"], target.ExcludedServices);
        Assert.Equal([("web", "http", null), ("disk-script", "script", "disk.sh")],
            target.Checks.Select(c => (c.Name, c.Type, c.Script)));

        // A null list is bad data too: the local checks stay, a nullable list may be reset.
        target.EventLogs = ["Security"];
        (applied, ignored) = RemoteSettingsApplier.Apply(target, new JsonObject { ["Checks"] = null, ["EventLogs"] = null });
        Assert.Equal(["EventLogs"], applied);
        Assert.Equal(["Checks (null)"], ignored);
        Assert.Equal(2, target.Checks.Count);
        Assert.Null(target.EventLogs);
    }

    [Fact]
    public void The_store_signals_only_a_new_version_and_reloads_it_after_a_restart()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MonitorSettings:EnableRemoteConfig"] = "true",
            ["MonitorSettings:StateDirectory"] = Wait.TempDirectory(),
        }).Build();
        var store = new RemoteSettingsStore(configuration, NullLogger<RemoteSettingsStore>.Instance);

        var token = store.GetChangeToken();
        Assert.True(store.Update("v1", new JsonObject { ["TopProcessCount"] = 3 }));
        Assert.True(token.HasChanged);
        token = store.GetChangeToken();
        Assert.False(store.Update("v1", new JsonObject { ["TopProcessCount"] = 9 }));
        Assert.False(token.HasChanged);

        var restarted = new RemoteSettingsStore(configuration, NullLogger<RemoteSettingsStore>.Instance);
        Assert.Equal(("v1", 3), (restarted.Version, (int)restarted.Settings["TopProcessCount"]!));
    }
}
