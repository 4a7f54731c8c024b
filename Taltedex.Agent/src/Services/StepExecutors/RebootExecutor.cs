/*
 * Schedules a delayed operating system restart as a deployment step by running the platform's
 * shutdown command through CliWrap, and reports progress through the context's callback. The delay
 * comes from the step's WaitSeconds and the reason from its Arguments. Results come back as an
 * exit code, output and error tuple rather than as exceptions.
 */
using CliWrap;
using Taltedex.Agent.Models;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Step executor for scheduling system reboots.
/// Uses platform-specific shutdown commands to schedule a delayed reboot.
/// </summary>
public class RebootExecutor : IStepExecutor
{
    private readonly ILogger<RebootExecutor> _logger;

    public RebootExecutor(ILogger<RebootExecutor> logger)
    {
        _logger = logger;
    }

    public DeploymentStepType StepType => DeploymentStepType.Reboot;

    public async Task<(int exitCode, string output, string error)> ExecuteAsync(
        StepExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A zero or negative WaitSeconds falls back to a 60-second delay.
        var delaySeconds = context.Step.WaitSeconds > 0 ? context.Step.WaitSeconds : 60;
        var reason = context.Step.Arguments ?? "Deployment package requires restart";

        _logger.LogWarning(
            "Scheduling system reboot in {Seconds} seconds. Reason: {Reason}",
            delaySeconds, reason);

        await context.ProgressCallback(
            $"Scheduling system reboot in {delaySeconds} seconds...", false);
        await context.ProgressCallback(
            $"Reason: {reason}", false);

        try
        {
            string fileName;
            string[] arguments;

            if (OperatingSystem.IsWindows())
            {
                fileName = "shutdown.exe";
                arguments = new[] { "/r", "/t", delaySeconds.ToString(), "/c", reason };
            }
            else if (OperatingSystem.IsLinux())
            {
                // Linux shutdown takes whole minutes, and integer division truncates, so 90
                // seconds becomes 1 minute; 30 seconds gives 0, which Math.Max raises to 1.
                var delayMinutes = Math.Max(1, delaySeconds / 60);
                fileName = "shutdown";
                arguments = new[] { "-r", $"+{delayMinutes}", reason };
            }
            else
            {
                // Other platforms get exit code 1 without running any command.
                return (1, string.Empty, "Reboot is not supported on this platform");
            }

            var stdoutBuilder = new System.Text.StringBuilder();
            var stderrBuilder = new System.Text.StringBuilder();

            // Validation is off, so a nonzero exit code is returned here instead of thrown, and
            // the captured streams are handed back below.
            var result = await Cli.Wrap(fileName)
                .WithArguments(arguments)
                .WithValidation(CommandResultValidation.None)
                .WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdoutBuilder))
                .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stderrBuilder))
                .ExecuteAsync(cancellationToken);

            if (result.ExitCode == 0)
            {
                // On success this fixed message replaces whatever the command printed.
                var output = $"System reboot scheduled in {delaySeconds} seconds";
                await context.ProgressCallback(output, false);
                return (0, output, string.Empty);
            }

            return (result.ExitCode, stdoutBuilder.ToString(), stderrBuilder.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to schedule reboot");
            // Any exception, cancellation included, becomes exit code 1 with its message as the
            // error text.
            return (1, string.Empty, ex.Message);
        }
    }
}
