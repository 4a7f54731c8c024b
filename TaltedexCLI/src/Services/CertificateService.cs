using System.Security.Cryptography.X509Certificates;

namespace TaltedexCLI.Services;

/// <summary>
/// Reads the agent's certificate (agent.pfx) and the CA certificate (ca.crt), per server or the
/// legacy copies directly under DataPath.
/// </summary>
public static class CertificateService
{
    private const string AgentCertificateFile = "agent.pfx";
    private const string CaCertificateFile = "ca.crt";

    /// <summary>
    /// What the commands show of one certificate; times are local.
    /// </summary>
    public sealed class CertificateInfo
    {
        public required string Subject { get; init; }
        public required string Issuer { get; init; }
        public required string Thumbprint { get; init; }
        public required string SerialNumber { get; init; }
        public required string SignatureAlgorithm { get; init; }
        public DateTime NotBefore { get; init; }
        public DateTime NotAfter { get; init; }
        public bool HasPrivateKey { get; init; }
        public int DaysUntilExpiry => (int)(NotAfter - DateTime.Now).TotalDays;
        public bool IsExpired => NotAfter < DateTime.Now;
    }

    /// <summary>
    /// The certificate the agent holds for one server; null when it has none.
    /// </summary>
    public static CertificateInfo? GetServerCertificateInfo(string serverName) =>
        Read(Path.Combine(PathService.GetServerPath(serverName), AgentCertificateFile), LoadPfx);

    /// <summary>
    /// The legacy agent certificate; null when there is none.
    /// </summary>
    public static CertificateInfo? GetCertificateInfo() => Read(GetCertificatePath(), LoadPfx);

    public static string GetCertificatePath() => Path.Combine(PathService.GetDataPath(), AgentCertificateFile);

    /// <summary>
    /// The legacy CA certificate (PEM); null when there is none.
    /// </summary>
    public static CertificateInfo? GetCaCertificateInfo() =>
        Read(GetCaCertificatePath(), X509CertificateLoader.LoadCertificateFromFile);

    public static string GetCaCertificatePath() => Path.Combine(PathService.GetDataPath(), CaCertificateFile);

    // The agent writes the PKCS#12 file without a password.
    private static X509Certificate2 LoadPfx(string path) => X509CertificateLoader.LoadPkcs12FromFile(path, null);

    private static CertificateInfo? Read(string path, Func<string, X509Certificate2> load)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        using var certificate = load(path);
        return new CertificateInfo
        {
            Subject = certificate.Subject,
            Issuer = certificate.Issuer,
            Thumbprint = certificate.Thumbprint,
            SerialNumber = certificate.SerialNumber,
            SignatureAlgorithm = certificate.SignatureAlgorithm.FriendlyName ?? certificate.SignatureAlgorithm.Value ?? "",
            NotBefore = certificate.NotBefore,
            NotAfter = certificate.NotAfter,
            HasPrivateKey = certificate.HasPrivateKey,
        };
    }
}
