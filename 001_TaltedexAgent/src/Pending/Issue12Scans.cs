// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers
{
}
namespace Taltedex.Agent.Services
{
    public interface IScanExecutor { void LoadDefinitionsFromDisk(string serverName, string serverDataPath); }
    public class ScanExecutor : IScanExecutor { public void LoadDefinitionsFromDisk(string serverName, string serverDataPath) { } }
}
namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task HandlePushScanDefinitionsAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleTriggerScanAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
    }
}
namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task RequestScanDefinitionsAsync(ServerConnection connection) => Task.CompletedTask;
        private Task RunPeriodicHeartbeatScansAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        private Task RunInventoryScansForAllServersAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
