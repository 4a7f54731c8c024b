/*
 * Receives server messages for the agent, routes each payload type to its handler, and runs
 * package deployments under one exclusive execution lock. OnMessageReceivedAsync logs every
 * message and picks a handler from its payload case: some handlers finish before it returns, while
 * others are started and left to run. Deployment and command requests first try the shared
 * _commandExecutionLock without waiting, and a busy agent answers with a rejection.
 * HandleExecuteDeploymentAsync receives the package over gRPC streaming when no URL is given, runs
 * the deployment with its own cancellation source, reports one result message, and then releases
 * the lock. StopWithError records an exit code, tries to write it to the Windows Application event
 * log, and asks the host to shut down.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using Athena.Shared.Grpc;
using Taltedex.Agent.Configuration;
using Taltedex.Agent.Services;
using Microsoft.Extensions.Options;
using TaskStatus = Athena.Shared.Grpc.TaskStatus;

namespace Taltedex.Agent;

/// <summary>
/// Main background service for Taltedex agent.
/// Handles gRPC connections, message routing, and task execution.
/// Supports multiple simultaneous connections to Gateway and Agent Servers.
/// </summary>
public partial class Worker : BackgroundService
{
    /// <summary>
    /// Stops the agent with an error code and logs the reason.
    /// </summary>
    private void StopWithError(int exitCode, string reason)
    {
        // The code is stored in the field and in Environment.ExitCode, so both hold the same value
        // by the time the host stops.
        _exitCode = exitCode;
        _logger.LogCritical("Taltedex Agent stopping with error code {ExitCode}: {Reason}", exitCode, reason);

        // Write to Windows Event Log so error is visible
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Setting a Source that is not yet registered makes WriteEntry try to create it,
                // which needs administrative rights; any failure falls into the catch below, so
                // shutdown goes on either way.
                using var eventLog = new EventLog("Application");
                eventLog.Source = "Taltedex Agent";
                // The exit code is also passed as the event ID. WriteEntry only accepts event IDs
                // from 0 to 65535, so a negative code such as -1 makes it throw, and the catch
                // logs a warning instead.
                eventLog.WriteEntry($"Taltedex Agent stopped with error.\n\nError Code: {exitCode}\nReason: {reason}", EventLogEntryType.Error, exitCode);
            }
            catch (Exception ex)
            {
                // Event log source may not exist - log but don't fail
                _logger.LogWarning(ex, "Could not write to Windows Event Log. Run as Administrator to register event source.");
            }
        }

        // Set the exit code before stopping
        Environment.ExitCode = exitCode;
        // StopApplication only signals the host to shut down and returns at once.
        // Environment.ExitCode is set before it so the process exits with that code rather than 0.
        _appLifetime.StopApplication();
    }

    /// <summary>
    /// Async handler for received server messages.
    /// Called from ExecuteAsync when a server message is received.
    /// </summary>
    private async Task OnMessageReceivedAsync(ServerConnection connection, ServerMessage message)
    {
        // Each message is logged with its connection name and id before dispatch. Cases that await
        // their handler finish here, and an exception from them goes back to the caller. Cases
        // written as "_ = Handler(...)" only start the handler: this method returns while it still
        // runs, nothing here observes its exceptions, and it must send its own reply.
        _logger.LogInformation("[{ServerName}] Received gRPC message: {PayloadType} (MessageId: {MessageId})",
            connection.ServerName, message.PayloadCase, message.MessageId);

        // A message whose payload is not set, or whose payload type has no case below, reaches the
        // default branch.
        switch (message.PayloadCase)
        {
            case ServerMessage.PayloadOneofCase.Ping:
                _logger.LogInformation("[{ServerName}] Processing Ping request", connection.ServerName);
                await HandlePingAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.ExecuteCommand:
                _logger.LogInformation("[{ServerName}] Processing ExecuteCommand: {CommandId}",
                    connection.ServerName, message.ExecuteCommand.CommandId);
                // WaitAsync(0) tries to take the semaphore without waiting. If it is already held
                // it returns false at once, so a second request is answered with a busy rejection
                // instead of being queued. The same lock guards deployments, so a command and a
                // deployment never run together.
                if (!await _commandExecutionLock.WaitAsync(0))
                {
                    _logger.LogWarning("[{ServerName}] Rejecting command {CommandId} - agent busy executing another task",
                        connection.ServerName, message.ExecuteCommand.CommandId);
                    await SendCommandBusyRejectionAsync(connection, message);
                }
                else
                {
                    // The handler gets the already-acquired lock and CancellationToken.None. It is
                    // not awaited, so the server connection can keep delivering messages while the
                    // command runs.
                    _ = HandleExecuteCommandAsync(connection, message, CancellationToken.None);
                }
                break;
            case ServerMessage.PayloadOneofCase.ExecuteDeployment:
                _logger.LogInformation("[{ServerName}] Processing ExecuteDeployment: {DeploymentId}",
                    connection.ServerName, message.ExecuteDeployment.DeploymentId);
                // This is the same lock used for ExecuteCommand, tried in the same non-blocking
                // way.
                if (!await _commandExecutionLock.WaitAsync(0))
                {
                    _logger.LogWarning("[{ServerName}] Rejecting deployment {DeploymentId} - agent busy executing another task",
                        connection.ServerName, message.ExecuteDeployment.DeploymentId);
                    await SendDeploymentBusyRejectionAsync(connection, message);
                }
                else
                {
                    // The lock taken above now belongs to HandleExecuteDeploymentAsync. Its
                    // finally block releases the lock when the deployment ends, whatever the
                    // outcome.
                    _ = HandleExecuteDeploymentAsync(connection, message);
                }
                break;
            case ServerMessage.PayloadOneofCase.RefreshInventory:
                _logger.LogInformation("[{ServerName}] Processing RefreshInventory request", connection.ServerName);
                await HandleRefreshInventoryAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.ConfigUpdate:
                _logger.LogInformation("[{ServerName}] Processing ConfigUpdate with {Count} settings",
                    connection.ServerName, message.ConfigUpdate.Settings.Count);
                await HandleConfigUpdateAsync(connection, message);
                // The acknowledgement is sent only after HandleConfigUpdateAsync returns, and it
                // always reports success. If the handler throws, the exception leaves this method
                // and no acknowledgement is sent.
                await SendAcknowledgeAsync(connection, message.MessageId, true, null);
                break;
            case ServerMessage.PayloadOneofCase.RequestHeartbeat:
                _logger.LogInformation("[{ServerName}] Processing RequestHeartbeat", connection.ServerName);
                // Agent should send a heartbeat immediately when requested
                await connection.SendHeartbeatAsync();
                break;
            case ServerMessage.PayloadOneofCase.RequestCertificateRenewal:
                _logger.LogInformation("[{ServerName}] Processing RequestCertificateRenewal: {Reason}",
                    connection.ServerName, message.RequestCertificateRenewal?.Reason ?? "No reason specified");
                await HandleCertificateRenewalRequestAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.TerminateAgent:
                // The null-conditional defaults only affect the log line. The handler receives the
                // unchanged message.
                _logger.LogInformation("[{ServerName}] Processing TerminateAgent: DeleteSettings={DeleteSettings}, DeleteLogs={DeleteLogs}, Uninstall={Uninstall}",
                    connection.ServerName,
                    message.TerminateAgent?.DeleteSettings ?? false,
                    message.TerminateAgent?.DeleteLogs ?? false,
                    message.TerminateAgent?.Uninstall ?? false);
                await HandleTerminateAgentAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.CancelTask:
                _logger.LogInformation("[{ServerName}] Processing CancelTask: {TaskId}, Reason: {Reason}",
                    connection.ServerName,
                    message.CancelTask?.TaskId ?? "unknown",
                    message.CancelTask?.Reason ?? "No reason provided");
                await HandleCancelTaskAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.AgentUpdate:
                _logger.LogInformation("[{ServerName}] Processing AgentUpdate: Version={Version}, UpdateId={UpdateId}",
                    connection.ServerName,
                    message.AgentUpdate.TargetVersion,
                    message.AgentUpdate.UpdateId);
                // Fire and forget - agent may restart during update
                _ = HandleAgentUpdateAsync(connection, message.AgentUpdate);
                break;
            case ServerMessage.PayloadOneofCase.RegistryGetSubkeys:
                _logger.LogInformation("[{ServerName}] Processing RegistryGetSubkeys: {Hive}\\{Path}",
                    connection.ServerName, message.RegistryGetSubkeys.HiveName, message.RegistryGetSubkeys.KeyPath);
                // Each registry operation is started without awaiting, so a slow key walk or
                // search does not delay dispatch of the next message. Its handler sends its own
                // response.
                _ = HandleRegistryGetSubKeysAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RegistryGetValues:
                _logger.LogInformation("[{ServerName}] Processing RegistryGetValues: {Hive}\\{Path}",
                    connection.ServerName, message.RegistryGetValues.HiveName, message.RegistryGetValues.KeyPath);
                _ = HandleRegistryGetValuesAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RegistrySetValue:
                _logger.LogInformation("[{ServerName}] Processing RegistrySetValue: {Hive}\\{Path}\\{Name}",
                    connection.ServerName, message.RegistrySetValue.HiveName, message.RegistrySetValue.KeyPath, message.RegistrySetValue.ValueName);
                _ = HandleRegistrySetValueAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RegistryDeleteValue:
                _logger.LogInformation("[{ServerName}] Processing RegistryDeleteValue: {Hive}\\{Path}\\{Name}",
                    connection.ServerName, message.RegistryDeleteValue.HiveName, message.RegistryDeleteValue.KeyPath, message.RegistryDeleteValue.ValueName);
                _ = HandleRegistryDeleteValueAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RegistryCreateKey:
                _logger.LogInformation("[{ServerName}] Processing RegistryCreateKey: {Hive}\\{Path}",
                    connection.ServerName, message.RegistryCreateKey.HiveName, message.RegistryCreateKey.KeyPath);
                _ = HandleRegistryCreateKeyAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RegistryDeleteKey:
                _logger.LogInformation("[{ServerName}] Processing RegistryDeleteKey: {Hive}\\{Path}",
                    connection.ServerName, message.RegistryDeleteKey.HiveName, message.RegistryDeleteKey.KeyPath);
                _ = HandleRegistryDeleteKeyAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RegistryExportKey:
                _logger.LogInformation("[{ServerName}] Processing RegistryExportKey: {Hive}\\{Path}",
                    connection.ServerName, message.RegistryExportKey.HiveName, message.RegistryExportKey.KeyPath);
                _ = HandleRegistryExportKeyAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RegistrySearch:
                _logger.LogInformation("[{ServerName}] Processing RegistrySearch: {Hive}\\{Path} for '{Term}'",
                    connection.ServerName, message.RegistrySearch.HiveName, message.RegistrySearch.StartKeyPath, message.RegistrySearch.SearchTerm);
                _ = HandleRegistrySearchAsync(connection, message);
                break;
            // ========================================
            // Services Management
            // ========================================
            case ServerMessage.PayloadOneofCase.ServicesGetList:
                // The service management cases follow the same pattern: log the request, start the
                // handler, and return without waiting for it.
                _logger.LogInformation("[{ServerName}] Processing ServicesGetList (filter: {Filter})",
                    connection.ServerName, message.ServicesGetList.Filter);
                _ = HandleServicesGetListAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.ServicesGetDetails:
                _logger.LogInformation("[{ServerName}] Processing ServicesGetDetails: {ServiceName}",
                    connection.ServerName, message.ServicesGetDetails.ServiceName);
                _ = HandleServicesGetDetailsAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.ServicesControl:
                _logger.LogInformation("[{ServerName}] Processing ServicesControl: {ServiceName} - {Action}",
                    connection.ServerName, message.ServicesControl.ServiceName, message.ServicesControl.Action);
                _ = HandleServicesControlAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.ServicesSetStartupType:
                _logger.LogInformation("[{ServerName}] Processing ServicesSetStartupType: {ServiceName} - {StartupType}",
                    connection.ServerName, message.ServicesSetStartupType.ServiceName, message.ServicesSetStartupType.StartupType);
                _ = HandleServicesSetStartupTypeAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.ServicesGetRecovery:
                _logger.LogInformation("[{ServerName}] Processing ServicesGetRecovery: {ServiceName}",
                    connection.ServerName, message.ServicesGetRecovery.ServiceName);
                _ = HandleServicesGetRecoveryAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.ServicesSetRecovery:
                _logger.LogInformation("[{ServerName}] Processing ServicesSetRecovery: {ServiceName}",
                    connection.ServerName, message.ServicesSetRecovery.ServiceName);
                _ = HandleServicesSetRecoveryAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.SetRustDeskPassword:
                _logger.LogInformation("[{ServerName}] Processing SetRustDeskPassword request", connection.ServerName);
                _ = HandleSetRustDeskPasswordAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RustdeskConfigUpdate:
                _logger.LogInformation("[{ServerName}] Processing RustDeskConfigUpdate with {Count} settings",
                    connection.ServerName, message.RustdeskConfigUpdate.Settings.Count);
                _ = HandleRustDeskConfigUpdateAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.RustdeskConfigResponse:
                _logger.LogInformation("[{ServerName}] Processing RustDeskConfigResponse: Success={Success}",
                    connection.ServerName, message.RustdeskConfigResponse.Success);
                _ = HandleRustDeskConfigResponseAsync(connection, message);
                break;
            // File Browser handlers
            case ServerMessage.PayloadOneofCase.FileBrowserListDirectory:
                // The file browser cases also start their handler without awaiting, so a large
                // read or write does not hold up other messages.
                _logger.LogInformation("[{ServerName}] Processing FileBrowserListDirectory: {Path}",
                    connection.ServerName, message.FileBrowserListDirectory.Path);
                _ = HandleFileBrowserListDirectoryAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.FileBrowserListDrives:
                _logger.LogInformation("[{ServerName}] Processing FileBrowserListDrives",
                    connection.ServerName);
                _ = HandleFileBrowserListDrivesAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.FileBrowserReadFile:
                _logger.LogInformation("[{ServerName}] Processing FileBrowserReadFile: {Path}",
                    connection.ServerName, message.FileBrowserReadFile.Path);
                _ = HandleFileBrowserReadFileAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.FileBrowserWriteFile:
                _logger.LogInformation("[{ServerName}] Processing FileBrowserWriteFile: {Path}",
                    connection.ServerName, message.FileBrowserWriteFile.Path);
                _ = HandleFileBrowserWriteFileAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.FileBrowserCreateFile:
                _logger.LogInformation("[{ServerName}] Processing FileBrowserCreateFile: {Path}",
                    connection.ServerName, message.FileBrowserCreateFile.Path);
                _ = HandleFileBrowserCreateFileAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.FileBrowserDeleteFile:
                _logger.LogInformation("[{ServerName}] Processing FileBrowserDeleteFile: {Path}",
                    connection.ServerName, message.FileBrowserDeleteFile.Path);
                _ = HandleFileBrowserDeleteFileAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.FileBrowserCreateDirectory:
                _logger.LogInformation("[{ServerName}] Processing FileBrowserCreateDirectory: {Path}",
                    connection.ServerName, message.FileBrowserCreateDirectory.Path);
                _ = HandleFileBrowserCreateDirectoryAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.FileBrowserDeleteDirectory:
                _logger.LogInformation("[{ServerName}] Processing FileBrowserDeleteDirectory: {Path}",
                    connection.ServerName, message.FileBrowserDeleteDirectory.Path);
                _ = HandleFileBrowserDeleteDirectoryAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.PushScanDefinitions:
                _logger.LogInformation("[{ServerName}] Processing PushScanDefinitions: {Count} definitions",
                    connection.ServerName, message.PushScanDefinitions.Definitions.Count);
                // New scan definitions are applied before this method returns. A TriggerScan
                // arriving later therefore finds them in place, unlike the scan run itself, which
                // is started without awaiting.
                await HandlePushScanDefinitionsAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.TriggerScan:
                _logger.LogInformation("[{ServerName}] Processing TriggerScan: {ScanDefinitionId}",
                    connection.ServerName, message.TriggerScan.ScanDefinitionId);
                _ = HandleTriggerScanAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.PackageTransferStart:
                _logger.LogInformation("[{ServerName}] Processing PackageTransferStart: {DeploymentId}",
                    connection.ServerName, message.PackageTransferStart.DeploymentId);
                _ = HandlePackageTransferStartAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.PackageDataChunk:
                // Chunks are dispatched with no log line of their own, unlike every other case.
                // Each chunk is handed to its handler without awaiting.
                _ = HandlePackageDataChunkAsync(connection, message);
                break;
            case ServerMessage.PayloadOneofCase.AgentBinaryTransferStart:
                _logger.LogInformation("[{ServerName}] Processing AgentBinaryTransferStart: UpdateId={UpdateId}, Version={Version}",
                    connection.ServerName, message.AgentBinaryTransferStart.UpdateId, message.AgentBinaryTransferStart.Version);
                // Only the inner AgentBinaryTransferStart payload is passed on, so the handler
                // does not see the outer message id. The same applies to AgentBinaryDataChunk
                // below.
                _ = HandleAgentBinaryTransferStartAsync(connection, message.AgentBinaryTransferStart);
                break;
            case ServerMessage.PayloadOneofCase.AgentBinaryDataChunk:
                _ = HandleAgentBinaryDataChunkAsync(connection, message.AgentBinaryDataChunk);
                break;
            case ServerMessage.PayloadOneofCase.SetLogLevel:
                _logger.LogInformation("[{ServerName}] Processing SetLogLevel: {Level}",
                    connection.ServerName, message.SetLogLevel.Level);
                // The level change is applied before the acknowledgement is sent, so success is
                // only reported after HandleSetLogLevelAsync has returned.
                await HandleSetLogLevelAsync(connection, message);
                // Acknowledge so Gateway knows to persist the setting to DB
                await SendAcknowledgeAsync(connection, message.MessageId, true, null);
                break;
            case ServerMessage.PayloadOneofCase.FetchAgentLogs:
                _logger.LogInformation("[{ServerName}] Processing FetchAgentLogs: tail={TailLines}",
                    connection.ServerName, message.FetchAgentLogs.TailLines);
                _ = HandleFetchAgentLogsAsync(connection, message);
                break;
            default:
                // Unknown payloads are only logged. No acknowledgement or error reply goes back to
                // the server.
                _logger.LogWarning("[{ServerName}] Unknown message type: {PayloadType}",
                    connection.ServerName, message.PayloadCase);
                break;
        }
    }

    /// <summary>
    /// Handles ping request and sends pong response.
    /// </summary>
    private async Task HandlePingAsync(ServerConnection connection, ServerMessage message)
    {
        _logger.LogDebug("[{ServerName}] Received ping, sending pong", connection.ServerName);

        // ServerTimestamp is copied back unchanged so the server can compare it with its own
        // clock. Timestamp and AgentTimestamp come from separate clock reads, so they can differ
        // by a millisecond.
        var pong = new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            Pong = new PongMessage
            {
                ServerTimestamp = message.Ping.ServerTimestamp,
                AgentTimestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            }
        };

        // The pong goes back on the same connection the ping arrived on.
        await connection.SendMessageAsync(pong);
    }

    /// <summary>
    /// Handles deployment execution request.
    /// </summary>
    private async Task HandleExecuteDeploymentAsync(ServerConnection connection, ServerMessage message)
    {
        // The acknowledgement is sent before any work starts, so the server sees the deployment as
        // accepted even if it later fails or is cancelled.
        var request = message.ExecuteDeployment;
        var deploymentId = request.DeploymentId;

        // Send acknowledgment
        await SendAcknowledgeAsync(connection, message.MessageId, true, null);

        _logger.LogInformation("[{ServerName}] Starting deployment {DeploymentId}: {PackageName}",
            connection.ServerName, deploymentId, request.PackageName);

        // Create a cancellation token for this deployment
        var deployCts = new CancellationTokenSource();
        // Its start tells a timeout from a server's cancel of the same token
        var deployStarted = Environment.TickCount64;

        // If deployment has a timeout, set up automatic cancellation
        if (request.TimeoutSeconds > 0)
        {
            // For example, TimeoutSeconds = 300 cancels deployCts 300 seconds from now. A value of
            // 0 or less sets no timer, and the token is then only cancelled from outside.
            deployCts.CancelAfter(TimeSpan.FromSeconds(request.TimeoutSeconds));
        }

        // Track the deployment
        _runningCommands[deploymentId] = deployCts;

        // deployCts was just stored in _runningCommands under deploymentId, replacing any entry
        // with the same id. From here every path sends exactly one DeploymentResult and ends in
        // the finally below, which removes the entry, disposes the source and releases the lock.
        try
        {
            // Check if package needs to be received via gRPC streaming
            string? bundlePath = null;

            // An empty or null PackageUrl means the package arrives as streamed chunks on the
            // connection. Otherwise bundlePath stays null and the executor receives no local
            // bundle.
            if (string.IsNullOrEmpty(request.PackageUrl))
            {
                // Package is being sent via gRPC streaming - wait for receiver
                _logger.LogInformation("[{ServerName}] Deployment {DeploymentId}: Using gRPC streaming for package transfer",
                    connection.ServerName, deploymentId);

                // The deployment id becomes a folder name under a fixed ProgramData path.
                // CreateDirectory does nothing if the folder already exists.
                var downloadPath = Path.Combine(@"C:\ProgramData\Taltedex\Deployments", deploymentId);
                Directory.CreateDirectory(downloadPath);
                var bundlePathTarget = Path.Combine(downloadPath, "bundle.zip");

                // Parse package size and hash from request parameters
                long packageSize = 0;
                // A missing "packageSize" parameter, or one that does not parse as a long, leaves
                // packageSize at 0, because TryParse writes 0 on failure.
                if (request.Parameters.TryGetValue("packageSize", out var sizeStr))
                {
                    long.TryParse(sizeStr, out packageSize);
                }
                var packageHash = request.PackageHash;

                // Start background receiver for this deployment
                using var receiver = new PackageFileReceiver(
                    deploymentId,
                    bundlePathTarget,
                    packageSize,
                    0,
                    packageHash,
                    progress => SendDeploymentProgressAsync(connection, progress)
                );

                // The receiver is registered under the deployment id only while this method waits
                // on it. The finally removes the entry whether the transfer completes, faults or
                // is cancelled, and the receiver is disposed afterwards, at the end of the
                // enclosing block.
                PackageFileReceiverRegistry.Register(deploymentId, receiver);
                try
                {
                    // Wait for transfer to complete or for the deployment to be cancelled
                    var completedTask = await Task.WhenAny(receiver.CompletionTask, Task.Delay(-1, deployCts.Token));

                    // Task.Delay(-1, token) never completes on its own and only ends, as
                    // cancelled, when deployCts is cancelled. WhenAny does not throw in that case,
                    // so the check here turns it into an OperationCanceledException for the cancel
                    // path below.
                    if (completedTask != receiver.CompletionTask)
                    {
                        // This reaches the OperationCanceledException catch, where the elapsed
                        // time decides between a Timeout and a Cancelled status.
                        throw new OperationCanceledException("Package transfer timed out or was cancelled");
                    }

                    // Check if transfer succeeded
                    await receiver.CompletionTask;
                    // The await above rethrows a fault from the receiver, which lands in the
                    // general catch as Failed. The bundle path is only set after the transfer
                    // finished without error.
                    bundlePath = bundlePathTarget;
                }
                finally
                {
                    // Removal happens before the receiver is disposed at the end of the block.
                    PackageFileReceiverRegistry.Remove(deploymentId);
                }
            }

            // Execute the deployment steps (progress and step results will be sent via callbacks)
            var result = await _deploymentExecutor.ExecuteAsync(
                request,
                progress => SendDeploymentProgressAsync(connection, progress),
                stepResult => SendStepResultAsync(connection, stepResult),
                deployCts.Token,
                bundlePath);

            // Any executor status not listed here is reported as Failed.
            var status = result.Status switch
            {
                DeploymentExecutionStatus.Completed => TaskStatus.Completed,
                DeploymentExecutionStatus.Failed => TaskStatus.Failed,
                DeploymentExecutionStatus.Timeout => TaskStatus.Timeout,
                DeploymentExecutionStatus.Cancelled => TaskStatus.Cancelled,
                _ => TaskStatus.Failed
            };

            // Send result
            var resultMessage = new AgentMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                DeploymentResult = new DeploymentResultMessage
                {
                    DeploymentId = deploymentId,
                    Status = status,
                    ExitCode = result.ExitCode,
                    Output = result.Output ?? "",
                    Error = result.Error ?? "",
                    StartedAt = new DateTimeOffset(result.StartedAt).ToUnixTimeMilliseconds(),
                    CompletedAt = new DateTimeOffset(result.CompletedAt).ToUnixTimeMilliseconds(),
                    RestartPending = result.RestartPending
                }
            };

            // Null Output or Error becomes an empty string above, because protobuf string fields
            // do not accept null. StartedAt and CompletedAt are converted to Unix milliseconds.
            await connection.SendMessageAsync(resultMessage);

            _logger.LogInformation("[{ServerName}] Deployment {DeploymentId} completed with status {Status}",
                connection.ServerName, deploymentId, result.Status);
        }
        catch (OperationCanceledException)
        {
            // The result counts as a timeout only if a timeout was configured and its time ran out.
            // Otherwise it is reported as a plain cancel.
            var cancelReason = request.TimeoutSeconds > 0 && Environment.TickCount64 - deployStarted >= request.TimeoutSeconds * 1000L
                ? $"Deployment timed out after {request.TimeoutSeconds} seconds"
                : "Deployment was cancelled";

            // For example, with TimeoutSeconds = 300, a cancel after 301000 ms of TickCount64
            // counts as a timeout, while one after 120000 ms counts as a plain cancel. With
            // TimeoutSeconds = 0, every cancel is reported as "Deployment was cancelled".
            _logger.LogWarning("[{ServerName}] Deployment {DeploymentId}: {Reason}",
                connection.ServerName, deploymentId, cancelReason);

            // This repeats the elapsed-time test from the reason text above, so the status and the
            // Error text agree.
            var timedOut = request.TimeoutSeconds > 0 && Environment.TickCount64 - deployStarted >= request.TimeoutSeconds * 1000L;
            var cancelResult = new AgentMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                DeploymentResult = new DeploymentResultMessage
                {
                    DeploymentId = deploymentId,
                    Status = timedOut ? TaskStatus.Timeout : TaskStatus.Cancelled,
                    ExitCode = -1,
                    Output = "",
                    Error = cancelReason,
                    StartedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CompletedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    RestartPending = false
                }
            };

            // On cancel, ExitCode is -1 and both timestamps are the moment of cancellation, since
            // no executor result exists.
            await connection.SendMessageAsync(cancelResult);
        }
        catch (Exception ex)
        {
            // Any other exception, including a failed package transfer or an exception from the
            // executor, is reported as Failed.
            _logger.LogError(ex, "[{ServerName}] Deployment {DeploymentId} failed with exception",
                connection.ServerName, deploymentId);

            // ex.ToString() sends the exception type, message and stack trace to the server as the
            // Error text.
            var errorResult = new AgentMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                DeploymentResult = new DeploymentResultMessage
                {
                    DeploymentId = deploymentId,
                    Status = TaskStatus.Failed,
                    ExitCode = -1,
                    Output = "",
                    Error = ex.ToString(),
                    StartedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CompletedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    RestartPending = false
                }
            };

            // If this send throws, the exception leaves the method after the finally has run. The
            // method was started without awaiting, so nothing in the dispatcher observes that
            // exception.
            await connection.SendMessageAsync(errorResult);
        }
        finally
        {
            // Clean up the running deployment tracking
            _runningCommands.TryRemove(deploymentId, out _);
            // The entry is removed before the source is disposed, so another handler cannot look
            // up a disposed source for this id. Releasing the lock last lets the next command or
            // deployment start only after this one is fully cleaned up.
            deployCts.Dispose();

            // Release the deployment execution lock
            _commandExecutionLock.Release();
        }
    }
}
