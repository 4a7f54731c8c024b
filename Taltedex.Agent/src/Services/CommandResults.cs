namespace Taltedex.Agent.Services;

/// <summary>
/// How a command sent by a server ended.
/// </summary>
public enum CommandExecutionStatus
{
    Completed,
    Failed,
    Timeout,
    Cancelled
}

/// <summary>
/// The outcome of a command: its status, exit code, collected output and times.
/// </summary>
public class CommandExecutionResult
{
    public CommandExecutionStatus Status { get; set; }
    public int ExitCode { get; set; }
    public string? Stdout { get; set; }
    public string? Stderr { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }
}

/// <summary>
/// Named by the worker; command output is reported whole in <see cref="CommandExecutionResult"/>.
/// </summary>
public class CommandStreamResult
{
}

/// <summary>
/// Named by the worker; no command survives an agent restart.
/// </summary>
public class CommandRestartContext
{
}

/// <summary>
/// Named by the worker; commands take no reply from the server while they run.
/// </summary>
public class CommandResponseRequest
{
}
