/*
 * Reads machine certificate stores and maps which certificates the machine serves, so a
 * certificate found in a store can be linked to the HTTPS and RDP endpoints that use it.
 * ReadBindings keys its result by uppercase hex thumbprint, looked up case-insensitively, and
 * lists one label per endpoint.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using WindowsMonitor.Agent;

namespace WindowsMonitor.Service.Services;

public class WindowsCertificateSource : ICertificateSource
{
    // Where the machine serves certificates: HTTP.sys keeps one binding per ip:port,
    // SNI bindings one per host name; RDP has one certificate of its own.
    private const string HttpParameters = @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters";
    private const string RdpTcp = @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp";

    public IReadOnlyList<X509Certificate2> Read(string storeName)
    {
        using var store = new X509Store(storeName, StoreLocation.LocalMachine);

        // With OpenExistingOnly, a store name that does not exist fails instead of creating an
        // empty store.
        store.Open(OpenFlags.OpenExistingOnly);

        // The certificates are copied into a new collection before the store is disposed at the
        // end of the method.
        return [.. store.Certificates.Cast<X509Certificate2>()];
    }

    // The thumbprint is the hex of the raw SHA-1 hash stored with each binding.
    public IReadOnlyDictionary<string, List<string>> ReadBindings()
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        if (!OperatingSystem.IsWindows())
            return result;

        foreach (string kind in new[] { "SslBindingInfo", "SslSniBindingInfo" })
        {
            using RegistryKey? bindings = Registry.LocalMachine.OpenSubKey(HttpParameters + @"\" + kind);

            if (bindings is null)
                continue;

            foreach (string name in bindings.GetSubKeyNames())
            {
                using RegistryKey? binding = bindings.OpenSubKey(name);

                Serve(binding?.GetValue("SslCertHash") as byte[], "https " + name, result);
            }
        }

        using (RegistryKey? rdp = Registry.LocalMachine.OpenSubKey(RdpTcp))
            Serve(rdp?.GetValue("SSLCertificateSHA1Hash") as byte[], "RDP", result);

        return result;
    }

    private static void Serve(byte[]? hash, string binding, Dictionary<string, List<string>> result)
    {
        if (hash is not { Length: > 0 })
            return;

        // Convert.ToHexString gives uppercase hex; for example, bytes 0xAB 0x01 become AB01.
        string key = Convert.ToHexString(hash);

        if (!result.TryGetValue(key, out List<string>? bindings))
            result[key] = bindings = [];

        // A label seen twice for one hash is listed once, while different labels for the same hash
        // accumulate.
        if (!bindings.Contains(binding))
            bindings.Add(binding);
    }
}
