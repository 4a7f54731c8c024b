using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Deletes a file.
/// </summary>
public class FileBrowserDeleteFileHandler(IFileSystemService fileSystem, ILogger logger) : FileBrowserOperationHandler(fileSystem, logger)
{
    /// <summary>
    /// Answer puts the outcome in the DeleteFile result slot, so the server can tell it from other
    /// file operations.
    /// </summary>
    protected override Task ChangeAsync(ServerMessage message) =>
        FileSystem.DeleteFileAsync(message.FileBrowserDeleteFile.Path);

    protected override AgentMessage Answer(FileBrowserOperationResponse result) => new() { FileBrowserDeleteFileResult = result };
}
