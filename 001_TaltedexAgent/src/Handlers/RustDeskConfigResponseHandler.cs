using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Applies the RustDesk configuration the server sent in answer to the agent's config request:
/// its settings, then its password when it has one.
/// </summary>
public class RustDeskConfigResponseHandler
{
    private readonly IRustDeskService _rustDeskService;
    private readonly ILogger _logger;

    public RustDeskConfigResponseHandler(IRustDeskService rustDeskService, ILogger logger)
    {
        _rustDeskService = rustDeskService;
        _logger = logger;
    }

    public async Task HandleAsync(ServerConnection connection, ServerMessage message)
    {
        var response = message.RustdeskConfigResponse;
        var result = response.Success
            ? await _rustDeskService.ApplySettingsAsync(response.Settings)
            : new RustDeskOperationResult { Success = false, Error = $"Server sent no RustDesk configuration: {response.Error}" };
        if (result.Success && !string.IsNullOrEmpty(response.Password))
            result = await _rustDeskService.SetPasswordAsync(response.Password);
        await RustDeskResultSender.SendAsync(connection, message.MessageId, result, _logger);
    }
}
