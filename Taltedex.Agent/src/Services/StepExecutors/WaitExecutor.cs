using Taltedex.Agent.Models;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executes Wait steps: pauses the deployment for the step's WaitSeconds.
/// </summary>
public class WaitExecutor : IStepExecutor
{
    private readonly ILogger<WaitExecutor> _logger;

    public WaitExecutor(ILogger<WaitExecutor> logger)
    {
        _logger = logger;
    }

    public DeploymentStepType StepType => DeploymentStepType.Wait;

    public async Task<(int exitCode, string output, string error)> ExecuteAsync(
        StepExecutionContext context,
        CancellationToken cancellationToken)
    {
        var seconds = Math.Max(0, context.Step.WaitSeconds);
        _logger.LogInformation("Waiting {Seconds} seconds", seconds);
        await context.ProgressCallback($"Waiting {seconds} seconds...", false);

        // Cancellation throws, so a wait past the step's timeout ends as Timeout.
        await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);

        return (0, $"Waited {seconds} seconds", string.Empty);
    }
}
