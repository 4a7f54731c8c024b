using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's self-update: an AgentUpdate by URL or followed by a chunked binary transfer,
/// then hash and signature verification and apply, each step reported to the server.
/// </summary>
public partial class Worker
{
    private async Task HandleAgentUpdateAsync(ServerConnection connection, AgentUpdateNotificationRequest request)
    {
        try
        {
            // An unparseable target, or one equal to or older than the current version, is
            // reported as Skipped, not Failed. For example, 2.1.0 against 2.1.0 is skipped. An
            // unparseable current version throws, and the catch reports that as Failed.
            if (!Version.TryParse(request.TargetVersion, out var target) || target <= Version.Parse(_updateService.CurrentVersion))
            {
                await SendUpdateStatusAsync(connection, request, "Skipped",
                    $"Version {request.TargetVersion} is not newer than the current {_updateService.CurrentVersion}");
                return;
            }

            if (string.IsNullOrEmpty(request.DownloadUrl))
            {
                // Kept before any await: the transfer start may be handled while this one still runs.
                _pendingBinaryUpdates[connection.ServerName] = (connection, request);
                // A later notification from the same server replaces this pending entry.
                await SendUpdateStatusAsync(connection, request, "Downloading", "Waiting for the binary transfer");
                return;
            }

            await SendUpdateStatusAsync(connection, request, "Downloading", $"Downloading from {request.DownloadUrl}");
            // These sends are not awaited. SendUpdateStatusAsync catches its own errors, so a
            // discarded task does not fault.
            var progress = new ImmediateProgress<(int Percentage, long BytesDownloaded)>(p =>
                _ = SendUpdateStatusAsync(connection, request, "Downloading", $"{p.BytesDownloaded} bytes downloaded", p.Percentage));
            // False here covers download and size errors only; the hash is checked later in
            // VerifyAndApplyUpdateAsync.
            if (!await _updateService.DownloadUpdateAsync(request.DownloadUrl, request.Sha256Hash, request.Size, progress))
            {
                await FailUpdateAsync(connection, request, "Download failed or its size did not match");
                return;
            }
            await VerifyAndApplyUpdateAsync(connection, request, request.Signature);
        }
        catch (Exception ex)
        {
            // Any exception, including one from apply, is reported as Failed and cleans up the
            // staged files.
            await FailUpdateAsync(connection, request, ex.Message);
        }
    }

    private async Task HandleAgentBinaryTransferStartAsync(ServerConnection connection, AgentBinaryTransferStart start)
    {
        // A start with no notification before it is failed under a request built from the start
        // message's own id and version.
        if (!_pendingBinaryUpdates.TryGetValue(connection.ServerName, out var pending))
        {
            await FailUpdateAsync(connection, new AgentUpdateNotificationRequest { UpdateId = start.UpdateId, TargetVersion = start.Version },
                "No update notification precedes this binary transfer");
            return;
        }

        var request = pending.Notification;
        try
        {
            // The chunks are handled without waiting for this handler, so the receiver opens first.
            await _updateService.InitBinaryReceiverAsync(start.UpdateId, start.TotalSize, start.TotalChunks, request.Sha256Hash);
            // The start message's signature wins. An empty one falls back to the notification's.
            _pendingBinarySignatures[connection.ServerName] = string.IsNullOrEmpty(start.Signature) ? request.Signature : start.Signature;
            await SendUpdateStatusAsync(connection, request, "Downloading", $"Receiving {start.TotalSize} bytes in {start.TotalChunks} chunks");
        }
        catch (Exception ex)
        {
            // Removing the pending entry makes later chunks of this transfer be dropped.
            _pendingBinaryUpdates.TryRemove(connection.ServerName, out _);
            await FailUpdateAsync(connection, request, ex.Message);
        }
    }

