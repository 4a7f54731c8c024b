using Athena.Shared.Grpc;

namespace Taltedex.Agent.Services;

/// <summary>
/// Runs a deployment bundle: download or take the streamed bundle, verify, extract, run the
/// manifest's steps.
/// </summary>
public interface IDeploymentExecutor
{
    Task<DeploymentExecutionResult> ExecuteAsync(
        ExecuteDeploymentRequest request,
        Func<DeploymentProgressInfo, Task> progressCallback,
        Func<StepResultInfo, Task>? stepResultCallback,
        CancellationToken cancellationToken,
        string? preDownloadedBundlePath = null);
}
