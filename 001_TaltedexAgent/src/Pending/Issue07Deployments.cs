// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

using Taltedex.Agent.Models;
using Taltedex.Agent.Services.StepExecutors;

namespace Taltedex.Agent.Services
{
    public interface IDeploymentExecutor { Task<DeploymentExecutionResult> ExecuteAsync(ExecuteDeploymentRequest request, Func<DeploymentProgressInfo, Task> progressCallback, Func<StepResultInfo, Task>? stepResultCallback, CancellationToken cancellationToken, string? preDownloadedBundlePath = null); }
    public class PackageFileReceiver : IDisposable
    {
        public PackageFileReceiver(string deploymentId, string path, long size, int chunks, string hash, Func<DeploymentProgressInfo, Task> progress) { }
        public Task CompletionTask => throw new NotImplementedException();
        public void Dispose() { }
    }
    public static class PackageFileReceiverRegistry
    {
        public static void Register(string deploymentId, PackageFileReceiver receiver) => throw new NotImplementedException();
        public static void Remove(string deploymentId) => throw new NotImplementedException();
    }
}
namespace Taltedex.Agent.Services.StepExecutors
{
    public class CopyFilesExecutor : IStepExecutor { public DeploymentStepType StepType => DeploymentStepType.CopyFiles; public Task<(int exitCode, string output, string error)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken) => throw new NotImplementedException(); }
    public class InstallApplicationExecutor : IStepExecutor { public DeploymentStepType StepType => DeploymentStepType.InstallApplication; public Task<(int exitCode, string output, string error)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken) => throw new NotImplementedException(); }
    public class UninstallExecutor : IStepExecutor { public DeploymentStepType StepType => DeploymentStepType.Uninstall; public Task<(int exitCode, string output, string error)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken) => throw new NotImplementedException(); }
    public class WaitExecutor : IStepExecutor { public DeploymentStepType StepType => DeploymentStepType.Wait; public Task<(int exitCode, string output, string error)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken) => throw new NotImplementedException(); }
}
namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task SendDeploymentBusyRejectionAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandlePackageTransferStartAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandlePackageDataChunkAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task SendDeploymentProgressAsync(ServerConnection connection, DeploymentProgressInfo progress) => throw new NotImplementedException();
        private Task SendStepResultAsync(ServerConnection connection, StepResultInfo stepResult) => throw new NotImplementedException();
    }
}
