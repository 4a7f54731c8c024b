using System.Collections.Concurrent;
using Athena.Shared.Grpc;
using Google.Protobuf;

namespace Taltedex.Agent.Services;

/// <summary>
/// Keeps each server's scan definitions and runs them.
/// </summary>
public interface IScanExecutor
{
    void LoadDefinitionsFromDisk(string serverName, string serverDataPath);

    /// <summary>
    /// Replaces the server's definitions, in memory and in its folder.
    /// </summary>
    void SetDefinitions(string serverName, string serverDataPath, IEnumerable<ScanDefinition> definitions);

    IReadOnlyList<ScanDefinition> GetDefinitions(string serverName);

    Task<ScanResults> RunAsync(ScanDefinition definition, CancellationToken cancellationToken);
}

/// <summary>
/// Keeps the definitions per server in memory and as scan-definitions.json in the server's
/// folder, and runs a definition's script through the command executor.
/// </summary>
public class ScanExecutor : IScanExecutor
{
    private const string DefinitionsFileName = "scan-definitions.json";

    private readonly ILogger<ScanExecutor> _logger;
    private readonly ICommandExecutor _commandExecutor;
    private readonly ConcurrentDictionary<string, IReadOnlyList<ScanDefinition>> _definitions = new();

    public ScanExecutor(ILogger<ScanExecutor> logger, ICommandExecutor commandExecutor)
    {
        _logger = logger;
        _commandExecutor = commandExecutor;
    }

    public void LoadDefinitionsFromDisk(string serverName, string serverDataPath)
    {
        var path = Path.Combine(serverDataPath, DefinitionsFileName);
        if (!File.Exists(path))
            return;
        try
        {
            var stored = JsonParser.Default.Parse<PushScanDefinitionsRequest>(File.ReadAllText(path));
            _definitions[serverName] = stored.Definitions.ToList();
            _logger.LogInformation("[{ServerName}] Loaded {Count} scan definitions", serverName, stored.Definitions.Count);
        }
        catch (Exception ex)
        {
            // An unreadable file leaves the server without definitions until it pushes them again.
            _logger.LogWarning(ex, "[{ServerName}] Could not load scan definitions from {Path}", serverName, path);
        }
    }

    public void SetDefinitions(string serverName, string serverDataPath, IEnumerable<ScanDefinition> definitions)
    {
        var stored = new PushScanDefinitionsRequest { Definitions = { definitions } };
        File.WriteAllText(Path.Combine(serverDataPath, DefinitionsFileName), JsonFormatter.Default.Format(stored));
        _definitions[serverName] = stored.Definitions.ToList();
    }

    public IReadOnlyList<ScanDefinition> GetDefinitions(string serverName)
        => _definitions.TryGetValue(serverName, out var definitions) ? definitions : [];

    public async Task<ScanResults> RunAsync(ScanDefinition definition, CancellationToken cancellationToken)
    {
        var results = new ScanResults { ScanDefinitionId = definition.Id, Name = definition.Name };
        try
        {
            var result = await _commandExecutor.ExecuteAsync(new ExecuteCommandRequest
            {
                CommandId = Guid.NewGuid().ToString(),
                CommandType = definition.Interpreter,
                Command = definition.Script,
                TimeoutSeconds = definition.TimeoutSeconds
            }, cancellationToken);

            results.Success = result.Status == CommandExecutionStatus.Completed;
            results.ExitCode = result.ExitCode;
            results.Output = result.Stdout ?? string.Empty;
            results.Error = string.Join("\n", new[] { result.ErrorMessage, result.Stderr }.Where(s => !string.IsNullOrEmpty(s)));
            results.StartedAt = new DateTimeOffset(result.StartedAt).ToUnixTimeMilliseconds();
            results.CompletedAt = new DateTimeOffset(result.CompletedAt).ToUnixTimeMilliseconds();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An interpreter this platform lacks fails to start; the server gets that error.
            _logger.LogWarning(ex, "Scan {ScanId} ({Name}) failed to run", definition.Id, definition.Name);
            results.Success = false;
            results.Error = ex.Message;
            results.StartedAt = results.CompletedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }
        return results;
    }
}
