// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task HandleRefreshInventoryAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
    }
}
