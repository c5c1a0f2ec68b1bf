using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using WindowsMonitor.Contracts;

namespace WindowsMonitor.Agent;

/// <summary>
/// The local certificate store as the CERT payload component: the certificates
/// themselves, plus a listener-thumbprint-to-bindings map read from the agent
/// platform's binding source.
/// </summary>
public class CertificateCollector
{
    /// <summary>Hard cap on CERT payload entries.</summary>
    public const int MaxCertificates = 200;

    private readonly ICertificateSource _source;
    private readonly IReadOnlyList<string> _stores;
    private readonly int _ignoreExpiredDaysAgo;
    private readonly ILogger _logger;
    private readonly Func<DateTime> _utcNow;
    private readonly bool _requirePrivateKey;

    public CertificateCollector(ICertificateSource source, IEnumerable<string> stores, int ignoreExpiredDaysAgo, ILogger logger, Func<DateTime>? utcNow = null, bool requirePrivateKey = true)
    {
        _requirePrivateKey = requirePrivateKey;
        _source = source;
        // Blank names are dropped and case-insensitive duplicates collapse, so each store is
        // opened at most once per collection. Order is kept, and it decides which store a
        // duplicate certificate is reported under.
        _stores = stores.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A negative window counts as zero, so certificates are skipped as soon as they expire.
        _ignoreExpiredDaysAgo = Math.Max(0, ignoreExpiredDaysAgo);
        _logger = logger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public List<CertificateInfo> Collect()
    {
        IReadOnlyDictionary<string, List<string>> bindings;
        try
        {
            bindings = _source.ReadBindings();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read certificate bindings");
            // A failed binding read only loses the bindings, apart from the RDP one added in
            // Describe. Certificates are still reported.
            bindings = new Dictionary<string, List<string>>();
        }

        // With 30 days, a certificate that expired 29 days ago is still reported, and one that
        // expired 31 days ago is not.
        var cutoff = _utcNow().AddDays(-_ignoreExpiredDaysAgo);

        // Certificates present in more than one of the configured stores are
        // reported once, under the first store that has them. Once the cap is
        // reached, further certificates are skipped.
        var byThumbprint = new Dictionary<string, CertificateInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var store in _stores)
        {
            IReadOnlyList<X509Certificate2> certificates;
            try
            {
                certificates = _source.Read(store);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not open certificate store {Store}", store);
                continue;
            }

            foreach (var cert in certificates)
            {
                // Every certificate from the source is disposed here, skipped or not. Because &&
                // binds tighter than ||, the private-key flag gates only the HasPrivateKey test,
                // and the expiry and cap tests always apply.
                using (cert)
                {
                    // Certificates without a usable private key (public-only) are
                    // not reported when a private key is required.
                    //
                    // NotAfter is compared in UTC to the UTC cutoff: the instant is
                    // what the protocol carries, and comparing instants rather than
                    // local wall-clock times makes the ignore-expired window correct
                    // in any time zone.
                    if (_requirePrivateKey && !cert.HasPrivateKey || cert.NotAfter.ToUniversalTime() < cutoff || byThumbprint.Count >= MaxCertificates)
                    {
                        continue;
                    }

                    var info = Describe(store, cert, bindings);
                    // The first store's record wins. The cap counts distinct thumbprints, so
                    // duplicates never use it up.
                    byThumbprint.TryAdd(info.Thumbprint, info);
                }
            }
        }

        // Soonest expiry first.
        return byThumbprint.Values.OrderBy(c => c.NotAfter).ToList();
    }

    /// <summary>
    /// Builds the contracts record for one certificate, attaching its listener
    /// bindings by thumbprint. Pure: an already-open certificate in, a record
    /// out — which is what lets the certificate source be swapped per platform
    /// without this logic moving with it.
    /// </summary>
    public static CertificateInfo Describe(string store, X509Certificate2 cert, IReadOnlyDictionary<string, List<string>> bindings)
    {
        var thumbprint = cert.Thumbprint.ToUpperInvariant();
        // This is a copy, so adding RDP never changes the shared bindings map.
        var certBindings = bindings.TryGetValue(thumbprint, out var mapped)
            ? new List<string>(mapped)
            : new List<string>();

        // The RDP listener isn't an IIS or Service Fabric binding, but a
        // server certificate in the Remote Desktop machine store is the one
        // it presents.
        if (string.Equals(store, "Remote Desktop", StringComparison.OrdinalIgnoreCase) && !certBindings.Contains("RDP"))
        {
            certBindings.Add("RDP");
        }

        return new CertificateInfo
        {
            Store = Truncate(store, 50),
            Thumbprint = thumbprint,
            Subject = Truncate(cert.Subject, 500),
            Issuer = Truncate(cert.Issuer, 500),
            NotBefore = cert.NotBefore.ToUniversalTime(),
            NotAfter = cert.NotAfter.ToUniversalTime(),
            FriendlyName = string.IsNullOrEmpty(cert.FriendlyName) ? null : Truncate(cert.FriendlyName, 255),
            DnsNames = DnsNames(cert),
            Bindings = certBindings.Count > 0 ? certBindings.Take(20).Select(b => Truncate(b, 255)).ToList() : null,
        };
    }

    private static List<string>? DnsNames(X509Certificate2 cert)
    {
        var san = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
        if (san is null)
        {
            return null;
        }

        try
        {
            // At most 50 names of at most 255 characters each. An empty result becomes null, the
            // same as a missing extension.
            var names = san.EnumerateDnsNames().Take(50).Select(n => Truncate(n, 255)).ToList();
            return names.Count > 0 ? names : null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null passes through unchanged.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value is not null && value.Length > max ? value[..max] : value;
}
