using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Sets RustDesk's permanent password to the one the server sent.
/// </summary>
public class SetRustDeskPasswordHandler(IRustDeskService rustDeskService, ILogger logger) : RustDeskHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
        => Respond(message.MessageId, await rustDeskService.SetPasswordAsync(message.SetRustDeskPassword.Password));
}
