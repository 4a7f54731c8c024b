// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task HandleAgentUpdateAsync(ServerConnection connection, AgentUpdateNotificationRequest request) => throw new NotImplementedException();
        private Task HandleAgentBinaryTransferStartAsync(ServerConnection connection, AgentBinaryTransferStart start) => throw new NotImplementedException();
        private Task HandleAgentBinaryDataChunkAsync(ServerConnection connection, AgentBinaryDataChunk chunk) => throw new NotImplementedException();
    }
}
