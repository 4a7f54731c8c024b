using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Lists a folder's entries.
/// </summary>
public class FileBrowserListDirectoryHandler(IFileSystemService fileSystem, ILogger logger) : FileBrowserHandler(fileSystem, logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var path = message.FileBrowserListDirectory.Path;
        var response = new FileBrowserDirectoryResponse { RequestId = message.MessageId, Success = true, Path = path };
        // The path is echoed back so the server can match the listing to the folder it asked for.
        response.Entries.AddRange(await FileSystem.ListDirectoryAsync(path));
        return new AgentMessage { FileBrowserDirectory = response };
    }

    /// <summary>
    /// Success is left at its protobuf default of false, and the path is echoed as on success.
    /// </summary>
    protected override AgentMessage Fail(ServerMessage message, string error) => new()
    {
        FileBrowserDirectory = new FileBrowserDirectoryResponse
        {
            RequestId = message.MessageId,
            Error = error,
            Path = message.FileBrowserListDirectory.Path
        }
    };
}
