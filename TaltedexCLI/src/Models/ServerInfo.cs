namespace TaltedexCLI.Models;

/// <summary>
/// One entry of Agent:Servers in appsettings.json.
/// </summary>
public class ServerInfo
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? RegistrationToken { get; set; }
    public bool Enabled { get; set; } = true;
}
