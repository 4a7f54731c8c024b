/*
 * Runs Windows service control and inventory collection as deployment steps. The stop, start and
 * restart executors check the step's ServiceName and then call the shared StopServiceAsync and
 * StartServiceAsync helpers in the base class. Each helper sends one control request, then polls
 * the service status every 500 ms on a thread-pool thread until it reaches the target state or the
 * timeout runs out, and reports each status change through the context's progress callback. All of
 * them return a tuple of exit code, output text and error text; cancellation is rethrown, while
 * other exceptions become a failure tuple. Restart runs stop and then start, giving each half the
 * step timeout. The inventory executor streams collected modules and sends each one as its own
 * message as soon as it arrives.
 */
using Taltedex.Agent.Models;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Base class for service management executors with comprehensive error handling and logging
/// </summary>
[SupportedOSPlatform("windows")]
public abstract class ServiceExecutorBase : IStepExecutor
{
    /// <summary>
    /// Shared by derived executors for their own step-level logging; it is the non-generic ILogger
    /// so each subclass can pass its own ILogger&lt;T&gt;.
    /// </summary>
    protected readonly ILogger _logger;

    protected ServiceExecutorBase(ILogger logger)
    {
        _logger = logger;
    }

    public abstract DeploymentStepType StepType { get; }

