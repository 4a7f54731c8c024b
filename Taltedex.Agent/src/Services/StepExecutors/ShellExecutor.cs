using CliWrap.Builders;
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
            var arguments = $"chmod +x '{quotedPath}' && '{quotedPath}'";
            
            if (!string.IsNullOrEmpty(step.Arguments))
            {
                arguments += " " + step.Arguments;
            }
            
            // The script call and its Arguments go to bash as the one -c argument, escaped so
            // that bash alone parses them.
            return ("/bin/bash", new ArgumentsBuilder().Add("-c").Add(arguments).Build());
        }

        // Fallback to Command if FileName is not specified
        if (!string.IsNullOrEmpty(step.Command))
        {
            // Command reaches bash unchanged as the one -c argument.
            return ("/bin/bash", new ArgumentsBuilder().Add("-c").Add(step.Command).Build());
        }

        throw new InvalidOperationException("Shell step requires either FileName or Command");
    }
}
