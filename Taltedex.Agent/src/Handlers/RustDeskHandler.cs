using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// A RustDesk request, answered with the outcome of applying it.
/// </summary>
public abstract class RustDeskHandler(ILogger logger) : ResponseHandler(logger)
{
    /// <summary>
    /// Every RustDesk request answers in the same RustdeskResult slot; a null error becomes an
    /// empty string, which protobuf strings require.
    /// </summary>
    protected static AgentMessage Respond(string requestId, RustDeskOperationResult result) => new()
    {
        RustdeskResult = new RustDeskResultResponse { RequestId = requestId, Success = result.Success, Error = result.Error ?? string.Empty }
    };

    /// <summary>
    /// Failures take the same shape as a result from the RustDesk service, with only Error set.
    /// </summary>
    protected override AgentMessage Fail(ServerMessage message, string error)
        => Respond(message.MessageId, new RustDeskOperationResult { Error = error });
}
