namespace Taltedex.Agent.Configuration;

/// <summary>
/// The "Agent" section of appsettings.json; the keys and defaults are those the CLI's ConfigService edits.
/// </summary>
public class AgentSettings
{
    public List<ServerEntry> Servers { get; set; } = new();
    public int HeartbeatIntervalSeconds { get; set; } = 30;
    public int StatusUpdateIntervalSeconds { get; set; } = 60;
    public string DataPath { get; set; } = string.Empty;
    public bool ValidateServerCertificate { get; set; } = true;
    public int CertificateRenewalDays { get; set; } = 7;
    public int ConnectionTimeoutSeconds { get; set; } = 30;
    public int ReconnectDelaySeconds { get; set; } = 10;
    // 0 = no limit
    public int MaxReconnectAttempts { get; set; } = 0;
}

/// <summary>
/// One server of "Agent:Servers".
/// </summary>
public class ServerEntry
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? RegistrationToken { get; set; }
    public bool Enabled { get; set; } = true;
}
