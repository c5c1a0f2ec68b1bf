/*
 * Entry point of the monitoring service. Two admin commands for release signing are answered first
 * and then exit. Otherwise Serilog logging is set up, the agent's settings and services are
 * registered on a generic host, and the host runs until it stops. Logging exists before the host
 * is built, so startup failures are logged too. Exit codes are 0 for a normal end, 1 when startup
 * or the host throws, and 2 for bad sign-release arguments.
 */
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;
using Serilog.Events;
using WindowsMonitor.Agent;
using WindowsMonitor.Agent.Configuration;
using WindowsMonitor.Service;
using WindowsMonitor.Service.Services;

if (args.Length > 0 && (
        args[0] == "generate-update-keys"
            || args[0] == "sign-release"))
{
    // Admin utilities, handled before logging and the host are set up.
    if (args[0] == "generate-update-keys")
    {
        var keys = ReleaseSignature.GenerateKeys();
        Console.WriteLine("Private key (keep it offline; it signs releases):");
        Console.WriteLine(keys.PrivateKeyPem);
        Console.WriteLine("Public key (MonitorSettings:UpdatePublicKey, to trust other keys than the one built into the release):");
        Console.WriteLine(keys.PublicKeyPem);
        return 0;
    }

    // Only sign-release gets here, and it needs exactly the release file and the key file. Extra
    // arguments after generate-update-keys are ignored above.
    if (args.Length != 3)
    {
        Console.Error.WriteLine("Usage: WindowsMonitor.Service sign-release <release file> <private key PEM file>");
        return 2;
    }

    // The key file is read in full as PEM text and the signature is printed to standard output.
    // This runs before the try block below, so its exceptions are not logged as fatal.
    Console.WriteLine(ReleaseSignature.Sign(args[1], File.ReadAllText(args[2])));
    return 0;
}

var logDir = Path.Combine(AppContext.BaseDirectory, "logs");
// Log files go to a logs folder beside the executable. A new file starts each day, or early when a
// file reaches 10 MB, and the newest 30 files are kept.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.Console(
        outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(
        path: Path.Combine(logDir, "windowsmonitor-.log"),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 30,
        fileSizeLimitBytes: 10 * 1024 * 1024,
        rollOnFileSizeLimit: true,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateLogger();

try
{
    Log.Information("Starting WindowsMonitor Service");

    var builder = Host.CreateApplicationBuilder(args);

    builder.Services.AddSerilog();

    MonitorSettings settings = builder.AddMonitoringAgent();
    Log.Information(
        "Configuration validated. Endpoint: {Endpoint}",
        settings.ApiEndpoint);

    builder.Services.AddSingleton<AgentPlatform, WindowsPlatform>();
    builder.Services.AddSingleton<IUpdateCollector, WindowsUpdateCollector>();
    builder.Services.AddSingleton<IHostInfoCollector, HostInfoCollector>();
    builder.Services.AddSingleton<UpdateConfirmation>();
    // Resolving through the factory makes the handler the same UpdateConfirmation singleton, not a
    // second instance.
    builder.Services.AddSingleton<IReportDeliveredHandler>(sp => sp.GetRequiredService<UpdateConfirmation>());
    builder.Services.AddSingleton<IUpdateSource, HubUpdateSource>();
    builder.Services.AddSingleton<IUpdateInstaller, WindowsUpdateInstaller>();
    builder.Services.AddHostedService<UpdateWorker>();

    // Run as a Windows service when started by the Service Control Manager;
    // otherwise (console, debugging) this is a no-op.
    builder.Services.AddWindowsService(options =>
    {
        options.ServiceName = "WindowsMonitor";
    });
    builder.Services.AddSingleton<SystemShutdownFlag>();
    // This is registered after AddWindowsService, so when the process runs under the Service
    // Control Manager, this lifetime is the one resolved for IHostLifetime.
    if (WindowsServiceHelpers.IsWindowsService())
        builder.Services.AddSingleton<IHostLifetime, AgentServiceLifetime>();

    IHost host = builder.Build();
    host.Run();
    return 0;
}
catch (Exception ex)
{
    Log.Fatal(ex, "WindowsMonitor Service terminated unexpectedly");
    return 1;
}
finally
{
    Log.CloseAndFlush();
}
