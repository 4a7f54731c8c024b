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
