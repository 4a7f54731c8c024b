using Athena.Shared.Grpc;

namespace Taltedex.Agent.Services;

/// <summary>
/// Runs the agent's connections to all of its servers side by side.
/// </summary>
public class ServerConnectionManager : IAsyncDisposable
{
    private readonly ILogger<ServerConnectionManager> _logger;
    private readonly List<ServerConnection> _connections = new();

    public ServerConnectionManager(ILogger<ServerConnectionManager> logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<ServerConnection> Connections => _connections;

    public void AddConnection(ServerConnection connection) => _connections.Add(connection);

    /// <summary>
    /// Runs every connection until stopped; connections that give up stay Failed until then.
    /// </summary>
    public async Task RunAllAsync(CancellationToken cancellationToken)
    {
        await Task.WhenAll(_connections.Select(c => c.RunAsync(cancellationToken)));
        if (!cancellationToken.IsCancellationRequested)
            _logger.LogError("No server connection is left running");
        try
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Sends the message to every Connected server; a failure on one does not stop the others.
    /// </summary>
    public async Task BroadcastMessageAsync(AgentMessage message)
    {
        foreach (var connection in _connections.Where(c => c.State == ServerConnectionState.Connected))
        {
            try
            {
                await connection.SendMessageAsync(message);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[{ServerName}] Broadcast failed: {Error}", connection.ServerName, ex.Message);
            }
        }
    }

    public async Task DisconnectAllAsync(string reason)
    {
        await Task.WhenAll(_connections.Select(c => c.DisconnectAsync(reason)));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var connection in _connections)
            await connection.DisposeAsync();
        _connections.Clear();
    }
}
