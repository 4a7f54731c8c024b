using Athena.Shared.Grpc;
using Taltedex.Agent.Handlers;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's file browser jobs, each done by its handler on the asking connection.
/// </summary>
public partial class Worker
{
    private Task HandleFileBrowserListDrivesAsync(ServerConnection connection, ServerMessage message) =>
        new FileBrowserListDrivesHandler(_fileSystemService, _logger).HandleAsync(connection, message);

    private Task HandleFileBrowserListDirectoryAsync(ServerConnection connection, ServerMessage message) =>
        new FileBrowserListDirectoryHandler(_fileSystemService, _logger).HandleAsync(connection, message);

    private Task HandleFileBrowserReadFileAsync(ServerConnection connection, ServerMessage message) =>
        new FileBrowserReadFileHandler(_fileSystemService, _logger).HandleAsync(connection, message);

    private Task HandleFileBrowserWriteFileAsync(ServerConnection connection, ServerMessage message) =>
        new FileBrowserWriteFileHandler(_fileSystemService, _logger).HandleAsync(connection, message);

    private Task HandleFileBrowserCreateFileAsync(ServerConnection connection, ServerMessage message) =>
        new FileBrowserCreateFileHandler(_fileSystemService, _logger).HandleAsync(connection, message);

    private Task HandleFileBrowserDeleteFileAsync(ServerConnection connection, ServerMessage message) =>
        new FileBrowserDeleteFileHandler(_fileSystemService, _logger).HandleAsync(connection, message);

    private Task HandleFileBrowserCreateDirectoryAsync(ServerConnection connection, ServerMessage message) =>
        new FileBrowserCreateDirectoryHandler(_fileSystemService, _logger).HandleAsync(connection, message);

    private Task HandleFileBrowserDeleteDirectoryAsync(ServerConnection connection, ServerMessage message) =>
        new FileBrowserDeleteDirectoryHandler(_fileSystemService, _logger).HandleAsync(connection, message);
}