    /// <summary>
    /// The result tuple is (exit code, output text, error text); the helpers below use 0 for
    /// success and -1 for failure.
    /// </summary>
    public abstract Task<(int, string, string)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken);

    /// <summary>
    /// Stops a Windows service with comprehensive logging and error handling
    /// </summary>
    protected async Task<(int, string, string)> StopServiceAsync(
        string serviceName,
        int timeoutSeconds,
        Func<string, bool, Task> progressCallback,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping Windows service: {ServiceName}", serviceName);
        await progressCallback($"Stopping service: {serviceName}", false);
        
        try
        {
            using var service = new ServiceController(serviceName);
            
            // Check if service exists
            try
            {
                // Reading Status makes the controller query the service, so a name with no
                // matching service surfaces here as InvalidOperationException, which marks the
                // service as absent.
                _ = service.Status;
            }
            catch (InvalidOperationException)
            {
                _logger.LogWarning("Service {ServiceName} not found, skipping", serviceName);
                // For a stop, a missing service counts as success (exit code 0), so the step
                // completes on machines where the service is not installed.
                return (0, $"Service {serviceName} not found (skipped)", string.Empty);
            }

            // Check current status
            var status = service.Status;
            _logger.LogInformation("Service {ServiceName} current status: {Status}", serviceName, status);

            // An already stopped service returns 0 at once, without sending a stop request or
            // entering the polling loop.
            if (status == ServiceControllerStatus.Stopped)
            {
                _logger.LogInformation("Service {ServiceName} is already stopped", serviceName);
                return (0, $"Service {serviceName} is already stopped", string.Empty);
            }

            // Stop the service
            _logger.LogInformation("Initiating stop for service {ServiceName}", serviceName);
            // Stop only sends the control request and returns; the service may pass through
            // StopPending, which is why the polling below is needed.
            service.Stop();

            // Wait for service to stop with timeout
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            // Seeded with the status read before Stop, so the first transition (for example
            // Running to StopPending) is reported as a change.
            var lastReportedStatus = status;
            
            // The loop blocks with Thread.Sleep, so it runs inside Task.Run off the caller's
            // thread; the token given to Task.Run only stops the task from starting if
            // cancellation was already requested.
            await Task.Run(() =>
            {
                while (stopwatch.Elapsed < timeout)
                {
                    // Cancellation is checked once per pass, so it takes effect within about one
                    // 500 ms interval and reaches the OperationCanceledException handler below.
                    cancellationToken.ThrowIfCancellationRequested();
                    // ServiceController caches Status until Refresh is called; without this call
                    // every pass would read the same stale value.
                    service.Refresh();
                    
                    // Report status changes to Core
                    var currentStatus = service.Status;
                    if (currentStatus != lastReportedStatus)
                    {
                        // The lambda is synchronous, so the callback's task is discarded instead
                        // of awaited, and polling continues without waiting for the message to be
                        // delivered.
                        _logger.LogInformation("Service {ServiceName} status changed: {OldStatus} -> {NewStatus}", 
                            serviceName, lastReportedStatus, currentStatus);
                        // Fire and forget - don't await in the polling loop
                        _ = progressCallback($"Service {serviceName} status: {currentStatus}", false);
                        lastReportedStatus = currentStatus;
                    }
                    
                    // Break leaves the loop as soon as Stopped is seen; otherwise the loop ends
                    // only when the elapsed time reaches the timeout. With timeoutSeconds 0 the
                    // loop body never runs.
                    if (currentStatus == ServiceControllerStatus.Stopped)
                    {
                        _logger.LogInformation("Service {ServiceName} stopped successfully after {Elapsed:F1}s",
                            serviceName, stopwatch.Elapsed.TotalSeconds);
                        break;
                    }
                    
                    // With a 30 s timeout this allows about 60 status checks.
                    Thread.Sleep(500);
                }
            }, cancellationToken);

            // Final status check
            service.Refresh();
            // The result depends on this fresh check and not on how the loop ended, so a service
            // that stops right at the deadline still counts as success.
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                var successMessage = $"Service {serviceName} stopped successfully in {stopwatch.Elapsed.TotalSeconds:F1}s";
                _logger.LogInformation(successMessage);
                await progressCallback(successMessage, false);
                return (0, successMessage, string.Empty);
            }
            else
            {
                var timeoutMessage = $"Service {serviceName} did not stop within {timeoutSeconds}s timeout";
                _logger.LogWarning(timeoutMessage);
                await progressCallback(timeoutMessage, false);
                // A timeout returns -1 with the message in the error slot; the stop request
                // already sent is not withdrawn.
                return (-1, string.Empty, timeoutMessage);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Stop service operation for {ServiceName} was cancelled", serviceName);
            await progressCallback($"Stop service operation cancelled: {serviceName}", false);
            // Rethrown after the progress report so that cancellation reaches the caller instead
            // of becoming a failure tuple.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop service {ServiceName}", serviceName);
            var errorMessage = $"Failed to stop service {serviceName}: {ex.Message}";
            await progressCallback(errorMessage, false);
            // Any other exception from the controller calls, including one thrown by Stop itself,
            // becomes exit code -1 carrying the exception message.
            return (-1, string.Empty, errorMessage);
        }
    }

    /// <summary>
    /// Starts a Windows service with comprehensive logging and error handling
    /// </summary>
    protected async Task<(int, string, string)> StartServiceAsync(
        string serviceName,
        int timeoutSeconds,
        Func<string, bool, Task> progressCallback,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting Windows service: {ServiceName}", serviceName);
        await progressCallback($"Starting service: {serviceName}", false);
        
        try
        {
            using var service = new ServiceController(serviceName);
            
            // Check if service exists
            try
            {
                // The same existence probe as the stop path, but here an absent service is treated
                // as an error.
                _ = service.Status;
            }
            catch (InvalidOperationException)
            {
                var errorMessage = $"Service {serviceName} not found";
                _logger.LogError(errorMessage);
                // Unlike stop, a missing service fails with -1, because there is nothing to start.
                return (-1, string.Empty, errorMessage);
            }

            // Check current status
            var status = service.Status;
            _logger.LogInformation("Service {ServiceName} current status: {Status}", serviceName, status);

            // Only Running returns early; any other state, including StartPending, goes on to call
            // Start.
            if (status == ServiceControllerStatus.Running)
            {
                _logger.LogInformation("Service {ServiceName} is already running", serviceName);
                return (0, $"Service {serviceName} is already running", string.Empty);
            }

            // Start the service
            _logger.LogInformation("Initiating start for service {ServiceName}", serviceName);
            service.Start();

            // Wait for service to start with timeout
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            var lastReportedStatus = status;
            
            await Task.Run(() =>
            {
                while (stopwatch.Elapsed < timeout)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    service.Refresh();
                    
                    // Report status changes to Core
                    var currentStatus = service.Status;
                    if (currentStatus != lastReportedStatus)
                    {
                        _logger.LogInformation("Service {ServiceName} status changed: {OldStatus} -> {NewStatus}", 
                            serviceName, lastReportedStatus, currentStatus);
                        // Fire and forget - don't await in the polling loop
                        _ = progressCallback($"Service {serviceName} status: {currentStatus}", false);
                        lastReportedStatus = currentStatus;
                    }
                    
                    // This mirrors the stop loop but breaks on Running instead of Stopped, with
                    // the same 500 ms interval and per-pass cancellation check.
                    if (currentStatus == ServiceControllerStatus.Running)
                    {
                        _logger.LogInformation("Service {ServiceName} started successfully after {Elapsed:F1}s",
                            serviceName, stopwatch.Elapsed.TotalSeconds);
                        break;
                    }
                    
                    Thread.Sleep(500);
                }
            }, cancellationToken);

            // Final status check
            service.Refresh();
            // A fresh read decides success, just as in the stop path.
            if (service.Status == ServiceControllerStatus.Running)
            {
                var successMessage = $"Service {serviceName} started successfully in {stopwatch.Elapsed.TotalSeconds:F1}s";
                _logger.LogInformation(successMessage);
                await progressCallback(successMessage, false);
                return (0, successMessage, string.Empty);
            }
            else
            {
                var timeoutMessage = $"Service {serviceName} did not start within {timeoutSeconds}s timeout";
                _logger.LogWarning(timeoutMessage);
                await progressCallback(timeoutMessage, false);
                // A start timeout returns -1; the service is left in whatever state it reached.
                return (-1, string.Empty, timeoutMessage);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Start service operation for {ServiceName} was cancelled", serviceName);
            await progressCallback($"Start service operation cancelled: {serviceName}", false);
            // Cancellation propagates to the caller, as in the stop helper.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start service {ServiceName}", serviceName);
            var errorMessage = $"Failed to start service {serviceName}: {ex.Message}";
            await progressCallback(errorMessage, false);
            // Other failures are reported through the callback and returned as -1.
            return (-1, string.Empty, errorMessage);
        }
    }
}

