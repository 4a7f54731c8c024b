/*
 * Runs the agent as a hosted background service that connects to every configured server, streams
 * inventory to them and runs the commands they send. ExecuteAsync validates the server entries and
 * gives each one its own data directory, certificate manager, gRPC client, log and connection. It
 * attaches the message and state handlers, starts the periodic inventory and heartbeat-scan loops,
 * then waits in the connection manager until shutdown. A connection reaching Connected completes
 * the shared first-connection signal that the periodic loop waits on, and it starts an inventory
 * push to that connection alone. Both inventory paths share a one-slot semaphore: the initial push
 * waits up to 30 seconds for it, while the periodic loop skips its cycle if the semaphore is busy.
 * HandleExecuteCommandAsync releases the command lock in its finally block without taking it, so
 * its caller must already hold that lock.
 */
using Athena.Shared.Grpc;
using Taltedex.Agent.Configuration;
using Taltedex.Agent.Helpers;
using Taltedex.Agent.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TaskStatus = Athena.Shared.Grpc.TaskStatus;

namespace Taltedex.Agent;

/// <summary>
/// Main worker service for the Taltedex Agent.
/// Manages connections to multiple Taltedex Servers simultaneously.
/// Sends inventory, handles commands, and reports execution status.
///
/// Multi-Server Support:
/// - Supports connecting to multiple Taltedex Servers simultaneously
/// - Each server connection has its own certificate manager, gRPC client and log
/// - Commands are executed one at a time across all connections
/// - Inventory collection uses a shared lock to prevent redundant parallel collection
/// </summary>
public partial class Worker : BackgroundService
{
    // Maximum size of command output sent in a single result message
    private const int MaxChunkSizeBytes = 1048576;

    private readonly ILogger<Worker> _logger;
    private readonly IOptionsMonitor<AgentSettings> _settingsMonitor;
    /// <summary>
    /// This injected client is not used to reach any server; ExecuteAsync builds a separate client
    /// for each server. This one is only handed the connection manager and serves as the log
    /// tailer's sender.
    /// </summary>
    private readonly GrpcAgentClient _grpcClient;
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly IInventoryCollector _inventoryCollector;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IUpdateService _updateService;
    private readonly IDeploymentExecutor _deploymentExecutor;
    private readonly IRegistryService _registryService;
    private readonly IRustDeskService _rustDeskService;
    private readonly IWindowsServicesService _windowsServicesService;
    private readonly IFileSystemService _fileSystemService;
    private readonly IScanExecutor _scanExecutor;
    private readonly ServerConfigValidator _serverConfigValidator;
    private readonly ServerIdentityManager _serverIdentityManager;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IResourceMetricsCollector _metricsCollector;
    private readonly LogFileTailer _logFileTailer;
    private readonly IConfiguration _configuration;
    private readonly IHostEnvironment _hostEnvironment;

    /// <summary>
    /// Reads CurrentValue on every access, so a reloaded setting is seen on the next read, such as
    /// the interval that each periodic inventory cycle reads.
    /// </summary>
    private AgentSettings Settings => _settingsMonitor.CurrentValue;

    // Per-server DataPath for deployments and state files
    private readonly Dictionary<string, string> _serverDataPaths = new();

    // Connection manager for multi-server support
    private ServerConnectionManager _connectionManager = null!;

    // Exit code for uninstall
    private int _exitCode = 0;

    // Completed when the first server connection becomes active.
    // Periodic inventory collection waits for it before starting.
    private readonly TaskCompletionSource _firstConnectionReady = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Inventory collection lock - shared between initial inventory and periodic inventory.
    // Prevents multiple simultaneous inventory collections which would waste resources.
    private readonly SemaphoreSlim _inventoryCollectionLock = new(1, 1);

    // Track running commands by CommandId so they can be cancelled
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _runningCommands = new();

    // Semaphore to ensure strictly one command executes at a time across all connections.
    private readonly SemaphoreSlim _commandExecutionLock = new(1, 1);

    // Store pending binary updates per server name
    private readonly ConcurrentDictionary<string, (ServerConnection Connection, AgentUpdateNotificationRequest Notification)> _pendingBinaryUpdates = new();

    // Store actual binary signatures per server (set when first binary message arrives)
    private readonly ConcurrentDictionary<string, string> _pendingBinarySignatures = new();

