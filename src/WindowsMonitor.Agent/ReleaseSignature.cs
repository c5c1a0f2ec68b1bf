using System.Reflection;
using System.Security.Cryptography;
using WindowsMonitor.Agent.Configuration;

namespace WindowsMonitor.Agent;

/// <summary>ECDSA (P-256, SHA-256) signatures over release files, plus their SHA-256
/// hash. The public key is either configured or embedded at publish time
/// (UpdatePublicKey metadata), so a server without the private key can neither swap
/// the binary (hash) nor forge a new release (signature).</summary>
public static class ReleaseSignature
{
    /// <summary>Creates a new P-256 key pair as PEM text.</summary>
    public static (string PrivateKeyPem, string PublicKeyPem) GenerateKeys()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>Base64 signature of the file's contents.</summary>
    public static string Sign(string filePath, string privateKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        using var stream = File.OpenRead(filePath);
        return Convert.ToBase64String(ecdsa.SignData(stream, HashAlgorithmName.SHA256));
    }

    /// <summary>Checks a base64 signature against the file. The public key may be PEM
    /// or bare base64 SubjectPublicKeyInfo; a malformed signature or key yields false.</summary>
    public static bool Verify(string filePath, string signatureBase64, string publicKey)
    {
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        using var ecdsa = ECDsa.Create();
        try
        {
            if (publicKey.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                ecdsa.ImportFromPem(publicKey);
            }
            else
            {
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or CryptographicException)
        {
            return false;
        }

        using var stream = File.OpenRead(filePath);
        return ecdsa.VerifyData(stream, signature, HashAlgorithmName.SHA256);
    }

    /// <summary>Lower-case hex SHA-256 of the file.</summary>
    public static string Sha256Of(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>The configured UpdatePublicKey, else the build-embedded one.</summary>
    public static string? PublicKeyFor(MonitorSettings settings) =>
        string.IsNullOrWhiteSpace(settings.UpdatePublicKey) ? EmbeddedPublicKey : settings.UpdatePublicKey;

    /// Read from the assembly's "UpdatePublicKey" metadata attribute.
    public static string? EmbeddedPublicKey { get; } = typeof(ReleaseSignature).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "UpdatePublicKey" && !string.IsNullOrWhiteSpace(a.Value))?.Value;
}