/// <summary>
/// Executes StopService steps
/// </summary>
[SupportedOSPlatform("windows")]
public class StopServiceExecutor : ServiceExecutorBase
{
    public StopServiceExecutor(ILogger<StopServiceExecutor> logger) : base(logger)
    {
    }

    /// <summary>
    /// The factory's mapping uses this key to pick this executor.
    /// </summary>
    public override DeploymentStepType StepType => DeploymentStepType.StopService;

    public override async Task<(int, string, string)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken)
    {
        var serviceName = context.Step.ServiceName;
        // A null or empty ServiceName returns exit code 1 without touching any service, which
        // differs from the helpers' -1.
        if (string.IsNullOrEmpty(serviceName))
        {
            return (1, string.Empty, "ServiceName is required for StopService step");
        }

        _logger.LogInformation("Stopping service: {ServiceName}", serviceName);
        
        // Uses the step's full TimeoutSeconds and the context's callback, which is a no-op unless
        // the caller sets one.
        return await StopServiceAsync(
            serviceName,
            context.Step.TimeoutSeconds,
            context.ProgressCallback,
            cancellationToken);
    }
}

/// <summary>
/// Executes StartService steps
/// </summary>
[SupportedOSPlatform("windows")]
public class StartServiceExecutor : ServiceExecutorBase
{
    public StartServiceExecutor(ILogger<StartServiceExecutor> logger) : base(logger)
    {
    }

    public override DeploymentStepType StepType => DeploymentStepType.StartService;

    public override async Task<(int, string, string)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken)
    {
        var serviceName = context.Step.ServiceName;
        if (string.IsNullOrEmpty(serviceName))
        {
            return (1, string.Empty, "ServiceName is required for StartService step");
        }

        _logger.LogInformation("Starting service: {ServiceName}", serviceName);
        
        return await StartServiceAsync(
            serviceName,
            context.Step.TimeoutSeconds,
            context.ProgressCallback,
            cancellationToken);
    }
}

/// <summary>
/// Executes RestartService steps
/// </summary>
[SupportedOSPlatform("windows")]
public class RestartServiceExecutor : ServiceExecutorBase
{
    public RestartServiceExecutor(ILogger<RestartServiceExecutor> logger) : base(logger)
    {
    }

    public override DeploymentStepType StepType => DeploymentStepType.RestartService;

