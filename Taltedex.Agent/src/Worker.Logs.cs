using Athena.Shared.Grpc;
using Taltedex.Agent.Handlers;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's agent-log requests.
/// </summary>
public partial class Worker
{
    private Task HandleFetchAgentLogsAsync(ServerConnection connection, ServerMessage message)
        => new FetchAgentLogsHandler(_configuration, _logFileTailer, _logger).HandleAsync(connection, message);
}
