/*
 * Applies the settings of a pushed RustDesk config update.
 */
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Applies the RustDesk settings the server pushed.
/// </summary>
public class RustDeskConfigUpdateHandler(IRustDeskService rustDeskService, ILogger logger) : RustDeskHandler(logger)
{
    /// <summary>
    /// The service's result goes to Respond with the request's MessageId, so failures travel in
    /// that result.
    /// </summary>
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
        => Respond(message.MessageId, await rustDeskService.ApplySettingsAsync(message.RustdeskConfigUpdate.Settings));
}
