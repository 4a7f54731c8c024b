using System.Text.Json;
using TaltedexCLI.Models;

namespace TaltedexCLI.Services;

/// <summary>
/// Reads the state.json the agent keeps per server.
/// </summary>
public static class StateService
{
    // The agent writes PascalCase names; reading ignores case so either casing is accepted.
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The state of one server; null when it has no state.json.
    /// </summary>
    public static AgentState? ReadServerState(string serverName) =>
        Read(Path.Combine(PathService.GetServerPath(serverName), "state.json"));

    /// <summary>
    /// The state of the first server in Agent:Servers; null when there is none or no file.
    /// </summary>
    public static AgentState? ReadState() => GetStatePath() is { } path ? Read(path) : null;

    /// <summary>
    /// The state.json path of the first server in Agent:Servers; null when no server is configured.
    /// </summary>
    public static string? GetStatePath()
    {
        var first = ConfigService.ReadServers().FirstOrDefault();
        return first is null ? null : Path.Combine(PathService.GetServerPath(first.Name), "state.json");
    }

    private static AgentState? Read(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<AgentState>(File.ReadAllText(path), ReadOptions) : null;
}
