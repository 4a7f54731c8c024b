
namespace Taltedex.Agent.Services;

/// <summary>
/// Interface for Windows Services management (list and detail views).
/// Supports starting, stopping, restarting, pausing, resuming services,
/// changing startup type, and configuring recovery/failure actions.
/// </summary>
public interface IWindowsServicesService
{
  /// <summary>Get all Windows services with their current status</summary>
  /// <param name="filter">Optional name/display name filter</param>
  Task<ServicesListResult> GetServicesListAsync(string? filter = null);

  /// <summary>Get details for a specific Windows service</summary>
  Task<ServiceDetailsResult> GetServiceDetailsAsync(string serviceName);

  /// <summary>Start a Windows service (async, polls until complete or timeout)</summary>
  /// <param name="serviceName">Service name to start</param>
  /// <param name="timeoutSeconds">Max seconds to wait for service to start (0 = default 30s)</param>
  Task<ServiceOperationResult> StartServiceAsync(string serviceName, int timeoutSeconds);

  /// <summary>Stop a Windows service (async)</summary>
  /// <param name="serviceName">Service name to stop</param>
  /// <param name="timeoutSeconds">Max seconds to wait for service to stop (0 = default 30s)</param>
  Task<ServiceOperationResult> StopServiceAsync(string serviceName, int timeoutSeconds);

  /// <summary>Restart a Windows service (async)</summary>
  /// <param name="serviceName">Service name to restart</param>
  /// <param name="timeoutSeconds">Max seconds to wait for service to start (0 = default 30s)</param>
  Task<ServiceOperationResult> RestartServiceAsync(string serviceName, int timeoutSeconds);

  /// <summary>Pause a Windows service (async, only supported for services that allow pause)</summary>
  /// <param name="serviceName">Service name to pause</param>
  /// <param name="timeoutSeconds">Max seconds to wait for service to pause (0 = default 30s)</param>
  Task<ServiceOperationResult> PauseServiceAsync(string serviceName, int timeoutSeconds);

  /// <summary>Resume a paused Windows service (async)</summary>
  /// <param name="serviceName">Service name to resume</param>
  /// <param name="timeoutSeconds">Max seconds to wait for service to resume (0 = default 30s)</param>
  Task<ServiceOperationResult> ResumeServiceAsync(string serviceName, int timeoutSeconds);

  // ── Startup type ──────────────────────────────────────────────────────

  /// <summary>
  /// Change a service's startup type (Automatic, Manual, Disabled, Automatic (Delayed Start)).
  /// </summary>
  /// <param name="serviceName">Service name.</param>
  /// <param name="startupType">Target startup type: "Automatic", "Manual", "Disabled", "Automatic (Delayed Start)".</param>
  Task<ServiceOperationResult> SetStartupTypeAsync(string serviceName, string startupType);

  // ── Recovery options ─────────────────────────────────────────────────

  /// <summary>Read current failure/recovery actions for a service.</summary>
  Task<ServiceRecoveryResult> GetRecoveryOptionsAsync(string serviceName);

  /// <summary>Set failure/recovery actions (first/second/subsequent failure + reset period).</summary>
  Task<ServiceOperationResult> SetRecoveryOptionsAsync(string serviceName, ServiceRecoveryOptionsDto options);
}

/// <summary>
/// Failure action types used in Windows Service Recovery settings.
/// </summary>
public enum ServiceFailureActionType
{
  /// <summary>
  /// Ordinals appear to follow the Windows SC_ACTION_TYPE values (0 none, 1 restart, 2 reboot, 3
  /// run command), so keep them in this order.
  /// </summary>
  None,
  /// <summary>
  /// Restarts the service after the configured delay.
  /// </summary>
  Restart,
  /// <summary>
  /// Reboots the whole machine, not just the service.
  /// </summary>
  Reboot,
  /// <summary>
  /// Runs the command configured in the service's recovery settings.
  /// </summary>
  RunCommand,
}
