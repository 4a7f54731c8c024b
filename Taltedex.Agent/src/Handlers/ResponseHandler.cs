using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Answers one ServerMessage with one response on the connection it came on. A handler that
/// throws still answers, with the exception's message as the response's error.
/// </summary>
public abstract class ResponseHandler(ILogger logger)
{
    public async Task HandleAsync(ServerConnection connection, ServerMessage message)
    {
        try
        {
            AgentMessage response;
            try
            {
                response = await RespondAsync(message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{ServerName}] {Handler} failed", connection.ServerName, GetType().Name);
                response = Fail(message, ex.Message);
            }
            response.MessageId = Guid.NewGuid().ToString();
            response.Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            await connection.SendMessageAsync(response);
        }
        catch (Exception ex)
        {
            // The Worker does not await handlers, so a response that cannot be sent is only logged.
            logger.LogError(ex, "[{ServerName}] {Handler} could not send its response", connection.ServerName, GetType().Name);
        }
    }

    /// <summary>Calls the service and builds the response, carrying the request's MessageId.</summary>
    protected abstract Task<AgentMessage> RespondAsync(ServerMessage message);

    /// <summary>The response that reports an error for the request.</summary>
    protected abstract AgentMessage Fail(ServerMessage message, string error);
}