    /// <summary>
    /// Initializes a new instance of the Worker for multi-server mode.
    /// </summary>
    public Worker(
        ILogger<Worker> logger,
        IOptionsMonitor<AgentSettings> settingsMonitor,
        GrpcAgentClient grpcClient,
        IHostApplicationLifetime appLifetime,
        IInventoryCollector inventoryCollector,
        ICommandExecutor commandExecutor,
        IUpdateService updateService,
        IDeploymentExecutor deploymentExecutor,
        IRegistryService registryService,
        IRustDeskService rustDeskService,
        IWindowsServicesService windowsServicesService,
        IFileSystemService fileSystemService,
        IScanExecutor scanExecutor,
        ServerConfigValidator serverConfigValidator,
        ServerIdentityManager serverIdentityManager,
        ILoggerFactory loggerFactory,
        IResourceMetricsCollector metricsCollector,
        LogFileTailer logFileTailer,
        IConfiguration configuration,
        IHostEnvironment hostEnvironment)
    {
        _logger = logger;
        _settingsMonitor = settingsMonitor;
        _grpcClient = grpcClient;
        _appLifetime = appLifetime;
        _inventoryCollector = inventoryCollector;
        _commandExecutor = commandExecutor;
        _updateService = updateService;
        _deploymentExecutor = deploymentExecutor;
        _registryService = registryService;
        _rustDeskService = rustDeskService;
        _windowsServicesService = windowsServicesService;
        _fileSystemService = fileSystemService;
        _scanExecutor = scanExecutor;
        _serverConfigValidator = serverConfigValidator;
        _serverIdentityManager = serverIdentityManager;
        _loggerFactory = loggerFactory;
        _metricsCollector = metricsCollector;
        _logFileTailer = logFileTailer;
        _configuration = configuration;
        _hostEnvironment = hostEnvironment;

        // Gives the log tailer the injected client as its sender during construction, before
        // ExecuteAsync builds any connection.
        _logFileTailer.SetMessageSender(_grpcClient);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The assembly version is used only in the startup banner below.
        var version = typeof(Worker).Assembly.GetName().Version;
        // An empty DataPath setting falls back to a Taltedex folder under the machine-wide
        // application data folder.
        var dataPath = !string.IsNullOrEmpty(Settings.DataPath)
            ? Settings.DataPath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Taltedex");

        _logger.LogInformation("========================================");
        _logger.LogInformation("Taltedex Agent v{Version} (Windows) starting...", version);
        // On Windows the account comes from WindowsIdentity; on other systems it falls back to
        // Environment.UserName.
        _logger.LogInformation("Running as: {Identity}", OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().Name : Environment.UserName);
        _logger.LogInformation("Data Path: {DataPath}", dataPath);
        _logger.LogInformation("========================================");


        // The validator receives the path of the appsettings.json file next to the executable
        // along with the configured entries. Only the entries it returns are connected.
        var appSettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var serverEntries = _serverConfigValidator.ValidateAndFilter(Settings.Servers, appSettingsPath);

        // With no valid entry the worker calls StopWithError with code 1 and returns before any
        // connection manager, loop or connection is created.
        if (serverEntries.Count == 0)
        {
            StopWithError(1, "No valid server configuration found");
            return;
        }

        // The manager is created only here and the field is declared with null!, so no other
        // member may use it before ExecuteAsync reaches this point.
        _connectionManager = new ServerConnectionManager(_loggerFactory.CreateLogger<ServerConnectionManager>());

        foreach (var serverEntry in serverEntries)
        {
            // Each server gets its own directory under dataPath, keyed by the entry name. Its
            // certificate manager, connection log and stored scan definitions are all tied to that
            // directory.
            var serverDataPath = _serverIdentityManager.EnsureServerDirectory(dataPath, serverEntry.Name);


            // A separate certificate manager per server keeps each server's state apart. The
            // inventory push later calls LoadState on the connection's own manager.
            var certManager = CertificateManager.CreateForServer(
                _loggerFactory.CreateLogger<CertificateManager>(),
                _settingsMonitor,
                serverDataPath);


            // A fresh client per server is bound to its entry and its certificate manager before
            // the connection wraps it.
            var grpcClient = new GrpcAgentClient(
                _loggerFactory.CreateLogger<GrpcAgentClient>(),
                _settingsMonitor,
                _metricsCollector);
            grpcClient.SetServerEntry(serverEntry);
            grpcClient.SetCertificateManager(certManager);


            var serverLogger = _serverIdentityManager.CreateServerConnectionLogger(serverDataPath, serverEntry.Name);

            var connection = new ServerConnection(
                serverEntry,
                grpcClient,
                certManager,
                serverLogger,
                _settingsMonitor,
                _loggerFactory.CreateLogger<ServerConnection>());

            // The lambda returns the task from OnMessageReceivedAsync to the event that raised it.
            connection.MessageReceived += (conn, msg) => OnMessageReceivedAsync(conn, msg);

            // When a server connection becomes active:
            // 1. Always send inventory to that server (with lock to prevent duplicates)
            // 2. Also check/request RustDesk config if needed
            // 3. Also request scan definitions from this server
            connection.StateChanged += (conn) =>
            {
                // Only transitions into Connected act; any other state is ignored. TrySetResult
                // does nothing after the first success, so reconnects and later servers can call
                // it again without harm.
                if (conn.State == ServerConnectionState.Connected)
                {
                    // Unblock periodic inventory collection now that a server connection is active.
                    _firstConnectionReady.TrySetResult();

                    // None of these three calls is awaited, so the state handler returns at once.
                    // They run again on every reconnect, so each new or restored connection gets a
                    // fresh inventory.
                    SendInitialInventoryToConnectionAsync(conn, stoppingToken);
                    CheckAndRequestRustDeskConfigAsync(conn);
                    RequestScanDefinitionsAsync(conn);
                }
            };

            // The connection is registered before RunAllAsync is called below, so the manager
            // knows every server before any of them is run.
            _connectionManager.AddConnection(connection);


            // Maps server name to data directory for later lookups by name. A later entry with the
            // same name replaces the earlier path.
            _serverDataPaths[serverEntry.Name] = serverDataPath;
            // Scan definitions already stored for this server are loaded at startup, before any
            // connection. RequestScanDefinitionsAsync asks the server for them again once it
            // connects.
            _scanExecutor.LoadDefinitionsFromDisk(serverEntry.Name, serverDataPath);

            _logger.LogInformation("Server '{Name}' identity: {Path}",
                serverEntry.Name, serverDataPath);
        }


        // Runs after the loop, so the injected client gets a manager that already holds every
        // connection.
        _grpcClient.SetConnectionManager(_connectionManager);

        _logger.LogInformation("Starting connections to {Count} server(s)...", serverEntries.Count);


        // Failures in the PATH or Event Viewer setup are only logged as warnings and do not stop
        // startup.
        try
        {
            StartupHelper.EnsureAgentInSystemPath(_logger);
            StartupHelper.EnsureEventViewerCustomView(_logger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Startup setup failed (non-fatal)");
        }

        // Awaited before the background loops start, so it finishes before any inventory runs.
        await CleanupUpdateScheduledTaskAsync();

        // Start periodic inventory BEFORE connections so it's ready when they connect
        _ = RunPeriodicInventoryAsync(stoppingToken);

        // Start periodic inventory-triggered scan polling
        _ = RunPeriodicHeartbeatScansAsync(stoppingToken);

        try
        {

            // The worker stays here until RunAllAsync returns or throws. Either way, the finally
            // block disconnects and then disposes every connection.
            await _connectionManager.RunAllAsync(stoppingToken);
        }
        finally
        {
            await _connectionManager.DisconnectAllAsync("Agent shutting down");
            await _connectionManager.DisposeAsync();
            _logger.LogInformation("Taltedex Agent stopped");
        }
    }

    /// <summary>
    /// Sends initial inventory to a specific server connection when it becomes active.
    /// Uses a shared lock to prevent multiple simultaneous inventory collections if
    /// several connections become active at the same time.
    /// </summary>
    private async Task SendInitialInventoryToConnectionAsync(ServerConnection connection, CancellationToken cancellationToken, InventoryContext? context = null)
    {
        // Try to acquire the inventory lock - wait if another collection is in progress
        var acquired = await _inventoryCollectionLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        // WaitAsync returns false after 30 seconds; cancellation instead throws before the try
        // block, so the finally block never releases a lock this call did not take.
        if (!acquired)
        {
            _logger.LogWarning("Timed out waiting for inventory lock for '{ServerName}' - will get inventory on next periodic cycle",
                connection.ServerName);
            return;
        }

        try
        {
            _logger.LogInformation("Collecting initial inventory for '{ServerName}' (streaming)...", connection.ServerName);
            // DateTime.Now is used only to measure the elapsed time for the log line.
            var startTime = DateTime.Now;
            var moduleCount = 0;

            var state = connection.CertificateManager.LoadState();
            var agentId = state.AgentId ?? Guid.Empty;

            // Produces compact camelCase JSON for each module's data.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };

            // Each module is sent as soon as it is collected, in its own message marked IsPartial,
            // so the server gets inventory piece by piece. A failure partway through leaves the
            // modules already sent in place. The context is passed straight to the collector.
            await foreach (var (module, data) in _inventoryCollector.CollectInventoryStreamingAsync(context, cancellationToken))
            {
                var jsonData = JsonSerializer.Serialize(data, jsonOptions);

                var inventoryMessage = new AgentMessage
                {
                    MessageId = Guid.NewGuid().ToString(),
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    InventoryData = new InventoryDataMessage
                    {
                        Module = module,
                        JsonData = jsonData,
                        CollectedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        IsPartial = true,
                        Error = string.Empty
                    }
                };

                // Sent only to the connection that just became active, whereas the periodic path
                // broadcasts to all servers.
                await connection.SendMessageAsync(inventoryMessage);
                moduleCount++;
                _logger.LogDebug("Sent inventory module: {Module}", module);
            }

            var elapsed = DateTime.Now - startTime;
            _logger.LogInformation("Initial inventory for '{ServerName}' sent ({ModuleCount} modules) in {ElapsedMs}ms",
                connection.ServerName, moduleCount, elapsed.TotalMilliseconds);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes to the caller, with the lock still released by the finally
            // block; any other error is logged and swallowed.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send initial inventory to '{ServerName}' (will retry on next connection)",
                connection.ServerName);
        }
        finally
        {
            // Runs on every exit after a successful acquire, including the cancellation rethrow.
            _inventoryCollectionLock.Release();
        }
    }

