using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Creates a folder.
/// </summary>
public class FileBrowserCreateDirectoryHandler(IFileSystemService fileSystem, ILogger logger) : FileBrowserOperationHandler(fileSystem, logger)
{
    /// <summary>
    /// Only the change is made here; Answer puts the outcome in the CreateDirectory result slot, so
    /// the server can tell which request it answers.
    /// </summary>
    protected override Task ChangeAsync(ServerMessage message) =>
        FileSystem.CreateDirectoryAsync(message.FileBrowserCreateDirectory.Path);

    protected override AgentMessage Answer(FileBrowserOperationResponse result) => new() { FileBrowserCreateDirectoryResult = result };
}
