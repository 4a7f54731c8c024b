using CliWrap;
using Taltedex.Agent.Models;
using Microsoft.Extensions.Logging;
using System.Text;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Base class for command execution (RunCommand, PowerShell)
/// </summary>
public abstract class CommandBasedExecutor : IStepExecutor
{
    protected readonly ILogger _logger;

    public abstract DeploymentStepType StepType { get; }

    protected abstract (string FileName, string Arguments) GetProcessInfo(StepExecutionContext context);

    protected CommandBasedExecutor(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns the exit code whatever its value; a non-zero code is not an exception here, so
    /// callers must check it themselves. Cancellation still throws.
    /// </summary>
    public async Task<(int exitCode, string output, string error)> ExecuteAsync(
        StepExecutionContext context,
        CancellationToken cancellationToken)
    {
        var (fileName, arguments) = GetProcessInfo(context);
        var workingDir = GetWorkingDirectory(context);

        _logger.LogInformation("Executing {StepType}: {FileName} {Arguments} in {WorkingDir}",
            StepType, fileName, arguments, workingDir);

        // Each builder is written by only one pipe's delegate, so stdout and stderr never mix in
        // the collected text.
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        var result = await Cli.Wrap(fileName)
            .WithArguments(arguments)
            .WithWorkingDirectory(workingDir)
            .WithValidation(CommandResultValidation.None) // Don't throw on non-zero exit
            .WithStandardOutputPipe(PipeTarget.ToDelegate(line =>
            {
                stdout.AppendLine(line);
                // Every line goes to the callback as it arrives, before the process exits, and the
                // next line waits for it; false marks standard output.
                return context.ProgressCallback.Invoke(line, false);
            }))
            .WithStandardErrorPipe(PipeTarget.ToDelegate(line =>
            {
                stderr.AppendLine(line);
                // True marks the line as error output for the progress report.
                return context.ProgressCallback.Invoke(line, true);
            }))
            .ExecuteAsync(cancellationToken);

        return (result.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>
    /// Override to choose another folder; an empty step value counts as unset.
    /// </summary>
    protected virtual string GetWorkingDirectory(StepExecutionContext context)
    {
        // Use step's working directory if specified, otherwise deployment path
        return !string.IsNullOrEmpty(context.Step.WorkingDirectory)
            ? context.Step.WorkingDirectory!
            : context.DeploymentPath;
    }
}