    /// <summary>
    /// Periodically collects and sends inventory to all connected servers.
    /// Uses a shared lock to prevent overlapping with initial inventory.
    /// </summary>
    private async Task RunPeriodicInventoryAsync(CancellationToken stoppingToken)
    {
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

        // Cancel the wait for first connection when the host is shutting down
        stoppingToken.Register(() => _firstConnectionReady.TrySetCanceled());

        // Wait for at least one connection to be established before collecting inventory.
        try
        {
            // If shutdown comes first, the registered TrySetCanceled makes this await throw
            // TaskCanceledException, which the OperationCanceledException catch below handles.
            await _firstConnectionReady.Task;
        }
        catch (OperationCanceledException)
        {
            return; // Service is shutting down before any connection was established
        }

        // Built once for the life of the loop and reused each cycle.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        // The first periodic collection happens one full interval after the first connection, not
        // at once, because the initial push already covers a newly connected server. For example,
        // with an interval of 300, it runs about 300 seconds after the first connect.
        while (!stoppingToken.IsCancellationRequested)
        {
            var interval = GetEffectiveStatusUpdateInterval();
            // This delay is outside the try block, so cancellation during the wait throws out of
            // the method and ends the loop rather than reaching the break.
            await Task.Delay(TimeSpan.FromSeconds(interval), stoppingToken);

            if (stoppingToken.IsCancellationRequested)
                break;

            // Try to acquire the inventory lock - skip this cycle if another collection is in progress
            var acquired = await _inventoryCollectionLock.WaitAsync(0);
            if (!acquired)
            {
                _logger.LogDebug("Skipping periodic inventory - another collection is in progress");
                continue;
            }

            try
            {
                // Skip if any server has a command running
                if (_runningCommands.Count > 0)
                {
                    // Any registered command, from any server, postpones the whole cycle.
                    // Continuing inside the try block still runs the finally block.
                    _logger.LogDebug("Skipping inventory - {Count} command(s) running", _runningCommands.Count);
                    continue; // finally block releases lock
                }

                _logger.LogDebug("Periodic inventory collection triggered (interval: {Interval}s)", interval);
                var startTime = DateTime.Now;
                var moduleCount = 0;

                // A null context is passed, unlike the initial push, which can forward one.
                await foreach (var (module, data) in _inventoryCollector.CollectInventoryStreamingAsync(null, stoppingToken))
                {
                    // Re-check running commands between each module
                    if (_runningCommands.Count > 0)
                    {
                        _logger.LogDebug("Pausing inventory stream - command started running");
                        break;
                    }

                    var jsonData = JsonSerializer.Serialize(data, jsonOptions);

                    var inventoryMessage = new AgentMessage
                    {
                        MessageId = Guid.NewGuid().ToString(),
                        Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        InventoryData = new InventoryDataMessage
                        {
                            Module = module,
                            JsonData = jsonData,
                            CollectedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                            IsPartial = true,
                            Error = string.Empty
                        }
                    };

                    // Broadcast to all connected servers
                    await _connectionManager.BroadcastMessageAsync(inventoryMessage);
                    moduleCount++;
                }

                var elapsed = DateTime.Now - startTime;
                _logger.LogInformation("Periodic inventory sent ({ModuleCount} modules) in {ElapsedMs}ms",
                    moduleCount, elapsed.TotalMilliseconds);

                // Run inventory-triggered scans after inventory is collected
                try
                {
                    // Scans run only after collection and while the inventory lock is held, so
                    // they never overlap an inventory collection. Their own catch block keeps a
                    // scan failure from being logged as an inventory failure.
                    await RunInventoryScansForAllServersAsync(stoppingToken);
                }
                catch (Exception scanEx)
                {
                    _logger.LogWarning(scanEx, "Failed to run inventory-triggered scans (non-fatal)");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during collection or scans ends the loop; the finally block
                // releases the lock first.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send periodic inventory (will retry next interval)");
            }
            finally
            {
                _inventoryCollectionLock.Release();
            }
        }
    }

    /// <summary>
    /// Gets the interval, in seconds, between periodic inventory collections.
    /// Uses the local status update interval setting.
    /// </summary>
    private int GetEffectiveStatusUpdateInterval()
    {
        // Returns the raw setting in seconds, with no clamping or default applied here.
        return Settings.StatusUpdateIntervalSeconds;
    }

    /// <summary>
    /// Executes a command sent by a server and reports the result back to it.
    /// Output larger than the maximum chunk size is sent in several result messages.
    /// Releases the command execution lock when the command finishes.
    /// </summary>
    private async Task HandleExecuteCommandAsync(ServerConnection connection, ServerMessage message, CancellationToken cancellationToken = default)
    {
        // Precondition: the caller has already taken _commandExecutionLock, because the finally
        // block below releases it.
        var request = message.ExecuteCommand;
        var commandId = request.CommandId;

        _logger.LogInformation("[{ServerName}] Starting command execution: {CommandId}, Type: {Type}",
            connection.ServerName, commandId, request.CommandType);

        // The message is acknowledged before the command runs, so the server learns it was
        // received even if execution takes a long time.
        await SendAcknowledgeAsync(connection, message.MessageId, true, null);

        // The token is linked to the caller's token. It is registered under the CommandId so a
        // cancel request can find it, and so the periodic inventory loop sees that a command is
        // running.
        using var commandCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runningCommands.TryAdd(commandId, commandCts);

        try
        {
            var result = await _commandExecutor.ExecuteAsync(request, commandCts.Token);

            // Maps the executor's status to the wire status; any value not listed is reported as
            // Failed.
            var taskStatus = result.Status switch
            {
                CommandExecutionStatus.Completed => TaskStatus.Completed,
                CommandExecutionStatus.Failed => TaskStatus.Failed,
                CommandExecutionStatus.Timeout => TaskStatus.Timeout,
                CommandExecutionStatus.Cancelled => TaskStatus.Cancelled,
                _ => TaskStatus.Failed
            };

            // Null output becomes empty so byte counting and chunking never see null.
            var stdout = result.Stdout ?? string.Empty;
            var stderr = result.Stderr ?? string.Empty;
            // The limit applies to stdout and stderr combined. For example, 2.5 MiB of stdout with
            // no stderr exceeds 1,048,576 bytes and takes the chunked path.
            var totalBytes = Encoding.UTF8.GetByteCount(stdout) + Encoding.UTF8.GetByteCount(stderr);

            if (totalBytes <= MaxChunkSizeBytes)
            {
                await SendCommandResultAsync(connection, commandId, taskStatus, result, stdout, stderr, 0, 1, true);
                _logger.LogInformation("[{ServerName}] Command {CommandId} completed with status {Status}, exit code {ExitCode}",
                    connection.ServerName, commandId, result.Status, result.ExitCode);
                return;
            }

            // Integer division rounds down, so 2.5 MiB is logged as 2.
            _logger.LogInformation("[{ServerName}] Command {CommandId} output is {Size}MB, sending in chunks",
                connection.ServerName, commandId, totalBytes / 1024 / 1024);

            var stdoutChunks = ChunkString(stdout, MaxChunkSizeBytes);
            var stderrChunks = ChunkString(stderr, MaxChunkSizeBytes);
            // Chunk i pairs stdout chunk i with stderr chunk i, and the shorter list is padded
            // with empty strings. For example, 3 stdout chunks and 0 stderr chunks give 3
            // messages.
            var totalChunks = Math.Max(stdoutChunks.Count, stderrChunks.Count);

            for (var i = 0; i < totalChunks; i++)
            {
                var stdoutChunk = i < stdoutChunks.Count ? stdoutChunks[i] : string.Empty;
                var stderrChunk = i < stderrChunks.Count ? stderrChunks[i] : string.Empty;
                // Only the last message carries IsFinalChunk, which tells the server the result is
                // complete.
                var isFinal = i == totalChunks - 1;

                try
                {
                    await SendCommandResultAsync(connection, commandId, taskStatus, result, stdoutChunk, stderrChunk, i, totalChunks, isFinal);
                    _logger.LogDebug("[{ServerName}] Sent chunk {ChunkIndex}/{TotalChunks} for command {CommandId}",
                        connection.ServerName, i + 1, totalChunks, commandId);
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("closed") || ex.Message.Contains("connected"))
                {
                    // The connection loss is detected by matching the exception text. The
                    // remaining chunks are dropped, and the rethrow reaches the outer catch with
                    // the same filter, which sends nothing more.
                    _logger.LogWarning("[{ServerName}] Connection lost while sending chunk {ChunkIndex}/{TotalChunks} for command {CommandId}. Remaining data not sent.",
                        connection.ServerName, i + 1, totalChunks, commandId);
                    throw;
                }
            }

            _logger.LogInformation("[{ServerName}] Command {CommandId} completed with {ChunkCount} chunks, status {Status}, exit code {ExitCode}",
                connection.ServerName, commandId, totalChunks, result.Status, result.ExitCode);
        }
        catch (OperationCanceledException)
        {
            // A single Cancelled result with exit code -1 is sent. Both timestamps are set to now
            // because the executor's result is not available.
            _logger.LogWarning("[{ServerName}] Command {CommandId} was cancelled", connection.ServerName, commandId);

            try
            {
                var cancelledMessage = new AgentMessage
                {
                    MessageId = Guid.NewGuid().ToString(),
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CommandResult = new CommandResultMessage
                    {
                        CommandId = commandId,
                        Status = TaskStatus.Cancelled,
                        ExitCode = -1,
                        Stderr = "Command was cancelled",
                        ErrorMessage = "Command was cancelled",
                        StartedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        CompletedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        ChunkIndex = 0,
                        TotalChunks = 1,
                        IsFinalChunk = true
                    }
                };

                await connection.SendMessageAsync(cancelledMessage);
                _logger.LogInformation("[{ServerName}] Sent cancelled status for command {CommandId}",
                    connection.ServerName, commandId);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "[{ServerName}] Failed to send cancelled result for command {CommandId}",
                    connection.ServerName, commandId);
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("closed") || ex.Message.Contains("connected"))
        {
            // No result is sent here, since the connection is taken to be gone.
            _logger.LogWarning("[{ServerName}] Connection lost during command {CommandId} execution. Data may be incomplete on server.",
                connection.ServerName, commandId);
        }
        catch (Exception ex)
        {
            // A single Failed result carrying the exception message is sent as chunk 0 of 1. A
            // failure to send it is only logged.
            _logger.LogError(ex, "[{ServerName}] Error executing command {CommandId}", connection.ServerName, commandId);

            try
            {
                var errorMessage = new AgentMessage
                {
                    MessageId = Guid.NewGuid().ToString(),
                    Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    CommandResult = new CommandResultMessage
                    {
                        CommandId = commandId,
                        Status = TaskStatus.Failed,
                        ExitCode = -1,
                        Stderr = ex.Message,
                        ErrorMessage = ex.Message,
                        StartedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        CompletedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        ChunkIndex = 0,
                        TotalChunks = 1,
                        IsFinalChunk = true
                    }
                };

                await connection.SendMessageAsync(errorMessage);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "[{ServerName}] Failed to send error result for command {CommandId}",
                    connection.ServerName, commandId);
            }
        }
        finally
        {
            // Releasing the lock lets the next queued command start, and removing the entry lets
            // periodic inventory run again. Both happen on every exit path of the try block.
            _commandExecutionLock.Release();
            _runningCommands.TryRemove(commandId, out _);
            _logger.LogDebug("[{ServerName}] Removed command {CommandId} from running commands",
                connection.ServerName, commandId);
        }
    }

