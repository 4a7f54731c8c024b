using Athena.Shared.Grpc;
using Taltedex.Agent.Handlers;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's Windows services messages, each answered by its handler through IWindowsServicesService.
/// </summary>
public partial class Worker
{
    /// <summary>
    /// Each message builds a new handler over the shared service and logger.
    /// </summary>
    private Task HandleServicesGetListAsync(ServerConnection connection, ServerMessage message) =>
        new ServicesGetListHandler(_windowsServicesService, _logger).HandleAsync(connection, message);

    private Task HandleServicesGetDetailsAsync(ServerConnection connection, ServerMessage message) =>
        new ServicesGetDetailsHandler(_windowsServicesService, _logger).HandleAsync(connection, message);

    private Task HandleServicesControlAsync(ServerConnection connection, ServerMessage message) =>
        new ServicesControlHandler(_windowsServicesService, _logger).HandleAsync(connection, message);

    private Task HandleServicesSetStartupTypeAsync(ServerConnection connection, ServerMessage message) =>
        new ServicesSetStartupTypeHandler(_windowsServicesService, _logger).HandleAsync(connection, message);

    private Task HandleServicesGetRecoveryAsync(ServerConnection connection, ServerMessage message) =>
        new ServicesGetRecoveryHandler(_windowsServicesService, _logger).HandleAsync(connection, message);

    private Task HandleServicesSetRecoveryAsync(ServerConnection connection, ServerMessage message) =>
        new ServicesSetRecoveryHandler(_windowsServicesService, _logger).HandleAsync(connection, message);
}
