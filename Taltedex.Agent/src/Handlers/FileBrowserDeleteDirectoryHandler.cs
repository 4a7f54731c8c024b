using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Deletes a folder, with its contents only when the server asks for a recursive delete.
/// </summary>
public class FileBrowserDeleteDirectoryHandler(IFileSystemService fileSystem, ILogger logger) : FileBrowserOperationHandler(fileSystem, logger)
{
    protected override Task ChangeAsync(ServerMessage message) =>
        FileSystem.DeleteDirectoryAsync(message.FileBrowserDeleteDirectory.Path, message.FileBrowserDeleteDirectory.Recursive);

    protected override AgentMessage Answer(FileBrowserOperationResponse result) => new() { FileBrowserDeleteDirectoryResult = result };
}
