using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Applies the RustDesk settings the server pushed.
/// </summary>
public class RustDeskConfigUpdateHandler
{
    private readonly IRustDeskService _rustDeskService;
    private readonly ILogger _logger;

    public RustDeskConfigUpdateHandler(IRustDeskService rustDeskService, ILogger logger)
    {
        _rustDeskService = rustDeskService;
        _logger = logger;
    }

    public async Task HandleAsync(ServerConnection connection, ServerMessage message)
    {
        var result = await _rustDeskService.ApplySettingsAsync(message.RustdeskConfigUpdate.Settings);
        await RustDeskResultSender.SendAsync(connection, message.MessageId, result, _logger);
    }
}