    private async Task HandleAgentBinaryDataChunkAsync(ServerConnection connection, AgentBinaryDataChunk chunk)
    {
        if (!_pendingBinaryUpdates.TryGetValue(connection.ServerName, out var pending))
        {
            _logger.LogWarning("[{ServerName}] Binary chunk {ChunkIndex} of update {UpdateId} has no pending update; dropped",
                connection.ServerName, chunk.ChunkIndex, chunk.UpdateId);
            return;
        }

        var request = pending.Notification;
        try
        {
            await _updateService.ReceiveBinaryChunkAsync(chunk.UpdateId, chunk.ChunkIndex, chunk.Data.ToByteArray(), chunk.IsLast);
            if (!chunk.IsLast)
                return;

            // Pending state is removed before finalizing, so a repeated last chunk finds nothing
            // pending and is dropped.
            _pendingBinaryUpdates.TryRemove(connection.ServerName, out _);
            _pendingBinarySignatures.TryRemove(connection.ServerName, out var signature);
            if (!await _updateService.FinalizeBinaryReceiverAsync(chunk.UpdateId))
            {
                // Reports go to the connection that sent the notification.
                await FailUpdateAsync(pending.Connection, request, "The received binary could not be finalized");
                return;
            }
            // If no start message stored a signature, the notification's signature is used.
            await VerifyAndApplyUpdateAsync(pending.Connection, request, signature ?? request.Signature);
        }
        catch (Exception ex)
        {
            // Later chunks of a broken transfer are dropped rather than written.
            _pendingBinaryUpdates.TryRemove(connection.ServerName, out _);
            await FailUpdateAsync(pending.Connection, request, ex.Message);
        }
    }

    /// <summary>
    /// Checks the staged binary's hash and its signature against the CA this server gave at
    /// registration, then applies it. Apply failures propagate to the caller's report.
    /// </summary>
    private async Task VerifyAndApplyUpdateAsync(ServerConnection connection, AgentUpdateNotificationRequest request, string signature)
    {
        // The signature covers the expected hash string, not the file. It only vouches for the
        // binary once this hash check has passed.
        if (!await _updateService.VerifyUpdateAsync())
        {
            await FailUpdateAsync(connection, request, "SHA-256 hash verification failed");
            return;
        }
        var caCertificatePem = connection.CertificateManager.LoadCaCertificatePem() ?? string.Empty;
        if (!_updateService.VerifyBinarySignature(request.Sha256Hash, signature, caCertificatePem))
        {
            await FailUpdateAsync(connection, request, "Signature verification failed");
            return;
        }

        await SendUpdateStatusAsync(connection, request, "Verified", "Hash and signature verified", 100);
        await SendUpdateStatusAsync(connection, request, "Applying", $"Applying version {request.TargetVersion}", 100);
        await _updateService.ApplyUpdateAsync();
    }

    private async Task FailUpdateAsync(ServerConnection connection, AgentUpdateNotificationRequest request, string reason)
    {
        _logger.LogError("[{ServerName}] Update {UpdateId} to {Version} failed: {Reason}",
            connection.ServerName, request.UpdateId, request.TargetVersion, reason);
        // Staged files are cleaned up before the server hears of the failure.
        await _updateService.CleanupAsync();
        await SendUpdateStatusAsync(connection, request, "Failed", reason);
    }

    private async Task SendUpdateStatusAsync(ServerConnection connection, AgentUpdateNotificationRequest request, string status, string message, int percentComplete = 0)
    {
        try
        {
            await connection.SendMessageAsync(new AgentMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                AgentUpdateStatus = new AgentUpdateStatusMessage
                {
                    UpdateId = request.UpdateId,
                    TargetVersion = request.TargetVersion,
                    Status = status,
                    Message = message,
                    PercentComplete = percentComplete
                }
            });
        }
        catch (Exception ex)
        {
            // A lost status report does not stop the update.
            _logger.LogWarning(ex, "[{ServerName}] Could not report update status {Status}", connection.ServerName, status);
        }
    }

    /// <summary>
    /// Reports on the caller's thread, so progress reaches the server before the steps after it.
    /// </summary>
    private sealed class ImmediateProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