    /// <summary>
    /// Sends one command result message (or one chunk of it) to the server.
    /// </summary>
    private async Task SendCommandResultAsync(
        ServerConnection connection,
        string commandId,
        TaskStatus status,
        CommandExecutionResult result,
        string stdout,
        string stderr,
        int chunkIndex,
        int totalChunks,
        bool isFinal)
    {
        // Every chunk repeats the same status, exit code, error message and timestamps; only the
        // output text and the chunk fields change.
        var resultMessage = new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            CommandResult = new CommandResultMessage
            {
                CommandId = commandId,
                Status = status,
                ExitCode = result.ExitCode,
                Stdout = stdout,
                Stderr = stderr,
                ErrorMessage = result.ErrorMessage ?? string.Empty,
                StartedAt = new DateTimeOffset(result.StartedAt).ToUnixTimeMilliseconds(),
                CompletedAt = new DateTimeOffset(result.CompletedAt).ToUnixTimeMilliseconds(),
                ChunkIndex = chunkIndex,
                TotalChunks = totalChunks,
                IsFinalChunk = isFinal
            }
        };

        await connection.SendMessageAsync(resultMessage);
    }

    /// <summary>
    /// Splits text into pieces of at most maxBytes UTF-8 bytes, breaking at line ends where possible.
    /// Lines longer than the limit are split on their own.
    /// </summary>
    private static List<string> ChunkString(string input, int maxBytes)
    {
        var chunks = new List<string>();
        // Null or empty input yields an empty list, so that stream adds no chunks to the count.
        if (string.IsNullOrEmpty(input))
            return chunks;

        var current = new StringBuilder();
        var currentBytes = 0;

        // A newline is added to every piece, including the last, so the joined chunks equal the
        // input plus one trailing newline. For example, "a\nb" becomes "a\nb\n". Any carriage
        // returns stay inside the lines.
        foreach (var line in input.Split('\n'))
        {
            var lineWithNewline = line + "\n";
            var lineBytes = Encoding.UTF8.GetByteCount(lineWithNewline);

            // Closes the current chunk when the next line would push it past the limit. The Length
            // check stops an empty chunk from being emitted.
            if (currentBytes + lineBytes > maxBytes && current.Length > 0)
            {
                chunks.Add(current.ToString());
                current.Clear();
                currentBytes = 0;
            }

            // A single line over the limit is cut into pieces of its own and is never merged with
            // the lines around it.
            if (lineBytes > maxBytes)
            {
                var remaining = lineWithNewline;
                while (remaining.Length > 0)
                {
                    // One UTF-16 char encodes to at most 3 UTF-8 bytes, and a surrogate pair to 4
                    // bytes for 2 chars, so maxBytes/4 chars always fit. With 1,048,576 bytes this
                    // is 262,144 chars: a 2,000,000-char ASCII line plus its newline yields 7 full
                    // pieces and one of 164,993 chars.
                    var length = Math.Min(remaining.Length, maxBytes / 4);
                    // A surrogate pair stays whole within one piece.
                    if (length < remaining.Length && char.IsHighSurrogate(remaining[length - 1]))
                        length--;
                    var piece = remaining.Substring(0, length);
                    // Shrinks the piece one char at a time if it still encodes past maxBytes,
                    // never going below one char.
                    while (Encoding.UTF8.GetByteCount(piece) > maxBytes && length > 1)
                    {
                        length--;
                        piece = remaining.Substring(0, length);
                    }

                    if (current.Length > 0)
                    {
                        chunks.Add(current.ToString());
                        current.Clear();
                        currentBytes = 0;
                    }

                    // Each piece becomes its own chunk, so pieces of ASCII text hold about a
                    // quarter of the byte limit.
                    chunks.Add(piece);
                    remaining = remaining.Substring(length);
                }
            }
            else
            {
                // A line that fits is added to the current chunk and its byte count to the running
                // total.
                current.Append(lineWithNewline);
                currentBytes += lineBytes;
            }
        }

        // Adds the last partly filled chunk, which would otherwise be lost.
        if (current.Length > 0)
            chunks.Add(current.ToString());

        return chunks;
    }
}
