using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Sets RustDesk's permanent password to the one the server sent.
/// </summary>
public class SetRustDeskPasswordHandler
{
    private readonly IRustDeskService _rustDeskService;
    private readonly ILogger _logger;

    public SetRustDeskPasswordHandler(IRustDeskService rustDeskService, ILogger logger)
    {
        _rustDeskService = rustDeskService;
        _logger = logger;
    }

    public async Task HandleAsync(ServerConnection connection, ServerMessage message)
    {
        var result = await _rustDeskService.SetPasswordAsync(message.SetRustDeskPassword.Password);
        await RustDeskResultSender.SendAsync(connection, message.MessageId, result, _logger);
    }
}
