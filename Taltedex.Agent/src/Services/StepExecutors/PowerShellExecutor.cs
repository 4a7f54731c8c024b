using CliWrap.Builders;
using Taltedex.Agent.Models;
using Microsoft.Extensions.Logging;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executor for PowerShell steps - executes PowerShell scripts and commands
/// </summary>
public class PowerShellExecutor : CommandBasedExecutor
{
    public PowerShellExecutor(ILogger<PowerShellExecutor> logger) : base(logger)
    {
    }

    public override DeploymentStepType StepType => DeploymentStepType.PowerShell;

    protected override (string FileName, string Arguments) GetProcessInfo(StepExecutionContext context)
    {
        var step = context.Step;
        // Prefers the PowerShell 7 binary at its fixed default install path and falls back to
        // Windows PowerShell otherwise.
        var pwshPath = System.IO.File.Exists(@"C:\Program Files\PowerShell\7\pwsh.exe")
            ? @"C:\Program Files\PowerShell\7\pwsh.exe"
            : "powershell.exe";

        string arguments;

        // For file-based PowerShell scripts
        if (!string.IsNullOrEmpty(step.FileName))
        {
            var resolvedPath = context.GetFilePath(step.FileName);
            // Extra arguments go after -File, so they reach the script as its own parameters.
            arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{resolvedPath}\"";
            if (!string.IsNullOrEmpty(step.Arguments))
            {
                arguments += $" {step.Arguments}";
            }
        }
        // For direct PowerShell commands
        else if (!string.IsNullOrEmpty(step.Command))
        {
            // Command is escaped as one argument, so a double quote inside it stays in the
            // command. Step.Arguments is not used on this path.
            arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command " + new ArgumentsBuilder().Add(step.Command).Build();
        }
        else
        {
            throw new InvalidOperationException("PowerShell step requires either FileName or Command");
        }

        return (pwshPath, arguments);
    }
}
