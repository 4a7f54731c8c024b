namespace Taltedex.Agent.Services;

/// <summary>
/// A Windows service as the services list shows it.
/// </summary>
public class ServiceBasicInfo
{
    public string ServiceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StartupType { get; set; } = string.Empty;
}

/// <summary>
/// Everything known about one Windows service.
/// </summary>
public class ServiceDetailedInfo : ServiceBasicInfo
{
    public bool CanStop { get; set; }
    public bool CanPauseAndContinue { get; set; }
    public List<string> DependsOn { get; set; } = new();
    public List<string> DependentServices { get; set; } = new();
    public string? Description { get; set; }
    public string? PathToExecutable { get; set; }
    public string? LogOnAs { get; set; }
    public int? ProcessId { get; set; }
    public string? ServiceType { get; set; }
}

/// <summary>
/// The outcome of a change to a service; NewStatus after a control action.
/// </summary>
public class ServiceOperationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? NewStatus { get; set; }
}

/// <summary>
/// The services list.
/// </summary>
public class ServicesListResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<ServiceBasicInfo> Services { get; set; } = new();
}

/// <summary>
/// One service's details.
/// </summary>
public class ServiceDetailsResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public ServiceDetailedInfo? Details { get; set; }
}

/// <summary>
/// A service's recovery options.
/// </summary>
public class ServiceRecoveryResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public ServiceRecoveryOptionsDto? Options { get; set; }
}

/// <summary>
/// What the service manager does on a service's first, second and later failures.
/// </summary>
public class ServiceRecoveryOptionsDto
{
    public ServiceFailureActionType FirstFailure { get; set; }
    public ServiceFailureActionType SecondFailure { get; set; }
    public ServiceFailureActionType SubsequentFailures { get; set; }
    public int ResetFailCountDays { get; set; }
    public int RestartServiceDelayMs { get; set; }
    public string? RebootMessage { get; set; }
    public string? Command { get; set; }
}
