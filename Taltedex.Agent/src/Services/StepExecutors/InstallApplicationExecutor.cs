using Taltedex.Agent.Models;
using Microsoft.Extensions.Logging;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executes InstallApplication steps: an .msi named by FileName goes through msiexec (Windows),
/// any other installer file runs directly with the step's Arguments.
/// </summary>
public class InstallApplicationExecutor : CommandBasedExecutor
{
    public InstallApplicationExecutor(ILogger<InstallApplicationExecutor> logger) : base(logger)
    {
    }

    public override DeploymentStepType StepType => DeploymentStepType.InstallApplication;

    protected override (string FileName, string Arguments) GetProcessInfo(StepExecutionContext context)
    {
        var step = context.Step;
        if (string.IsNullOrEmpty(step.FileName))
        {
            throw new InvalidOperationException("InstallApplication step requires FileName");
        }

        var filePath = context.GetFilePath(step.FileName);
        return IsMsi(filePath)
            ? MsiExec("/i", $"\"{filePath}\"", step.Arguments)
            : (filePath, step.Arguments ?? string.Empty);
    }

    internal static bool IsMsi(string path) => Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A silent msiexec call without a reboot; a Reboot step decides about restarting.
    /// </summary>
    internal static (string FileName, string Arguments) MsiExec(string action, string target, string? arguments)
    {
        var args = $"{action} {target} /qn /norestart";
        if (!string.IsNullOrEmpty(arguments))
        {
            args += " " + arguments;
        }
        return ("msiexec.exe", args);
    }
}
