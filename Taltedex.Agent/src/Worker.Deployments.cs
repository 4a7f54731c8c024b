using Athena.Shared.Grpc;
using Taltedex.Agent.Services;
using TaskStatus = Athena.Shared.Grpc.TaskStatus;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's deployment messages: busy rejection, streamed packages, progress and step results.
/// </summary>
public partial class Worker
{
    private async Task SendDeploymentBusyRejectionAsync(ServerConnection connection, ServerMessage message)
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        await connection.SendMessageAsync(new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = now,
            DeploymentResult = new DeploymentResultMessage
            {
                DeploymentId = message.ExecuteDeployment.DeploymentId,
                Status = TaskStatus.Failed,
                ExitCode = -1,
                Error = "Agent is busy executing another task",
                StartedAt = now,
                CompletedAt = now
            }
        });
    }

    private Task HandlePackageTransferStartAsync(ServerConnection connection, ServerMessage message)
    {
        var start = message.PackageTransferStart;
        var receiver = PackageFileReceiverRegistry.Find(start.DeploymentId);
        if (receiver == null)
        {
            _logger.LogWarning("[{ServerName}] PackageTransferStart for unknown deployment {DeploymentId}, ignored",
                connection.ServerName, start.DeploymentId);
            return Task.CompletedTask;
        }

        _logger.LogInformation("[{ServerName}] Deployment {DeploymentId}: receiving {Size} bytes in {Chunks} chunks",
            connection.ServerName, start.DeploymentId, start.TotalSize, start.TotalChunks);
        receiver.Start(start.TotalSize, start.TotalChunks, start.PackageHash);
        return Task.CompletedTask;
    }

    private Task HandlePackageDataChunkAsync(ServerConnection connection, ServerMessage message)
    {
        var chunk = message.PackageDataChunk;
        var receiver = PackageFileReceiverRegistry.Find(chunk.DeploymentId);
        if (receiver == null)
        {
            _logger.LogWarning("[{ServerName}] Package chunk {ChunkIndex} for unknown deployment {DeploymentId}, dropped",
                connection.ServerName, chunk.ChunkIndex, chunk.DeploymentId);
            return Task.CompletedTask;
        }

        return receiver.WriteChunkAsync(chunk.ChunkIndex, chunk.Data.Memory, chunk.IsLast);
    }

    private async Task SendDeploymentProgressAsync(ServerConnection connection, DeploymentProgressInfo progress)
    {
        await connection.SendMessageAsync(new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            DeploymentProgress = new DeploymentProgressMessage
            {
                DeploymentId = progress.DeploymentId,
                Phase = progress.Phase.ToString(),
                PercentComplete = progress.PercentComplete,
                StatusMessage = progress.StatusMessage,
                OutputLine = progress.OutputLine ?? string.Empty,
                IsErrorOutput = progress.IsErrorOutput,
                CurrentStep = progress.CurrentStep,
                TotalSteps = progress.TotalSteps,
                DownloadBytesReceived = progress.DownloadBytesReceived,
                DownloadBytesTotal = progress.DownloadBytesTotal,
                DownloadSpeedBps = progress.DownloadSpeedBps,
                DownloadEtaSeconds = progress.DownloadEtaSeconds
            }
        });
    }

    private async Task SendStepResultAsync(ServerConnection connection, StepResultInfo stepResult)
    {
        await connection.SendMessageAsync(new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            StepResult = new StepResultMessage
            {
                DeploymentId = stepResult.DeploymentId,
                StepId = stepResult.StepId,
                StepName = stepResult.StepName,
                StepNumber = stepResult.StepNumber,
                TotalSteps = stepResult.TotalSteps,
                Status = stepResult.Status switch
                {
                    DeploymentExecutionStatus.Completed => TaskStatus.Completed,
                    DeploymentExecutionStatus.Timeout => TaskStatus.Timeout,
                    DeploymentExecutionStatus.Cancelled => TaskStatus.Cancelled,
                    _ => TaskStatus.Failed
                },
                ExitCode = stepResult.ExitCode,
                Output = stepResult.Output ?? string.Empty,
                Error = stepResult.Error ?? string.Empty,
                StartedAt = new DateTimeOffset(stepResult.StartedAt).ToUnixTimeMilliseconds(),
                CompletedAt = new DateTimeOffset(stepResult.CompletedAt).ToUnixTimeMilliseconds()
            }
        });
    }
}
