using Taltedex.Agent.Models;
using Microsoft.Extensions.Logging;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executes Uninstall steps: an .msi named by FileName, or the MSI product code in Command, is
/// removed through msiexec (Windows); any other FileName is an uninstaller run with Arguments.
/// </summary>
public class UninstallExecutor : CommandBasedExecutor
{
    public UninstallExecutor(ILogger<UninstallExecutor> logger) : base(logger)
    {
    }

    public override DeploymentStepType StepType => DeploymentStepType.Uninstall;

    protected override (string FileName, string Arguments) GetProcessInfo(StepExecutionContext context)
    {
        var step = context.Step;

        if (!string.IsNullOrEmpty(step.FileName))
        {
            var filePath = context.GetFilePath(step.FileName);
            return InstallApplicationExecutor.IsMsi(filePath)
                ? InstallApplicationExecutor.MsiExec("/x", $"\"{filePath}\"", step.Arguments)
                : (filePath, step.Arguments ?? string.Empty);
        }

        if (!string.IsNullOrEmpty(step.Command))
        {
            return InstallApplicationExecutor.MsiExec("/x", step.Command, step.Arguments);
        }

        throw new InvalidOperationException("Uninstall step requires either FileName or Command");
    }
}
