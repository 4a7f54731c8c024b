using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Creates a new file with the content the server sent.
/// </summary>
public class FileBrowserCreateFileHandler(IFileSystemService fileSystem, ILogger logger) : FileBrowserOperationHandler(fileSystem, logger)
{
    protected override Task ChangeAsync(ServerMessage message) =>
        FileSystem.CreateFileAsync(message.FileBrowserCreateFile.Path, message.FileBrowserCreateFile.Content.ToByteArray());

    protected override AgentMessage Answer(FileBrowserOperationResponse result) => new() { FileBrowserCreateFileResult = result };
}
