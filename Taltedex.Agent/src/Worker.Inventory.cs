using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's RefreshInventory job.
/// </summary>
public partial class Worker
{
    /// <summary>
    /// Acknowledges, then streams every module to the asking server under the shared inventory
    /// lock; a CAB file URL in the request lets the missing-updates module run.
    /// </summary>
    private async Task HandleRefreshInventoryAsync(ServerConnection connection, ServerMessage message)
    {
        await SendAcknowledgeAsync(connection, message.MessageId, true, null);
        var request = message.RefreshInventory;
        var context = string.IsNullOrEmpty(request.CabFileUrl) ? null : new InventoryContext(request.CabFileUrl, request.CabFileHash);
        await SendInitialInventoryToConnectionAsync(connection, CancellationToken.None, context);
    }
}
