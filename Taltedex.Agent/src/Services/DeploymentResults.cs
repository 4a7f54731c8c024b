namespace Taltedex.Agent.Services;

/// <summary>
/// How a deployment, or one of its steps, ended.
/// </summary>
public enum DeploymentExecutionStatus
{
    Completed,
    Failed,
    Timeout,
    Cancelled
}

/// <summary>
/// The stages a deployment goes through, reported with its progress.
/// </summary>
public enum DeploymentPhase
{
    Initializing,
    Downloading,
    Verifying,
    Extracting,
    Installing,
    Cleanup,
    Completed,
    Failed
}

/// <summary>
/// A progress report of a running deployment.
/// </summary>
public class DeploymentProgressInfo
{
    public string DeploymentId { get; set; } = string.Empty;
    public DeploymentPhase Phase { get; set; }
    public int PercentComplete { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public string? StepName { get; set; }
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
    public string? OutputLine { get; set; }
    public bool IsErrorOutput { get; set; }
    public long DownloadBytesReceived { get; set; }
    public long DownloadBytesTotal { get; set; }
    public long DownloadSpeedBps { get; set; }
    public int DownloadEtaSeconds { get; set; }
}

/// <summary>
/// The result of one step, as sent to the server when the step ends.
/// </summary>
public class StepResultInfo
{
    public string DeploymentId { get; set; } = string.Empty;
    public string StepId { get; set; } = string.Empty;
    public string StepName { get; set; } = string.Empty;
    public int StepNumber { get; set; }
    public int TotalSteps { get; set; }
    public DeploymentExecutionStatus Status { get; set; }
    public int ExitCode { get; set; }
    public string? Output { get; set; }
    public string? Error { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }
}

/// <summary>
/// The result of one step, kept in the deployment's result.
/// </summary>
public class StepExecutionResult
{
    public string StepId { get; set; } = string.Empty;
    public string StepName { get; set; } = string.Empty;
    public int StepOrder { get; set; }
    public Models.DeploymentStepType StepType { get; set; }
    public DeploymentExecutionStatus Status { get; set; }
    public bool Skipped { get; set; }
    public string? SkipReason { get; set; }
    public int ExitCode { get; set; }
    public string? Output { get; set; }
    public string? Error { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }
}

/// <summary>
/// The result of a whole deployment.
/// </summary>
public class DeploymentExecutionResult
{
    public string DeploymentId { get; set; } = string.Empty;
    public DeploymentExecutionStatus Status { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Error { get; set; }
    public List<StepExecutionResult> StepResults { get; set; } = new();

    // The exit code of the last step that ran.
    public int ExitCode => StepResults.LastOrDefault(s => !s.Skipped)?.ExitCode ?? 0;

    public string? Output => string.Join("\n", StepResults.Select(s => s.Output).Where(o => !string.IsNullOrEmpty(o)));

    // A Reboot step that ran and completed has scheduled a restart.
    public bool RestartPending => StepResults.Any(s => s.StepType == Models.DeploymentStepType.Reboot
        && !s.Skipped && s.Status == DeploymentExecutionStatus.Completed);
}
