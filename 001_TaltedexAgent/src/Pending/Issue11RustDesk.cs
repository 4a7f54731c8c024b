// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers
{
    public class SetRustDeskPasswordHandler { }
    public class RustDeskConfigUpdateHandler { }
    public class RustDeskConfigResponseHandler { }
}
namespace Taltedex.Agent.Services
{
    public interface IRustDeskService { }
    public class RustDeskService : IRustDeskService { }
}
namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task HandleSetRustDeskPasswordAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRustDeskConfigUpdateAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRustDeskConfigResponseAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
    }
}
namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task CheckAndRequestRustDeskConfigAsync(ServerConnection connection) => Task.CompletedTask;
    }
}
