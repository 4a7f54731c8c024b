using Taltedex.Agent.Models;
using Microsoft.Extensions.Logging;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executes shell script (.sh) steps on Linux.
/// Requires FileName to point to the shell script in the deployment path.
/// </summary>
public class ShellExecutor : CommandBasedExecutor
{
    public ShellExecutor(ILogger<ShellExecutor> logger) : base(logger)
    {
    }

    public override DeploymentStepType StepType => DeploymentStepType.Shell;

    protected override (string FileName, string Arguments) GetProcessInfo(StepExecutionContext context)
    {
        var step = context.Step;

        // This executor is Linux-only
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("Shell steps are only supported on Linux");
        }

        // For shell steps, use FileName (required)
        if (!string.IsNullOrEmpty(step.FileName))
        {
            var filePath = context.GetFilePath(step.FileName);
            // Each ' becomes '\'' so the path stays valid inside bash single quotes, e.g. it's.sh
            // becomes 'it'\''s.sh'.
            var quotedPath = filePath.Replace("'", "'\\''");
            // Make the script executable and run it with bash
            // Use single quotes to escape paths and avoid conflicts with string interpolation
            var arguments = $"-c \"chmod +x '{quotedPath}' && '{quotedPath}'";
            
            if (!string.IsNullOrEmpty(step.Arguments))
            {
                arguments += " " + step.Arguments;
            }
            
            // The closing double quote is added last so the appended Arguments land inside the
            // same -c string as the script call.
            arguments += "\"";

            return ("/bin/bash", arguments);
        }

        // Fallback to Command if FileName is not specified
        if (!string.IsNullOrEmpty(step.Command))
        {
            // Command is wrapped in double quotes for -c without escaping, so any double quote
            // inside it ends that string early.
            return ("/bin/bash", $"-c \"{step.Command}\"");
        }

        throw new InvalidOperationException("Shell step requires either FileName or Command");
    }
}
