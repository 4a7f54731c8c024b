using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// What every file browser handler does: runs its job, then answers on the asking connection with
/// the request's MessageId; a failed job answers with Success false and the failure's message.
/// </summary>
public abstract class FileBrowserHandler(IFileSystemService fileSystem, ILogger logger)
{
    protected IFileSystemService FileSystem => fileSystem;

    public async Task HandleAsync(ServerConnection connection, ServerMessage message)
    {
        AgentMessage reply;
        try
        {
            reply = await RunAsync(message);
        }
        catch (Exception ex)
        {
            logger.LogWarning("[{ServerName}] {Job} failed: {Error}", connection.ServerName, message.PayloadCase, ex.Message);
            reply = Failed(message, ex.Message);
        }

        reply.MessageId = Guid.NewGuid().ToString();
        reply.Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        try
        {
            await connection.SendMessageAsync(reply);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{ServerName}] Failed to send the {Job} answer", connection.ServerName, message.PayloadCase);
        }
    }

    /// <summary>Does the job and builds the answer to it.</summary>
    protected abstract Task<AgentMessage> RunAsync(ServerMessage message);

    /// <summary>Builds the answer to a job that failed.</summary>
    protected abstract AgentMessage Failed(ServerMessage message, string error);
}
