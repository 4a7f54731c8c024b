// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers
{
    public class ServicesControlHandler { }
    public class ServicesGetDetailsHandler { }
    public class ServicesGetListHandler { }
    public class ServicesGetRecoveryHandler { }
    public class ServicesSetRecoveryHandler { }
    public class ServicesSetStartupTypeHandler { }
}

namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task HandleServicesGetListAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleServicesGetDetailsAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleServicesControlAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleServicesSetStartupTypeAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleServicesGetRecoveryAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleServicesSetRecoveryAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
    }
}
