using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using WindowsMonitor.Agent;
using WindowsMonitor.Service.Services;

namespace WindowsMonitor.Tests;

public class StartAndReleaseTests
{
    private static (int ExitCode, string Output) RunService(string workingDirectory, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(WindowsPlatform).Assembly.Location);
        args.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void Generated_keys_sign_a_release_that_verifies_and_a_missing_argument_prints_the_usage()
    {
        var directory = Wait.TempDirectory();
        var (exit, keys) = RunService(directory, "generate-update-keys");
        Assert.Equal(0, exit);
        var privateKey = keys[keys.IndexOf("-----BEGIN PRIVATE KEY-----")..(keys.IndexOf("-----END PRIVATE KEY-----") + 25)];
        var publicKey = keys[keys.IndexOf("-----BEGIN PUBLIC KEY-----")..(keys.IndexOf("-----END PUBLIC KEY-----") + 24)];
        File.WriteAllText(Path.Combine(directory, "private.pem"), privateKey);
        var release = Path.Combine(directory, "release.zip");
        File.WriteAllBytes(release, [1, 2, 3, 4]);

        var (signExit, signature) = RunService(directory, "sign-release", release, "private.pem");

        Assert.Equal(0, signExit);
        Assert.True(ReleaseSignature.Verify(release, signature, publicKey));
        var (usageExit, usage) = RunService(directory, "sign-release", release);
        Assert.Equal(2, usageExit);
        Assert.Contains("Usage:", usage);
    }

    [Fact]
    public void A_signature_fails_for_a_changed_file_another_key_or_malformed_input()
    {
        var file = Path.Combine(Wait.TempDirectory(), "release.zip");
        File.WriteAllText(file, "release");
        var (privateKey, publicKey) = ReleaseSignature.GenerateKeys();
        var signature = ReleaseSignature.Sign(file, privateKey);

        Assert.False(ReleaseSignature.Verify(file, signature, ReleaseSignature.GenerateKeys().PublicKeyPem));
        Assert.False(ReleaseSignature.Verify(file, "not base64!", publicKey));
        Assert.False(ReleaseSignature.Verify(file, signature, "bm90IGEga2V5"));
        File.AppendAllText(file, "tampered");
        Assert.False(ReleaseSignature.Verify(file, signature, publicKey));
    }

    [Fact]
    public void The_service_refuses_to_start_without_an_api_key()
    {
        var (exit, output) = RunService(Wait.TempDirectory(), "--MonitorSettings:ApiEndpoint=http://localhost:5000/api/metrics");

        Assert.Equal(1, exit);
        Assert.Contains("MonitorSettings:ApiKey is required", output);
    }

    [Theory]
    [InlineData("http://hub.example.com/api/metrics", "60", "30", "must use HTTPS")]
    [InlineData("https://hub.example.com/api/metrics", "9", "30", "at least 10 seconds")]
    [InlineData("https://hub.example.com/api/metrics", "60", "301", "between 5 and 300")]
    [InlineData("not a uri", "60", "30", "not a valid URI")]
    [InlineData("http://127.0.0.1:5000/api/metrics", "60", "30", null)]
    public void Validation_rejects_plain_http_to_a_remote_host_and_timings_out_of_range(
        string endpoint, string interval, string timeout, string? error)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["MonitorSettings:ApiKey"] = "key",
            ["MonitorSettings:ApiEndpoint"] = endpoint,
            ["MonitorSettings:CollectionIntervalSeconds"] = interval,
            ["MonitorSettings:TimeoutSeconds"] = timeout,
        }).Build();

        if (error is null)
        {
            Assert.Equal(endpoint, AgentHost.Validate(configuration).ApiEndpoint);
        }
        else
        {
            Assert.Contains(error, Assert.Throws<InvalidOperationException>(() => AgentHost.Validate(configuration)).Message);
        }
    }
}
