using Taltedex.Agent.Models;
using Microsoft.Extensions.Logging;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executes batch file (.bat, .cmd) steps on Windows.
/// Requires FileName to point to the batch file in the deployment path.
/// </summary>
public class BatchExecutor : CommandBasedExecutor
{
    public BatchExecutor(ILogger<BatchExecutor> logger) : base(logger)
    {
    }

    public override DeploymentStepType StepType => DeploymentStepType.Batch;

    protected override (string FileName, string Arguments) GetProcessInfo(StepExecutionContext context)
    {
        var step = context.Step;

        // For batch steps, use FileName (required)
        if (!string.IsNullOrEmpty(step.FileName))
        {
            var filePath = context.GetFilePath(step.FileName);
            // The path is quoted so spaces survive; Arguments are appended raw after it, so the
            // caller owns their quoting.
            var arguments = $"/c \"{filePath}\"";
            
            if (!string.IsNullOrEmpty(step.Arguments))
            {
                arguments += " " + step.Arguments;
            }

            return ("cmd.exe", arguments);
        }

        // Fallback to Command if FileName is not specified
        if (!string.IsNullOrEmpty(step.Command))
        {
            // Command is passed to cmd.exe verbatim after /c, so it may chain several commands
            // with & or &&.
            return ("cmd.exe", $"/c {step.Command}");
        }

        throw new InvalidOperationException("Batch step requires either FileName or Command");
    }
}
