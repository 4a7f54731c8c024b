using Athena.Shared.Grpc;
using Taltedex.Agent.Handlers;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's registry messages, each answered by its handler through IRegistryService.
/// </summary>
public partial class Worker
{
    private Task HandleRegistryGetSubKeysAsync(ServerConnection connection, ServerMessage message) =>
        new RegistryGetSubKeysHandler(_registryService, _logger).HandleAsync(connection, message);

    private Task HandleRegistryGetValuesAsync(ServerConnection connection, ServerMessage message) =>
        new RegistryGetValuesHandler(_registryService, _logger).HandleAsync(connection, message);

    private Task HandleRegistrySetValueAsync(ServerConnection connection, ServerMessage message) =>
        new RegistrySetValueHandler(_registryService, _logger).HandleAsync(connection, message);

    private Task HandleRegistryDeleteValueAsync(ServerConnection connection, ServerMessage message) =>
        new RegistryDeleteValueHandler(_registryService, _logger).HandleAsync(connection, message);

    private Task HandleRegistryCreateKeyAsync(ServerConnection connection, ServerMessage message) =>
        new RegistryCreateKeyHandler(_registryService, _logger).HandleAsync(connection, message);

    private Task HandleRegistryDeleteKeyAsync(ServerConnection connection, ServerMessage message) =>
        new RegistryDeleteKeyHandler(_registryService, _logger).HandleAsync(connection, message);

    private Task HandleRegistryExportKeyAsync(ServerConnection connection, ServerMessage message) =>
        new RegistryExportKeyHandler(_registryService, _logger).HandleAsync(connection, message);

    private Task HandleRegistrySearchAsync(ServerConnection connection, ServerMessage message) =>
        new RegistrySearchHandler(_registryService, _logger).HandleAsync(connection, message);
}
