namespace TaltedexCLI.Models;

/// <summary>
/// The agent's state.json for one server, as the agent writes it (LastHeartbeat in local time).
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
