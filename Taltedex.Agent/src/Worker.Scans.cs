using System.Collections.Concurrent;
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's scans: definitions pushed by each server, scans it triggers, and the
/// interval-driven and inventory-driven scans whose results go to the server that defined them.
/// </summary>
public partial class Worker
{
    // When each interval-driven definition last ran, keyed by server name and definition id.
    private readonly ConcurrentDictionary<(string ServerName, string ScanId), DateTime> _lastIntervalScanRuns = new();

    /// <summary>
    /// Send failures are only logged, so a connection that cannot take the request carries on. The
    /// definitions come back later as a separate push.
    /// </summary>
    private async Task RequestScanDefinitionsAsync(ServerConnection connection)
    {
        try
        {
            await connection.SendMessageAsync(new AgentMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                ScanDefinitionsRequest = new ScanDefinitionsRequest()
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{ServerName}] Failed to request scan definitions", connection.ServerName);
        }
    }

    private async Task HandlePushScanDefinitionsAsync(ServerConnection connection, ServerMessage message)
    {
        try
        {
            // An unknown server name makes this indexer throw. The catch below turns that into a
            // failed acknowledgement.
            _scanExecutor.SetDefinitions(connection.ServerName, _serverDataPaths[connection.ServerName],
                message.PushScanDefinitions.Definitions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{ServerName}] Failed to store scan definitions", connection.ServerName);
            await SendAcknowledgeAsync(connection, message.MessageId, false, ex.Message);
            return;
        }
        // Success is acknowledged only after the definitions are stored.
        await SendAcknowledgeAsync(connection, message.MessageId, true, null);
    }

    private async Task HandleTriggerScanAsync(ServerConnection connection, ServerMessage message)
    {
        var scanId = message.TriggerScan.ScanDefinitionId;
        try
        {
            // Only this server's definitions are searched, so an id defined by another server
            // counts as unknown.
            var definition = _scanExecutor.GetDefinitions(connection.ServerName).FirstOrDefault(d => d.Id == scanId);
            if (definition == null)
            {
                // An unknown id still gets a ScanResults reply carrying the trigger's message id,
                // so the server can match the error to its request.
                await SendScanResultsAsync(connection, new ScanResults
                {
                    RequestId = message.MessageId,
                    ScanDefinitionId = scanId,
                    Error = $"Unknown scan definition: {scanId}"
                });
                return;
            }
            // The trigger's message id becomes the RequestId of the results. The agent never
            // cancels a triggered scan.
            await RunScanAsync(connection, definition, message.MessageId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // If the scan or its send throws, the error is only logged and the server gets no
            // ScanResults.
            _logger.LogError(ex, "[{ServerName}] Triggered scan {ScanId} failed", connection.ServerName, scanId);
        }
    }

    /// <summary>
    /// Every heartbeat interval, runs each connected server's interval-driven definitions that are due.
    /// </summary>
    private async Task RunPeriodicHeartbeatScansAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first pass runs one interval after start. A zero
                // or negative setting is raised to 1 second so the loop cannot spin.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, Settings.HeartbeatIntervalSeconds)), cancellationToken);
                await RunScansForAllServersAsync(ScanTrigger.Interval, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only our own cancellation ends the loop. Any other exception, including another
                // token's cancellation, is logged and retried.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Interval-driven scans failed (will retry next interval)");
            }
        }
    }

    /// <summary>
    /// Inventory definitions are not gated by an interval; every call runs all of them.
    /// </summary>
    private Task RunInventoryScansForAllServersAsync(CancellationToken cancellationToken)
        => RunScansForAllServersAsync(ScanTrigger.Inventory, cancellationToken);

    private async Task RunScansForAllServersAsync(ScanTrigger trigger, CancellationToken cancellationToken)
    {
        foreach (var connection in _connectionManager.Connections.Where(c => c.State == ServerConnectionState.Connected))
        {
            foreach (var definition in _scanExecutor.GetDefinitions(connection.ServerName).Where(d => d.Trigger == trigger))
            {
                if (trigger == ScanTrigger.Interval)
                {
                    var key = (connection.ServerName, definition.Id);
                    // A definition is due if it has never run or its interval has elapsed. Due
                    // times are checked only on heartbeats, so the spacing rounds up. For example,
                    // with a 300 s interval and a 120 s heartbeat, the scan runs every 360 s.
                    if (_lastIntervalScanRuns.TryGetValue(key, out var lastRun)
                        && DateTime.UtcNow - lastRun < TimeSpan.FromSeconds(definition.IntervalSeconds))
                        continue;
                    // The run is stamped before the scan starts, so a slow or failing scan waits a
                    // full interval before it runs again.
                    _lastIntervalScanRuns[key] = DateTime.UtcNow;
                }
                // An empty request id marks results nobody requested. An exception here ends the
                // whole pass, and the remaining definitions wait for the next one.
                await RunScanAsync(connection, definition, string.Empty, cancellationToken);
            }
        }
    }

    private async Task RunScanAsync(ServerConnection connection, ScanDefinition definition, string requestId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{ServerName}] Running scan {ScanId} ({Name})", connection.ServerName, definition.Id, definition.Name);
        var results = await _scanExecutor.RunAsync(definition, cancellationToken);
        results.RequestId = requestId;
        await SendScanResultsAsync(connection, results);
    }

    private Task SendScanResultsAsync(ServerConnection connection, ScanResults results)
        => connection.SendMessageAsync(new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            ScanResults = results
        });
}