    public override async Task<(int, string, string)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken)
    {
        var serviceName = context.Step.ServiceName;
        if (string.IsNullOrEmpty(serviceName))
        {
            // Validated the same way as in the stop and start executors, before any service call.
            return (1, string.Empty, "ServiceName is required for RestartService step");
        }

        // Integer division splits the timeout: TimeoutSeconds 61 gives 30 s for stop and 30 s for
        // start. A value of 1 gives 0 for each, so neither polling loop runs and only the
        // immediate final checks decide the result.
        _logger.LogInformation("Restarting service: {ServiceName}", serviceName);
        
        // Stop service first (use half the total timeout for stop)
        var (exitCode, stopOutput, stopError) = await StopServiceAsync(
            serviceName, 
            context.Step.TimeoutSeconds / 2,
            context.ProgressCallback,
            cancellationToken);
            
        // A stop failure or timeout ends the restart without trying to start. A missing service
        // returns 0 from stop, so the flow continues to start, which then fails with -1.
        if (exitCode != 0)
        {
            // The one-second pause that follows is not counted against either half of the timeout,
            // and cancellation during it throws.
            return (exitCode, stopOutput, stopError);
        }

        // Brief delay between stop and start
        await Task.Delay(1000, cancellationToken);

        // Start service (use remaining half of total timeout)
        return await StartServiceAsync(
            serviceName,
            context.Step.TimeoutSeconds / 2,
            context.ProgressCallback,
            cancellationToken);
    }
}

/// <summary>
/// Executes TriggerInventory steps
/// </summary>
public class TriggerInventoryExecutor : IStepExecutor
{
    private readonly ILogger<TriggerInventoryExecutor> _logger;
    /// <summary>
    /// Provides the asynchronous stream of (module, data) pairs read below.
    /// </summary>
    private readonly IInventoryCollector _inventoryCollector;
    /// <summary>
    /// Each collected module is sent through this, one message per module.
    /// </summary>
    private readonly IMessageSender _messageSender;

    /// <summary>
    /// Constructor.
    /// </summary>
    public TriggerInventoryExecutor(
        ILogger<TriggerInventoryExecutor> logger,
        IInventoryCollector inventoryCollector,
        IMessageSender messageSender)
    {
        _logger = logger;
        _inventoryCollector = inventoryCollector;
        _messageSender = messageSender;
    }

    /// <summary>
    /// The factory uses this key to select the executor.
    /// </summary>
    public DeploymentStepType StepType => DeploymentStepType.TriggerInventory;

    public async Task<(int, string, string)> ExecuteAsync(StepExecutionContext context, CancellationToken cancellationToken)
    {
        _logger.LogInformation("TriggerInventory step: Starting inventory collection");
        await context.ProgressCallback("Starting inventory collection...", false);

        // The options are built on each execution; camel-case property names shape the JSON that
        // is sent as JsonData.
        var jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        try
        {
            var startTime = DateTime.Now;
            // Counts modules that were actually sent, for the summary message.
            var moduleCount = 0;
            
            // Collect inventory modules one at a time and send immediately via gRPC
            await foreach (var (module, data) in _inventoryCollector.CollectInventoryStreamingAsync(context: null, cancellationToken: cancellationToken))
            {
                // Checked again for each module, in addition to the token passed to the
                // collector's stream.
                cancellationToken.ThrowIfCancellationRequested();
                
                // Serialize the module data to JSON
                var jsonData = System.Text.Json.JsonSerializer.Serialize(data, jsonOptions);
                
                // Send this module immediately
                var message = new Athena.Shared.Grpc.AgentMessage
                {
                    MessageId = Guid.NewGuid().ToString(),
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    InventoryData = new Athena.Shared.Grpc.InventoryDataMessage
                    {
                        Module = module,
                        JsonData = jsonData,
                        CollectedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        IsPartial = true,
                        Error = string.Empty
                    }
                };

                // Each module is awaited here before the next one is pulled from the stream, so a
                // send failure ends collection and goes to the general catch, after earlier
                // modules have already gone out.
                await _messageSender.SendMessageAsync(message);
                moduleCount++;
                
                await context.ProgressCallback($"Collected module: {module}", false);
            }

            // Measured with the local wall clock from before the first module to after the last
            // one.
            var duration = DateTime.Now - startTime;
            var output = $"Inventory collection completed: {moduleCount} modules in {duration.TotalMilliseconds:F0}ms";
            _logger.LogInformation("TriggerInventory step: {Output}", output);
            await context.ProgressCallback(output, false);

            // Zero modules still succeeds, with a count of 0 in the output.
            return (0, output, string.Empty);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("TriggerInventory step was cancelled");
            // Cancellation propagates without a progress message, unlike the service helpers.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TriggerInventory step failed");
            // Failures here return exit code 1 and are not reported through the progress callback.
            return (1, string.Empty, $"Inventory collection failed: {ex.Message}");
        }
    }
}
