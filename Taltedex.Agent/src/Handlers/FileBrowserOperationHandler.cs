using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// A file browser change (write, create, delete) whose answer is a FileBrowserOperationResponse.
/// </summary>
public abstract class FileBrowserOperationHandler(IFileSystemService fileSystem, ILogger logger)
    : FileBrowserHandler(fileSystem, logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        await ChangeAsync(message);
        return Answer(new FileBrowserOperationResponse { RequestId = message.MessageId, Success = true });
    }

    protected override AgentMessage Fail(ServerMessage message, string error) =>
        Answer(new FileBrowserOperationResponse { RequestId = message.MessageId, Error = error });

    protected abstract Task ChangeAsync(ServerMessage message);

    /// <summary>Puts the outcome in the AgentMessage case of this change.</summary>
    protected abstract AgentMessage Answer(FileBrowserOperationResponse result);
}
