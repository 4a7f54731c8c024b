/*
 * Lists, inspects and controls Windows services, combining three sources. ServiceController
 * supplies live status and does start, stop, pause and resume; WMI's Win32_Service class supplies
 * startup mode, description, executable path, account and process id; sc.exe, run through CliWrap,
 * changes the startup type and reads and writes the failure recovery settings. The control methods
 * block on WaitForStatus and wrap the outcome in Task.FromResult, and restart chains stop and
 * start with a shared timeout budget. Failures come back as result objects with Success false and
 * an Error message rather than as exceptions.
 */
using System.Management;
using System.Runtime.Versioning;
using System.ServiceProcess;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;

namespace Taltedex.Agent.Services;

/// <summary>
/// Service for Windows Services management
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsServicesService : IWindowsServicesService
{
    private readonly ILogger<WindowsServicesService> _logger;

    public WindowsServicesService(ILogger<WindowsServicesService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A null or empty filter keeps every service. Otherwise a service is kept when the filter
    /// occurs, case-insensitively, in either its service name or its display name; for example
    /// "pool" keeps Spooler. The result is sorted by display name.
    /// </summary>
    public async Task<ServicesListResult> GetServicesListAsync(string? filter = null)
    {
        _logger.LogInformation("Getting services list (filter: {Filter})", filter ?? "(none)");

        try
        {
            var allServices = ServiceController.GetServices();
            // Startup modes come from one WMI query for all services, so the lookup inside the
            // projection is a plain dictionary hit. The map ignores case, and a service missing
            // from it gets "Unknown", which is also what every service shows if the WMI query
            // failed and the map is empty.
            var startupTypes = await GetStartupTypesAsync();

            var filteredServices = allServices
                .Where(s => string.IsNullOrEmpty(filter) ||
                           s.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                           s.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(s => new ServiceBasicInfo
                {
                    ServiceName = s.ServiceName,
                    DisplayName = s.DisplayName,
                    Status = s.Status.ToString(),
                    StartupType = startupTypes.GetValueOrDefault(s.ServiceName, "Unknown")
                })
                .OrderBy(s => s.DisplayName)
                .ToList();

            _logger.LogInformation("Retrieved {Count} services", filteredServices.Count);

            return new ServicesListResult
            {
                Success = true,
                Services = filteredServices
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting services list");
            return new ServicesListResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Status, control flags and both dependency lists come from ServiceController; the remaining
    /// fields are filled by EnrichFromWmiAsync. If the named service cannot be reached, the
    /// exception thrown while reading its properties is turned into a failed result by the catch
    /// below.
    /// </summary>
    public async Task<ServiceDetailsResult> GetServiceDetailsAsync(string serviceName)
    {
        _logger.LogInformation("Getting service details for: {ServiceName}", serviceName);

        try
        {
            using var sc = new ServiceController(serviceName);

            // A WMI failure here is only logged inside EnrichFromWmiAsync, so the call still
            // succeeds, with the WMI-only fields left as the DTO leaves them.
            var details = new ServiceDetailedInfo
            {
                ServiceName = sc.ServiceName,
                DisplayName = sc.DisplayName,
                Status = sc.Status.ToString(),
                CanStop = sc.CanStop,
                CanPauseAndContinue = sc.CanPauseAndContinue,
                DependsOn = sc.ServicesDependedOn.Select(s => s.ServiceName).ToList(),
                DependentServices = sc.DependentServices.Select(s => s.ServiceName).ToList()
            };

            // Populate additional details from WMI
            await EnrichFromWmiAsync(serviceName, details);

            _logger.LogDebug("Service details retrieved for {ServiceName}: Status={Status}, StartupType={StartupType}",
                serviceName, details.Status, details.StartupType);

            return new ServiceDetailsResult
            {
                Success = true,
                Details = details
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting service details for {ServiceName}", serviceName);
            return new ServiceDetailsResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Runs synchronously on the caller's thread until the service reaches Running or the wait
    /// times out. A timeout from WaitForStatus throws, and the catch reports it as a failure
    /// carrying the exception message.
    /// </summary>
    public Task<ServiceOperationResult> StartServiceAsync(string serviceName, int timeoutSeconds)
    {
        _logger.LogInformation("Starting service: {ServiceName} (timeout: {Timeout}s)", serviceName, timeoutSeconds);

        try
        {
            using var sc = new ServiceController(serviceName);

            // An already running service is not touched and is reported as a success with status
            // "Running".
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));
            }

            _logger.LogInformation("Service {ServiceName} started successfully. New status: {Status}",
                serviceName, sc.Status);

            // WaitForStatus refreshes the controller, so the status read here is the one observed
            // after the wait, not the value cached when the controller was created.
            return Task.FromResult(new ServiceOperationResult
            {
                Success = true,
                NewStatus = sc.Status.ToString()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting service {ServiceName}", serviceName);
            return Task.FromResult(new ServiceOperationResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }

    /// <summary>
    /// Blocks the calling thread in the same way as StartServiceAsync, and reports a wait timeout
    /// as a failure through the catch.
    /// </summary>
    public Task<ServiceOperationResult> StopServiceAsync(string serviceName, int timeoutSeconds)
    {
        _logger.LogInformation("Stopping service: {ServiceName} (timeout: {Timeout}s)", serviceName, timeoutSeconds);

        try
        {
            using var sc = new ServiceController(serviceName);

            // A service that is already stopped, or already stopping, is left alone and still
            // reported as success with its current status. One that does not accept a stop is
            // reported as a failure.
            if (sc.Status != ServiceControllerStatus.Stopped && sc.CanStop)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
            }
            else if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
            {
                // Reached only when the service is neither stopped nor stop-pending and CanStop is
                // false.
                return Task.FromResult(new ServiceOperationResult
                {
                    Success = false,
                    Error = "Service does not accept stop requests"
                });
            }

            // This line is also logged on the paths where no stop was issued, for example when the
            // service was already stopped.
            _logger.LogInformation("Service {ServiceName} stopped successfully. New status: {Status}",
                serviceName, sc.Status);

            return Task.FromResult(new ServiceOperationResult
            {
                Success = true,
                NewStatus = sc.Status.ToString()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping service {ServiceName}", serviceName);
            return Task.FromResult(new ServiceOperationResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }

    /// <summary>
    /// Has no try/catch of its own and relies on the stop and start methods to turn exceptions into
    /// results. Each step runs through Task.Run, so those blocking waits happen on a pool thread
    /// instead of the caller's.
    /// </summary>
    public async Task<ServiceOperationResult> RestartServiceAsync(string serviceName, int timeoutSeconds)
    {
        _logger.LogInformation("Restarting service: {ServiceName} (timeout: {Timeout}s)", serviceName, timeoutSeconds);

        // Each step gets half the timeout, but never less than 10 seconds. With 60 the steps get
        // 30 and 30; with 10, half is 5 and is raised to 10, so the total can exceed the requested
        // timeout.
        var halfTimeout = Math.Max(timeoutSeconds / 2, 10);

        // Stop first
        var stopResult = await Task.Run(() => StopServiceAsync(serviceName, halfTimeout));

        // The negated nullable test is true when Error is null or does not contain "already
        // stopped" (case-insensitive). The stop failure is therefore returned unless its Error
        // mentions "already stopped" or its NewStatus is "Stopped"; in either of those cases the
        // start step still runs.
        if (!stopResult.Success)
        {
            // Service might already be stopped, continue
            if (!stopResult.Error?.Contains("already stopped", StringComparison.OrdinalIgnoreCase) != false &&
                stopResult.NewStatus != "Stopped")
            {
                return stopResult;
            }
        }

        // Then start
        var startResult = await Task.Run(() => StartServiceAsync(serviceName, halfTimeout));

        // The start result is returned as is, so a restart reports the status observed after the
        // start step.
        if (startResult.Success)
        {
            _logger.LogInformation("Service {ServiceName} restarted successfully", serviceName);
        }

        return startResult;
    }

    /// <summary>
    /// Pause is only issued when the service is running and accepts pause/continue. A service that
    /// supports pause but is not running, for example one already paused or stopped, is left alone
    /// and reported as a success with its current status.
    /// </summary>
    public Task<ServiceOperationResult> PauseServiceAsync(string serviceName, int timeoutSeconds)
    {
        _logger.LogInformation("Pausing service: {ServiceName} (timeout: {Timeout}s)", serviceName, timeoutSeconds);

        try
        {
            using var sc = new ServiceController(serviceName);

            if (sc.Status == ServiceControllerStatus.Running && sc.CanPauseAndContinue)
            {
                sc.Pause();
                sc.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromSeconds(timeoutSeconds));
            }
            else if (!sc.CanPauseAndContinue)
            {
                // This check comes after the first branch, so it only decides the outcome for
                // services that are not both running and pausable.
                return Task.FromResult(new ServiceOperationResult
                {
                    Success = false,
                    Error = "Service does not support pause/continue operations"
                });
            }

            _logger.LogInformation("Service {ServiceName} paused successfully. New status: {Status}",
                serviceName, sc.Status);

            return Task.FromResult(new ServiceOperationResult
            {
                Success = true,
                NewStatus = sc.Status.ToString()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pausing service {ServiceName}", serviceName);
            return Task.FromResult(new ServiceOperationResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }

    /// <summary>
    /// Mirrors PauseServiceAsync: continue is only issued for a paused service that supports it. A
    /// running service that supports pause is reported as a success with status "Running" and no
    /// call is made.
    /// </summary>
    public Task<ServiceOperationResult> ResumeServiceAsync(string serviceName, int timeoutSeconds)
    {
        _logger.LogInformation("Resuming service: {ServiceName} (timeout: {Timeout}s)", serviceName, timeoutSeconds);

        try
        {
            using var sc = new ServiceController(serviceName);

            if (sc.Status == ServiceControllerStatus.Paused && sc.CanPauseAndContinue)
            {
                sc.Continue();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));
            }
            else if (!sc.CanPauseAndContinue)
            {
                // Reached for any service without pause/continue support, whatever its current
                // state.
                return Task.FromResult(new ServiceOperationResult
                {
                    Success = false,
                    Error = "Service does not support pause/continue operations"
                });
            }

            _logger.LogInformation("Service {ServiceName} resumed successfully. New status: {Status}",
                serviceName, sc.Status);

            return Task.FromResult(new ServiceOperationResult
            {
                Success = true,
                NewStatus = sc.Status.ToString()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resuming service {ServiceName}", serviceName);
            return Task.FromResult(new ServiceOperationResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }

    /// <summary>
    /// Accepted names are matched case-insensitively, and "automaticdelayed" and "automatic
    /// (delayed start)" are two spellings of the same delayed start. Any other name throws
    /// ArgumentException, which the catch turns into a failed result naming the bad value.
    /// </summary>
    public async Task<ServiceOperationResult> SetStartupTypeAsync(string serviceName, string startupType)
    {
        _logger.LogInformation("Setting startup type for {ServiceName} to {StartupType}", serviceName, startupType);

        try
        {
            // Map startup type to sc.exe parameter
            var scStartValue = startupType.ToLowerInvariant() switch
            {
                "automatic" => "auto",
                "automaticdelayed" or "automatic (delayed start)" => "delayed-auto",
                "manual" => "demand",
                "disabled" => "disabled",
                _ => throw new ArgumentException($"Unknown startup type: {startupType}")
            };

            // "start=" and its value are passed as separate arguments, matching sc's syntax of a
            // space after the equals sign. Validation is off so a nonzero exit code does not throw
            // and is checked below instead.
            var result = await Cli.Wrap("sc.exe")
                .WithArguments(new[] { "config", serviceName, "start=", scStartValue })
                .WithValidation(CliWrap.CommandResultValidation.None)
                .ExecuteBufferedAsync();

            // The error text is taken from standard error when it is non-empty and from standard
            // output otherwise.
            if (result.ExitCode != 0)
            {
                var errorMsg = !string.IsNullOrEmpty(result.StandardError)
                    ? result.StandardError.Trim()
                    : result.StandardOutput.Trim();

                _logger.LogError("sc.exe config failed for {ServiceName}: Exit={ExitCode}, Error={Error}",
                    serviceName, result.ExitCode, errorMsg);

                return new ServiceOperationResult
                {
                    Success = false,
                    Error = errorMsg
                };
            }

            _logger.LogInformation("Startup type for {ServiceName} changed to {StartupType}", serviceName, startupType);

            // A success result here carries no NewStatus.
            return new ServiceOperationResult { Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting startup type for {ServiceName}", serviceName);
            return new ServiceOperationResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Maps each service name to WMI's own StartMode text, for example Auto or Manual, which is not
    /// the same wording SetStartupTypeAsync accepts. The work is synchronous and only wrapped in a
    /// completed task.
    /// </summary>
    private Task<Dictionary<string, string>> GetStartupTypesAsync()
    {
        // Case-insensitive keys let GetServicesListAsync look up names from ServiceController
        // without worrying about case.
        var startupTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, StartMode FROM Win32_Service");

            using var rows = searcher.Get();
            // If WMI throws partway through, the entries added so far are kept and returned, so
            // the map can be partial as well as empty.
            foreach (ManagementObject service in rows)
            {
                // Disposes each row at the end of its iteration, in addition to the collection's
                // disposal.
                using var row = service;
                var name = service["Name"]?.ToString();
                var startMode = service["StartMode"]?.ToString();

                // Rows missing a name or a mode are skipped. Indexer assignment means a repeated
                // name overwrites the earlier entry instead of throwing.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(startMode))
                {
                    startupTypes[name] = startMode;
                }
            }
        }
        catch (Exception ex)
        {
            // Only a warning is logged. Callers still receive a map and fall back to "Unknown" for
            // names it lacks.
            _logger.LogWarning(ex, "Failed to get startup types via WMI");
        }

        return Task.FromResult(startupTypes);
    }

    /// <summary>
    /// Copies the first matching Win32_Service row into details. If there is no row, nothing is
    /// changed, and a WMI error is logged as a warning rather than rethrown.
    /// </summary>
    private Task EnrichFromWmiAsync(string serviceName, ServiceDetailedInfo details)
    {
        try
        {
            // Escape single quotes in service name for WMI query
            var escapedName = serviceName.Replace("'", "''");

            // The service name is placed inside a quoted string literal in the query, which is why
            // each single quote was doubled above; for example a'b becomes 'a''b'.
            using var searcher = new ManagementObjectSearcher(
                $"SELECT Description, PathName, StartName, StartMode, ProcessId, ServiceType " +
                $"FROM Win32_Service WHERE Name = '{escapedName}'");

            using var rows = searcher.Get();
            foreach (ManagementObject service in rows)
            {
                using var row = service;
                details.Description = service["Description"]?.ToString();
                details.PathToExecutable = service["PathName"]?.ToString();
                details.LogOnAs = service["StartName"]?.ToString();
                details.StartupType = service["StartMode"]?.ToString() ?? "Unknown";
                // A missing ProcessId gives null; any value present is converted to int.
                details.ProcessId = service["ProcessId"] != null
                    ? Convert.ToInt32(service["ProcessId"])
                    : null;
                details.ServiceType = service["ServiceType"]?.ToString();
                // Only the first row is used, even if more are returned.
                break; // Should only be one result
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enrich service details from WMI for {ServiceName}", serviceName);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Depends on the label text in sc's output, such as RESET_PERIOD, FAILURE_ACTIONS and "--
    /// Delay", which ParseRecoveryOptions matches case-sensitively.
    /// </summary>
    public async Task<ServiceRecoveryResult> GetRecoveryOptionsAsync(string serviceName)
    {
        _logger.LogInformation("Getting recovery options for service: {ServiceName}", serviceName);

        try
        {
            // Validation is off, so the exit code below is the only failure signal from sc itself.
            var result = await Cli.Wrap("sc.exe")
                .WithArguments(new[] { "qfailure", serviceName })
                .WithValidation(CliWrap.CommandResultValidation.None)
                .ExecuteBufferedAsync();

            if (result.ExitCode != 0)
            {
                var errorMsg = !string.IsNullOrEmpty(result.StandardError)
                    ? result.StandardError.Trim()
                    : result.StandardOutput.Trim();

                _logger.LogError("sc qfailure failed for {ServiceName}: Exit={ExitCode}, Error={Error}",
                    serviceName, result.ExitCode, errorMsg);

                return new ServiceRecoveryResult
                {
                    Success = false,
                    Error = errorMsg
                };
            }

            // Parse output
            var options = ParseRecoveryOptions(result.StandardOutput);

            // The parsed options are logged at debug level only; settings whose labels were not
            // found keep the DTO's defaults.
            _logger.LogDebug("Recovery options retrieved for {ServiceName}: First={First}, Second={Second}, Subsequent={Subsequent}",
                serviceName, options.FirstFailure, options.SecondFailure, options.SubsequentFailures);

            return new ServiceRecoveryResult
            {
                Success = true,
                Options = options
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting recovery options for {ServiceName}", serviceName);
            return new ServiceRecoveryResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Translates the DTO into one sc failure call. Days are converted to seconds, and one delay is
    /// shared by all three actions.
    /// </summary>
    public async Task<ServiceOperationResult> SetRecoveryOptionsAsync(string serviceName, ServiceRecoveryOptionsDto options)
    {
        _logger.LogInformation("Setting recovery options for service: {ServiceName}", serviceName);

        try
        {
            // Build sc failure command
            var resetPeriodSeconds = options.ResetFailCountDays * 24 * 60 * 60;
            // Example: Restart, Restart and None with a delay of 60000 give actions
            // "restart/60000/restart/60000//60000". None maps to an empty action slot.
            var firstAction = GetScActionString(options.FirstFailure);
            var secondAction = GetScActionString(options.SecondFailure);
            var subsequentAction = GetScActionString(options.SubsequentFailures);
            var delayMs = options.RestartServiceDelayMs;

            // Format: actions= action1/delay1/action2/delay2/action3/delay3
            var actionsArg = $"{firstAction}/{delayMs}/{secondAction}/{delayMs}/{subsequentAction}/{delayMs}";
            // One day gives 86400 seconds and two days give 172800.
            var resetArg = resetPeriodSeconds.ToString();

            var args = new List<string> { "failure", serviceName, "reset=", resetArg, "actions=", actionsArg };

            // Add reboot message if needed
            if (options.FirstFailure == ServiceFailureActionType.Reboot ||
                options.SecondFailure == ServiceFailureActionType.Reboot ||
                options.SubsequentFailures == ServiceFailureActionType.Reboot)
            {
                // The reboot message is sent only when at least one action is Reboot and a
                // non-empty message was supplied; otherwise no reboot= argument is passed at all.
                if (!string.IsNullOrEmpty(options.RebootMessage))
                {
                    args.Add("reboot=");
                    args.Add(options.RebootMessage);
                }
            }

            // Add command if needed
            if (options.FirstFailure == ServiceFailureActionType.RunCommand ||
                options.SecondFailure == ServiceFailureActionType.RunCommand ||
                options.SubsequentFailures == ServiceFailureActionType.RunCommand)
            {
                // Follows the same rule as the reboot message: command= is added only when some
                // action runs a command and a non-empty command is given.
                if (!string.IsNullOrEmpty(options.Command))
                {
                    args.Add("command=");
                    args.Add(options.Command);
                }
            }

            // Arguments are joined with spaces and without quoting, so this log line is for
            // reading only and may not be a runnable command line.
            _logger.LogDebug("Executing: sc.exe {Arguments}", string.Join(" ", args));

            // CliWrap receives the arguments as a list and does the escaping itself, so a message
            // or command containing spaces stays a single argument.
            var result = await Cli.Wrap("sc.exe")
                .WithArguments(args)
                .WithValidation(CliWrap.CommandResultValidation.None)
                .ExecuteBufferedAsync();

            if (result.ExitCode != 0)
            {
                var errorMsg = !string.IsNullOrEmpty(result.StandardError)
                    ? result.StandardError.Trim()
                    : result.StandardOutput.Trim();

                _logger.LogError("sc failure failed for {ServiceName}: Exit={ExitCode}, Error={Error}",
                    serviceName, result.ExitCode, errorMsg);

                return new ServiceOperationResult
                {
                    Success = false,
                    Error = errorMsg
                };
            }

            _logger.LogInformation("Recovery options set successfully for {ServiceName}", serviceName);

            return new ServiceOperationResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting recovery options for {ServiceName}", serviceName);
            return new ServiceOperationResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Parse output from sc.exe qfailure command
    /// </summary>
    private ServiceRecoveryOptionsDto ParseRecoveryOptions(string output)
    {
        // Fields whose labels never appear keep the DTO defaults. The parser is line-oriented and
        // reads each recognised label independently.
        var options = new ServiceRecoveryOptionsDto();
        // Lines are split on '\n' only. Any trailing '\r' is removed later by Trim, and blank
        // lines are dropped here.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        int failureActionIndex = 0;

        foreach (var line in lines)
        {
            // The checks below use string.Contains, which is ordinal and case-sensitive, and the
            // first label that matches decides how the line is read.
            var trimmed = line.Trim();

            // RESET_PERIOD
            if (trimmed.Contains("RESET_PERIOD"))
            {
                // Takes the first run of digits after a colon. Integer division then truncates to
                // whole days, so 172800 gives 2 and 3600 gives 0.
                var match = System.Text.RegularExpressions.Regex.Match(trimmed, @":\s*(\d+)");
                if (match.Success && int.TryParse(match.Groups[1].Value, out var seconds))
                {
                    // Convert seconds back to days (assuming it's in days * 86400)
                    options.ResetFailCountDays = seconds / 86400;
                }
            }
            // REBOOT_MESSAGE
            else if (trimmed.Contains("REBOOT_MESSAGE"))
            {
                // Everything after the first colon becomes the value, so a message that itself
                // contains colons is kept intact.
                var colonIndex = trimmed.IndexOf(':');
                if (colonIndex >= 0)
                {
                    options.RebootMessage = trimmed.Substring(colonIndex + 1).Trim();
                }
            }
            // COMMAND_LINE
            else if (trimmed.Contains("COMMAND_LINE"))
            {
                var colonIndex = trimmed.IndexOf(':');
                if (colonIndex >= 0)
                {
                    options.Command = trimmed.Substring(colonIndex + 1).Trim();
                }
            }
            // FAILURE_ACTIONS - lines like "RESTART -- Delay = 60000 milliseconds."
            else if (trimmed.Contains("FAILURE_ACTIONS") || trimmed.Contains("-- Delay"))
            {
                // Action lines are assigned in the order they appear. A FAILURE_ACTIONS line with
                // no recognisable action still uses up a slot, parsed as None with delay 0.
                var (action, delay) = ParseFailureAction(trimmed);

                // Only the first action's delay is kept, as the shared RestartServiceDelayMs,
                // which mirrors SetRecoveryOptionsAsync writing one delay for all three slots.
                // Lines after the third still advance the counter but match no case and are
                // ignored.
                switch (failureActionIndex)
                {
                    case 0:
                        options.FirstFailure = action;
                        options.RestartServiceDelayMs = delay;
                        break;
                    case 1:
                        options.SecondFailure = action;
                        break;
                    case 2:
                        options.SubsequentFailures = action;
                        break;
                }

                failureActionIndex++;
            }
        }

        return options;
    }

    /// <summary>
    /// Parse single failure action line
    /// </summary>
    private (ServiceFailureActionType action, int delay) ParseFailureAction(string line)
    {
        // A line that names no known action yields None, and a line with no Delay number yields 0.
        var action = ServiceFailureActionType.None;
        var delay = 0;

        // The first match wins, tested in the order RESTART, RUN PROCESS, REBOOT. For example,
        // "FAILURE_ACTIONS : RUN PROCESS -- Delay = 1000 milliseconds." yields (RunCommand, 1000).
        if (line.Contains("RESTART"))
        {
            action = ServiceFailureActionType.Restart;
        }
        else if (line.Contains("RUN PROCESS"))
        {
            action = ServiceFailureActionType.RunCommand;
        }
        else if (line.Contains("REBOOT"))
        {
            action = ServiceFailureActionType.Reboot;
        }

        // Extract delay
        var match = System.Text.RegularExpressions.Regex.Match(line, @"Delay\s*=\s*(\d+)");
        // If the digits are too large for an int, TryParse fails and the delay stays 0.
        if (match.Success && int.TryParse(match.Groups[1].Value, out var delayMs))
        {
            delay = delayMs;
        }

        return (action, delay);
    }

    /// <summary>
    /// Convert ServiceFailureActionType to sc.exe action string
    /// </summary>
    private static string GetScActionString(ServiceFailureActionType action)
    {
        // This is the inverse of the parsing above for the three named actions. None, or any other
        // value, becomes an empty string, which leaves that slot empty in the actions argument.
        return action switch
        {
            ServiceFailureActionType.Restart => "restart",
            ServiceFailureActionType.Reboot => "reboot",
            ServiceFailureActionType.RunCommand => "run",
            _ => ""
        };
    }
}
