using Athena.Shared.Grpc;

namespace Taltedex.Agent.Services;

/// <summary>
/// Sends agent messages to the connected servers, for services that are not tied to one connection.
/// </summary>
public interface IMessageSender
{
    bool IsConnected { get; }

    Task SendMessageAsync(AgentMessage message);
}
