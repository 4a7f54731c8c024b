using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Applies the RustDesk configuration the server sent in answer to the agent's config request:
/// its settings, then its password when it has one.
/// </summary>
public class RustDeskConfigResponseHandler(IRustDeskService rustDeskService, ILogger logger) : RustDeskHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var response = message.RustdeskConfigResponse;
        var result = response.Success
            ? await rustDeskService.ApplySettingsAsync(response.Settings)
            : new RustDeskOperationResult { Success = false, Error = $"Server sent no RustDesk configuration: {response.Error}" };
        if (result.Success && !string.IsNullOrEmpty(response.Password))
            result = await rustDeskService.SetPasswordAsync(response.Password);
        return Respond(message.MessageId, result);
    }
}
