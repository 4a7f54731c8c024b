using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Answers a RustDesk request with the outcome of applying it.
/// </summary>
internal static class RustDeskResultSender
{
    public static async Task SendAsync(ServerConnection connection, string requestId, RustDeskOperationResult result, ILogger logger)
    {
        if (!result.Success)
            logger.LogWarning("[{ServerName}] RustDesk request {RequestId} failed: {Error}", connection.ServerName, requestId, result.Error);
        try
        {
            await connection.SendMessageAsync(new AgentMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                RustdeskResult = new RustDeskResultResponse
                {
                    RequestId = requestId,
                    Success = result.Success,
                    Error = result.Error ?? string.Empty
                }
            });
        }
        catch (Exception ex)
        {
            // The handlers run unawaited, so a lost connection is logged here rather than lost.
            logger.LogWarning(ex, "[{ServerName}] Could not send RustDesk result for {RequestId}", connection.ServerName, requestId);
        }
    }
}
