using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Lists this machine's drives with their size and free space.
/// </summary>
public class FileBrowserListDrivesHandler(IFileSystemService fileSystem, ILogger logger) : FileBrowserHandler(fileSystem, logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        // Drives are listed with no arguments, so the request carries nothing but its id.
        var response = new FileBrowserDrivesResponse { RequestId = message.MessageId, Success = true };
        response.Drives.AddRange(await FileSystem.ListDrivesAsync());
        return new AgentMessage { FileBrowserDrives = response };
    }

    /// <summary>
    /// The failure answer carries only the request id and error; Success stays false and Drives
    /// stays empty.
    /// </summary>
    protected override AgentMessage Fail(ServerMessage message, string error) =>
        new() { FileBrowserDrives = new FileBrowserDrivesResponse { RequestId = message.MessageId, Error = error } };
}
