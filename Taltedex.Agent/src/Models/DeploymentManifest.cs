namespace Taltedex.Agent.Models;

/// <summary>
/// The manifest.json at the root of a deployment bundle.
/// </summary>
public class DeploymentManifest
{
    public bool SkipCleanup { get; set; }
    public List<DeploymentManifestStep> Steps { get; set; } = new();
}

/// <summary>
/// One step of a deployment manifest; which fields count depends on StepType.
/// </summary>
public class DeploymentManifestStep
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int StepOrder { get; set; }
    public DeploymentStepType StepType { get; set; }
    // A mask of OsRequirement flags; None or Any runs everywhere.
    public int OsCondition { get; set; }
    public bool ConditionEnabled { get; set; }
    public string? ConditionScript { get; set; }
    public int TimeoutSeconds { get; set; } = 3600;
    public List<int> SuccessExitCodes { get; set; } = new() { 0 };
    public bool ContinueOnError { get; set; }
    public string? FileName { get; set; }
    public string? Arguments { get; set; }
    public string? Command { get; set; }
    public string? WorkingDirectory { get; set; }
    public string? ServiceName { get; set; }
    // The folder CopyFiles copies FileName into.
    public string? DestinationPath { get; set; }
    public int WaitSeconds { get; set; }
}

/// <summary>
/// The kinds of deployment step, each run by its executor from StepExecutorFactory.
/// </summary>
public enum DeploymentStepType
{
    RunCommand,
    PowerShell,
    Batch,
    Shell,
    StopService,
    StartService,
    RestartService,
    CopyFiles,
    InstallApplication,
    Uninstall,
    Wait,
    Reboot,
    TriggerInventory
}
