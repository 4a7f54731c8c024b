using Athena.Shared.Grpc;
using Taltedex.Agent.Handlers;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's RustDesk messages and the config request sent when a server connects.
/// </summary>
public partial class Worker
{
    private Task HandleSetRustDeskPasswordAsync(ServerConnection connection, ServerMessage message)
        => new SetRustDeskPasswordHandler(_rustDeskService, _logger).HandleAsync(connection, message);

    private Task HandleRustDeskConfigUpdateAsync(ServerConnection connection, ServerMessage message)
        => new RustDeskConfigUpdateHandler(_rustDeskService, _logger).HandleAsync(connection, message);

    private Task HandleRustDeskConfigResponseAsync(ServerConnection connection, ServerMessage message)
        => new RustDeskConfigResponseHandler(_rustDeskService, _logger).HandleAsync(connection, message);

    /// <summary>
    /// Asks the server for the RustDesk configuration when RustDesk is installed but has none;
    /// the server's RustdeskConfigResponse then applies it.
    /// </summary>
    private async Task CheckAndRequestRustDeskConfigAsync(ServerConnection connection)
    {
        try
        {
            if (!_rustDeskService.IsInstalled() || await _rustDeskService.IsConfiguredAsync())
                return;

            _logger.LogInformation("[{ServerName}] RustDesk is not configured, requesting its configuration", connection.ServerName);
            await connection.SendMessageAsync(new AgentMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                RustdeskConfigRequest = new RustDeskConfigRequest()
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{ServerName}] Failed to check or request RustDesk configuration", connection.ServerName);
        }
    }
}
