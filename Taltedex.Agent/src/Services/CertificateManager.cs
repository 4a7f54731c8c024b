using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Athena.Shared.Grpc;
using Taltedex.Agent.Configuration;
using Microsoft.Extensions.Options;

namespace Taltedex.Agent.Services;

/// <summary>
/// The agent's state for one server, kept as state.json in the server's folder.
/// </summary>
public class AgentState
{
    public Guid? AgentId { get; set; }
    public DateTime? RegisteredAt { get; set; }
    public DateTime? CertificateExpiresAt { get; set; }
    public DateTime? LastHeartbeat { get; set; }
    public DateTime? LastRenewal { get; set; }
    public Dictionary<string, string> ServerConfig { get; set; } = new();
}

/// <summary>
/// Keeps one server's identity in its folder: the agent's certificate with its private key
/// (agent.pfx), the CA certificate the server returned (ca.crt) and state.json.
/// </summary>
public class CertificateManager
{
    public const string CertificateFileName = "agent.pfx";
    public const string CaCertificateFileName = "ca.crt";
    public const string StateFileName = "state.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ILogger<CertificateManager> _logger;
    private readonly IOptionsMonitor<AgentSettings> _settingsMonitor;
    private readonly object _stateLock = new();
    private RSA? _pendingKey;

    private CertificateManager(ILogger<CertificateManager> logger, IOptionsMonitor<AgentSettings> settingsMonitor, string serverDataPath)
    {
        _logger = logger;
        _settingsMonitor = settingsMonitor;
        ServerDataPath = serverDataPath;
    }

    public static CertificateManager CreateForServer(ILogger<CertificateManager> logger, IOptionsMonitor<AgentSettings> settingsMonitor, string serverDataPath)
        => new(logger, settingsMonitor, serverDataPath);

    public string ServerDataPath { get; }

    private string CertificatePath => Path.Combine(ServerDataPath, CertificateFileName);
    private string CaCertificatePath => Path.Combine(ServerDataPath, CaCertificateFileName);
    private string StatePath => Path.Combine(ServerDataPath, StateFileName);

    public bool HasCertificate => File.Exists(CertificatePath) && LoadState().AgentId != null;

    /// <summary>
    /// True when the certificate expires within CertificateRenewalDays.
    /// </summary>
    public bool NeedsRenewal
    {
        get
        {
            var expiresAt = LoadState().CertificateExpiresAt;
            return expiresAt != null && expiresAt.Value <= DateTime.Now.AddDays(_settingsMonitor.CurrentValue.CertificateRenewalDays);
        }
    }

    public AgentState LoadState()
    {
        lock (_stateLock)
        {
            if (!File.Exists(StatePath))
                return new AgentState();
            try
            {
                return JsonSerializer.Deserialize<AgentState>(File.ReadAllText(StatePath)) ?? new AgentState();
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Unreadable state file {Path}, starting from an empty state", StatePath);
                return new AgentState();
            }
        }
    }

    /// <summary>
    /// Reads, changes and writes state.json under one lock.
    /// </summary>
    public void UpdateState(Action<AgentState> update)
    {
        lock (_stateLock)
        {
            var state = LoadState();
            update(state);
            // Written aside and moved in, so a reader such as TaltedexCLI never sees a half-written file.
            File.WriteAllText(StatePath + ".tmp", JsonSerializer.Serialize(state, JsonOptions));
            File.Move(StatePath + ".tmp", StatePath, overwrite: true);
        }
    }

    public X509Certificate2? LoadCertificate()
        => File.Exists(CertificatePath) ? X509CertificateLoader.LoadPkcs12FromFile(CertificatePath, null) : null;

    public string? LoadCaCertificatePem()
        => File.Exists(CaCertificatePath) ? File.ReadAllText(CaCertificatePath) : null;

    /// <summary>
    /// Makes a new key pair and returns a PEM certificate request for it; the key waits for SaveCertificate.
    /// </summary>
    public string CreateCertificateRequest()
    {
        _pendingKey = RSA.Create(2048);
        var request = new CertificateRequest($"CN={Environment.MachineName}", _pendingKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSigningRequestPem();
    }

    /// <summary>
    /// Stores the signed certificate with the pending key, the CA and the identity in state.json.
    /// </summary>
    public void SaveCertificate(CertificateResponse response, bool renewal)
    {
        if (_pendingKey == null)
            throw new InvalidOperationException("No certificate request is pending");

        using var signed = X509Certificate2.CreateFromPem(response.CertificatePem);
        using var withKey = signed.CopyWithPrivateKey(_pendingKey);
        File.WriteAllBytes(CertificatePath, withKey.Export(X509ContentType.Pkcs12));
        if (!string.IsNullOrEmpty(response.CaCertificatePem))
            File.WriteAllText(CaCertificatePath, response.CaCertificatePem);
        _pendingKey.Dispose();
        _pendingKey = null;

        UpdateState(state =>
        {
            if (Guid.TryParse(response.AgentId, out var agentId))
                state.AgentId = agentId;
            if (renewal)
                state.LastRenewal = DateTime.Now;
            else
                state.RegisteredAt = DateTime.Now;
            state.CertificateExpiresAt = signed.NotAfter;
        });
        _logger.LogInformation("Certificate stored in {Path}, expires {Expiry}", CertificatePath, signed.NotAfter);
    }
}
