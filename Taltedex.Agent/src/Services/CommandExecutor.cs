using System.Text;
using Athena.Shared.Grpc;
using CliWrap;
using CliWrap.Builders;
using Microsoft.Extensions.Logging;

namespace Taltedex.Agent.Services;

/// <summary>
/// Runs a command sent by a server.
/// </summary>
public interface ICommandExecutor
{
    Task<CommandExecutionResult> ExecuteAsync(ExecuteCommandRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Runs a command with the interpreter its command type names, the way the deployment step
/// executors pick theirs, and collects its output.
/// </summary>
public class CommandExecutor : ICommandExecutor
{
    private readonly ILogger<CommandExecutor> _logger;

    public CommandExecutor(ILogger<CommandExecutor> logger)
    {
        _logger = logger;
    }

    public async Task<CommandExecutionResult> ExecuteAsync(ExecuteCommandRequest request, CancellationToken cancellationToken)
    {
        var (fileName, arguments) = GetProcessInfo(request);
        var result = new CommandExecutionResult { StartedAt = DateTime.UtcNow };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();

        _logger.LogInformation("Executing command {CommandId}: {FileName} {Arguments}",
            request.CommandId, fileName, arguments);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Zero or less means no limit; CancelTask still stops the command.
        if (request.TimeoutSeconds > 0)
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(request.TimeoutSeconds));

        var command = Cli.Wrap(fileName)
            .WithArguments(arguments)
            .WithValidation(CommandResultValidation.None) // A non-zero exit is reported, not thrown
            .WithStandardOutputPipe(PipeTarget.ToStringBuilder(stdout))
            .WithStandardErrorPipe(PipeTarget.ToStringBuilder(stderr));
        if (!string.IsNullOrEmpty(request.WorkingDirectory))
            command = command.WithWorkingDirectory(request.WorkingDirectory);

        try
        {
            var cliResult = await command.ExecuteAsync(timeoutCts.Token);
            result.ExitCode = cliResult.ExitCode;
            result.Status = cliResult.ExitCode == 0 ? CommandExecutionStatus.Completed : CommandExecutionStatus.Failed;
            if (cliResult.ExitCode != 0)
                result.ErrorMessage = $"Command exited with code {cliResult.ExitCode}";
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timer can have cancelled the linked token here. CliWrap has killed the
            // process, so there is no exit code.
            result.ExitCode = -1;
            result.Status = CommandExecutionStatus.Timeout;
            result.ErrorMessage = $"Command timed out after {request.TimeoutSeconds} seconds";
        }
        catch (OperationCanceledException)
        {
            result.ExitCode = -1;
            result.Status = CommandExecutionStatus.Cancelled;
            result.ErrorMessage = "Command was cancelled";
        }

        result.Stdout = stdout.ToString();
        result.Stderr = stderr.ToString();
        result.CompletedAt = DateTime.UtcNow;
        return result;
    }

    private static (string FileName, string Arguments) GetProcessInfo(ExecuteCommandRequest request)
    {
        // Interpreters get the command and its arguments as one text to run.
        var text = string.IsNullOrEmpty(request.Arguments)
            ? request.Command
            : $"{request.Command} {request.Arguments}";

        switch (request.CommandType)
        {
            case CommandType.Powershell:
                var pwshPath = File.Exists(@"C:\Program Files\PowerShell\7\pwsh.exe")
                    ? @"C:\Program Files\PowerShell\7\pwsh.exe"
                    : "powershell.exe";
                return (pwshPath, new ArgumentsBuilder()
                    .Add(["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", text])
                    .Build());
            case CommandType.Batch:
                // cmd.exe parses the text after /c itself, so it is passed unquoted.
                return ("cmd.exe", $"/c {text}");
            case CommandType.Shell:
                return ("/bin/bash", new ArgumentsBuilder().Add("-c").Add(text).Build());
            default:
                return (request.Command, request.Arguments);
        }
    }
}
