using Athena.Shared.Grpc;
using Google.Protobuf;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Reads a file's content.
/// </summary>
public class FileBrowserReadFileHandler(IFileSystemService fileSystem, ILogger logger) : FileBrowserHandler(fileSystem, logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var path = message.FileBrowserReadFile.Path;
        // The whole file is read into memory and ByteString.CopyFrom copies it again, so a large
        // file is held twice while the answer is built.
        var content = await FileSystem.ReadFileAsync(path);
        return new AgentMessage
        {
            FileBrowserFileContent = new FileBrowserFileContentResponse
            {
                RequestId = message.MessageId,
                Success = true,
                Path = path,
                Content = ByteString.CopyFrom(content)
            }
        };
    }

    /// <summary>
    /// Path is echoed on failure too, so the error can be tied to the file that was asked for.
    /// </summary>
    protected override AgentMessage Fail(ServerMessage message, string error) => new()
    {
        FileBrowserFileContent = new FileBrowserFileContentResponse
        {
            RequestId = message.MessageId,
            Error = error,
            Path = message.FileBrowserReadFile.Path
        }
    };
}
