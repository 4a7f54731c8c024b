using Athena.Shared.Grpc;
using CliWrap;
using Serilog.Events;
using Taltedex.Agent.Services;

namespace Taltedex.Agent;

/// <summary>
/// The Worker's control messages: acknowledgements, settings, log level, certificate renewal,
/// cancellation and termination.
/// </summary>
public partial class Worker
{
    private async Task SendAcknowledgeAsync(ServerConnection connection, string messageId, bool success, string? error)
    {
        await connection.SendMessageAsync(new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            Acknowledge = new AcknowledgeMessage { RequestId = messageId, Success = success, Error = error ?? string.Empty }
        });
    }

    /// <summary>
    /// Keeps the server's settings as its overrides in state.json.
    /// </summary>
    private Task HandleConfigUpdateAsync(ServerConnection connection, ServerMessage message)
    {
        connection.CertificateManager.UpdateState(state =>
        {
            foreach (var (key, value) in message.ConfigUpdate.Settings)
                state.ServerConfig[key] = value;
        });
        return Task.CompletedTask;
    }

    private Task HandleSetLogLevelAsync(ServerConnection connection, ServerMessage message)
    {
        if (!Enum.TryParse<LogEventLevel>(message.SetLogLevel.Level, true, out var level))
            throw new ArgumentException($"Unknown log level: {message.SetLogLevel.Level}");
        Program.LevelSwitch.MinimumLevel = level;
        _logger.LogInformation("[{ServerName}] Log level set to {Level}", connection.ServerName, level);
        return Task.CompletedTask;
    }

    private async Task HandleCertificateRenewalRequestAsync(ServerConnection connection, ServerMessage message)
    {
        try
        {
            await connection.RenewCertificateAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{ServerName}] Certificate renewal failed", connection.ServerName);
            await SendAcknowledgeAsync(connection, message.MessageId, false, ex.Message);
        }
    }

    private async Task HandleCancelTaskAsync(ServerConnection connection, ServerMessage message)
    {
        var taskId = message.CancelTask.TaskId;
        if (!_runningCommands.TryGetValue(taskId, out var cts))
        {
            await SendAcknowledgeAsync(connection, message.MessageId, false, $"No running task with id {taskId}");
            return;
        }
        cts.Cancel();
        await SendAcknowledgeAsync(connection, message.MessageId, true, null);
    }

    private async Task HandleTerminateAgentAsync(ServerConnection connection, ServerMessage message)
    {
        var request = message.TerminateAgent;
        await SendAcknowledgeAsync(connection, message.MessageId, true, null);

        if (request.DeleteSettings && _serverDataPaths.TryGetValue(connection.ServerName, out var serverDataPath))
            DeleteFolder(serverDataPath);
        if (request.DeleteLogs && LogFileTailer.GetSerilogFilePath(_configuration) is { } logPath)
            DeleteFolder(Path.GetDirectoryName(logPath)!);
        if (request.Uninstall)
        {
            if (OperatingSystem.IsWindows())
                await Cli.Wrap("sc.exe").WithArguments("delete TaltedexAgent").WithValidation(CommandResultValidation.None).ExecuteAsync();
            else
                _logger.LogWarning("Uninstall removes the Windows service; there is none on this platform");
        }

        _logger.LogWarning("[{ServerName}] Terminating agent as requested", connection.ServerName);
        Environment.ExitCode = _exitCode;
        _appLifetime.StopApplication();
    }

    private void DeleteFolder(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete {Path}", path);
        }
    }

    /// <summary>
    /// Removes what an earlier self-update left: its scheduled task on Windows and its files.
    /// </summary>
    private async Task CleanupUpdateScheduledTaskAsync()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                await Cli.Wrap("schtasks").WithArguments("/Delete /TN \"TaltedexUpdate\" /F")
                    .WithValidation(CommandResultValidation.None).ExecuteAsync();
            await _updateService.CleanupAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update cleanup failed (non-fatal)");
        }
    }
}
