using Taltedex.Agent.Models;
using Microsoft.Extensions.Logging;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executor for RunCommand step type - executes direct commands and programs
/// </summary>
public class RunCommandExecutor : CommandBasedExecutor
{
    public RunCommandExecutor(ILogger<RunCommandExecutor> logger) : base(logger)
    {
    }

    public override DeploymentStepType StepType => DeploymentStepType.RunCommand;

    protected override (string FileName, string Arguments) GetProcessInfo(StepExecutionContext context)
    {
        var step = context.Step;

        // For file-based commands
        if (!string.IsNullOrEmpty(step.FileName))
        {
            // FileName wins over Command when both are set; the path is resolved through the
            // context rather than used as given.
            var resolvedPath = context.GetFilePath(step.FileName);
            return (resolvedPath, step.Arguments ?? string.Empty);
        }

        // For direct commands (e.g., "npm install")
        if (!string.IsNullOrEmpty(step.Command))
        {
            // On Windows, use cmd.exe to handle complex commands
            if (OperatingSystem.IsWindows())
            {
                // The command text is passed unquoted after /c, so cmd.exe parses it, including
                // pipes and operators.
                var args = $"/c {step.Command}";
                if (!string.IsNullOrEmpty(step.Arguments))
                {
                    args += $" {step.Arguments}";
                }
                return ("cmd.exe", args);
            }
            else
            {
                // On Unix, parse command directly
                return (step.Command, step.Arguments ?? string.Empty);
            }
        }

        // Reached only when both FileName and Command are null or empty.
        throw new InvalidOperationException("RunCommand step requires either FileName or Command");
    }
}
