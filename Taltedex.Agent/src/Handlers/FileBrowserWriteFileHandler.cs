using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Writes a file with the content the server sent, replacing what it held.
/// </summary>
public class FileBrowserWriteFileHandler(IFileSystemService fileSystem, ILogger logger) : FileBrowserOperationHandler(fileSystem, logger)
{
    protected override Task ChangeAsync(ServerMessage message) =>
        FileSystem.WriteFileAsync(message.FileBrowserWriteFile.Path, message.FileBrowserWriteFile.Content.ToByteArray());

    protected override AgentMessage Answer(FileBrowserOperationResponse result) => new() { FileBrowserWriteFileResult = result };
}
