/*
 * Stages a replacement agent executable and hands its installation to a PowerShell script run by a
 * scheduled task. A new binary arrives either by HTTP download or as chunks pushed through the
 * receiver methods. Both write the same pending path and leave an expected-hash file beside it.
 * VerifyUpdateAsync compares the file's SHA-256 with that stored hash. ApplyUpdateAsync then
 * writes and starts a script that waits for the service to stop, backs up and replaces the
 * executable and restarts the service, while the agent process exits. The pending path and version
 * are instance state that the pending-file cleanup resets, so SetPendingVersion belongs after the
 * download or receiver setup.
 */
using CliWrap;
using Taltedex.Agent.Configuration;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Taltedex.Agent.Services;

/// <summary>
/// Service for managing agent self-updates
/// </summary>
public class UpdateService : IUpdateService
{
    private readonly ILogger<UpdateService> _logger;
    private readonly IOptionsMonitor<AgentSettings> _settingsMonitor;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Holds the staged executable and expected_hash.txt; CleanupPendingUpdateAsync deletes every
    /// file in it, so nothing else should be kept here.
    /// </summary>
    private readonly string _updateDir;
    /// <summary>
    /// The update script copies the running executable here as a timestamped .bak file, and
    /// CleanupOldBackupsAsync keeps only the two newest.
    /// </summary>
    private readonly string _backupDir;
    /// <summary>
    /// Set by DownloadUpdateAsync or InitBinaryReceiverAsync and read by VerifyUpdateAsync and
    /// ApplyUpdateAsync; null means nothing is staged.
    /// </summary>
    private string? _pendingUpdatePath;
    private string? _pendingVersion;

    /// <summary>
    /// Stays open across ReceiveBinaryChunkAsync calls with FileShare.None, so the staged file
    /// cannot be deleted or read until this stream is disposed.
    /// </summary>
    private FileStream? _receiverStream;
    private string? _receiverExpectedHash;
    private long _receiverTotalSize;
    private int _receiverTotalChunks;
    private int _receiverChunksReceived;
    /// <summary>
    /// Used both for the staged file name and for the target file in the application's base
    /// directory, so the two names always match.
    /// </summary>
    private const string AgentExeName = "Taltedex.Agent.exe";
    private const string UpdateTaskName = "TaltedexUpdate";
    private const string ServiceName = "TaltedexAgent";

    public UpdateService(
        ILogger<UpdateService> logger,
        IOptionsMonitor<AgentSettings> settingsMonitor,
        IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _settingsMonitor = settingsMonitor;
        _httpClient = httpClientFactory.CreateClient("UpdateClient");

        // GetDataPath reads _settingsMonitor, so it must run after that field is assigned above.
        var dataPath = GetDataPath();
        _updateDir = Path.Combine(dataPath, "updates", "pending");
        _backupDir = Path.Combine(dataPath, "updates", "backup");

        Directory.CreateDirectory(_updateDir);
        Directory.CreateDirectory(_backupDir);
    }

    /// <summary>
    /// Current agent version
    /// </summary>
    public string CurrentVersion
    {
        get
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version?.ToString(3) ?? "0.0.0";
        }
    }

    /// <summary>
    /// Pending update version
    /// </summary>
    public string? PendingVersion => _pendingVersion;

    /// <summary>
    /// Downloads the update from the specified URL
    /// </summary>
    public async Task<bool> DownloadUpdateAsync(
        string url,
        string expectedHash,
        long expectedSize,
        IProgress<(int Percentage, long BytesDownloaded)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Downloading update from {Url} (expected size: {Size} bytes)", url, expectedSize);

        try
        {
            // Cleanup any previous pending update
            await CleanupPendingUpdateAsync();

            // If anything below throws, the catch block's cleanup deletes the partial file and
            // resets this path to null.
            _pendingUpdatePath = Path.Combine(_updateDir, AgentExeName);

            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory; EnsureSuccessStatusCode throws on a non-success status, which the catch
            // turns into false.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // The header length only drives progress reporting; the size check below always
            // compares against expectedSize.
            var totalBytes = response.Content.Headers.ContentLength ?? expectedSize;
            var bytesReceived = 0L;

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var fileStream = new FileStream(_pendingUpdatePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            var buffer = new byte[81920];
            // Starting at -5 makes the first chunk with any percentage of 0 or more trigger a
            // report.
            var lastReportedPercent = -5;

            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                bytesReceived += bytesRead;

                // With 1,000,000 total bytes, the first 81,920-byte read gives 8%, which reports
                // because 8 >= 0; the next report then needs at least 13%.
                var percent = totalBytes > 0 ? (int)(bytesReceived * 100 / totalBytes) : 0;
                if (percent >= lastReportedPercent + 5)
                {
                    progress?.Report((percent, bytesReceived));
                    lastReportedPercent = percent;
                }
            }

            // Reported unconditionally, so callers see 100 even when the header length and the
            // real body length differ.
            progress?.Report((100, bytesReceived));

            _logger.LogInformation("Download completed: {BytesReceived} bytes", bytesReceived);

            // Verify size
            if (bytesReceived != expectedSize)
            {
                _logger.LogError("Size mismatch: expected {Expected}, got {Actual}", expectedSize, bytesReceived);
                // The write handle is disposed first because FileShare.None would otherwise make
                // the cleanup's File.Delete fail on the open file.
                await fileStream.DisposeAsync();
                await CleanupPendingUpdateAsync();
                return false;
            }

            // Store expected hash for verification
            File.WriteAllText(Path.Combine(_updateDir, "expected_hash.txt"), expectedHash);

            // The hash is not checked here; VerifyUpdateAsync reads the stored file and does the
            // comparison.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download update");
            await CleanupPendingUpdateAsync();
            return false;
        }
    }

    /// <summary>
    /// Verifies the downloaded update
    /// </summary>
    public async Task<bool> VerifyUpdateAsync()
    {
        // The path is null after any successful cleanup, so verifying after a failed download or
        // receiver reset returns false here.
        if (string.IsNullOrEmpty(_pendingUpdatePath) || !File.Exists(_pendingUpdatePath))
        {
            _logger.LogError("No pending update to verify");
            return false;
        }

        try
        {
            // Read expected hash
            var expectedHashFile = Path.Combine(_updateDir, "expected_hash.txt");
            if (!File.Exists(expectedHashFile))
            {
                _logger.LogError("Expected hash file not found");
                return false;
            }

            // Trimming and uppercasing make the comparison ignore a trailing newline and hex
            // letter case; Convert.ToHexString already yields uppercase.
            var expectedHash = (await File.ReadAllTextAsync(expectedHashFile)).Trim().ToUpperInvariant();

            // Compute actual hash
            await using var fileStream = File.OpenRead(_pendingUpdatePath);
            using var sha256 = SHA256.Create();
            var hashBytes = await sha256.ComputeHashAsync(fileStream);
            var actualHash = Convert.ToHexString(hashBytes).ToUpperInvariant();

            if (actualHash != expectedHash)
            {
                _logger.LogError("Hash verification failed: expected {Expected}, got {Actual}", expectedHash, actualHash);
                // Closed before cleanup for the same reason as in the download: the open read
                // handle would block deletion.
                await fileStream.DisposeAsync();
                await CleanupPendingUpdateAsync();
                return false;
            }

            _logger.LogInformation("Hash verification passed: {Hash}", actualHash);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to verify update");
            // Unlike a hash mismatch, an exception leaves the staged files in place.
            return false;
        }
    }

    /// <summary>
    /// Applies the update via scheduled task
    /// </summary>
    public async Task ApplyUpdateAsync()
    {
        // Throws instead of returning false, and any later failure is rethrown after logging, so
        // callers must handle exceptions.
        if (string.IsNullOrEmpty(_pendingUpdatePath) || !File.Exists(_pendingUpdatePath))
        {
            throw new InvalidOperationException("No pending update to apply");
        }

        _logger.LogInformation("About to apply update using scheduled task...");

        try
        {
            // The target is the executable in the running application's base directory, which the
            // script overwrites once the service has stopped.
            var currentExeDir = AppContext.BaseDirectory;
            var targetPath = Path.Combine(currentExeDir, AgentExeName);
            var logDir = Path.Combine(GetDataPath(), "Logs");

            Directory.CreateDirectory(logDir);

            var scriptContent = BuildUpdateScript(logDir, ServiceName, targetPath, _pendingUpdatePath, _backupDir);
            _logger.LogInformation("Finished building update PowerShell script");

            var scriptPath = Path.Combine(logDir, "TaltedexUpdate.ps1");
            await File.WriteAllTextAsync(scriptPath, scriptContent);
            _logger.LogInformation("Finished writing update script to {ScriptPath}", scriptPath);

            // The /Run call below starts the task at once; the one-off trigger about a minute
            // ahead stays registered as well.
            var triggerTime = DateTime.Now.AddSeconds(60);
            _logger.LogInformation("About to create scheduled task '{TaskName}' to run at {TriggerTime}...", UpdateTaskName, triggerTime.ToString("yyyy/MM/dd HH:mm:ss"));

            // /F replaces any existing task with the same name, /RU SYSTEM runs it as the local
            // system account, and the escaped quotes keep a script path with spaces as one -File
            // argument.
            var createArgs = $"/Create /TN \"{UpdateTaskName}\" " +
                             $"/TR \"powershell.exe -ExecutionPolicy Bypass -File \\\"{scriptPath}\\\"\" " +
                             $"/SC ONCE /ST {triggerTime:HH:mm} /SD {triggerTime:MM/dd/yyyy} /RU SYSTEM /F";

            // CliWrap's default validation throws when schtasks exits with a non-zero code, which
            // sends control to the catch and rethrow.
            await Cli.Wrap("schtasks").WithArguments(createArgs).ExecuteAsync();
            _logger.LogInformation("Finished creating scheduled task '{TaskName}'", UpdateTaskName);

            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // Any exception while writing the event log entry is swallowed so that it
                    // cannot stop the update from proceeding.
                    using var eventLog = new EventLog("Application");
                    eventLog.Source = "Taltedex.Agent";
                    var logMessage = $"Taltedex Agent is updating from {CurrentVersion} to {_pendingVersion ?? "new version"}.\n\n" +
                                     $"Scheduled task '{UpdateTaskName}' will run at {triggerTime:HH:mm:ss}.";
                    eventLog.WriteEntry(logMessage, EventLogEntryType.Information, 101);
                    _logger.LogInformation("Taltedex Agent is updating from {CurrentVersion} to {_pendingVersion} Scheduled task '{UpdateTaskName}' will run at {triggerTime}", CurrentVersion, _pendingVersion, UpdateTaskName, triggerTime);
                }
                catch
                {
                }
            }

            _logger.LogInformation("Starting scheduled task '{TaskName}'...", UpdateTaskName);
            await Cli.Wrap("schtasks").WithArguments("/Run /TN \"TaltedexUpdate\"").ExecuteAsync();
            _logger.LogInformation("Scheduled task started. Agent will exit now.");
            // Ending the process lets the service stop; the script polls for up to 60 seconds for
            // that and exits with code 1 without replacing anything if it does not happen.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply update");
            throw;
        }
    }

    private string BuildUpdateScript(string logDir, string serviceName, string targetPath, string sourcePath, string backupDir)
    {
        // Doubling single quotes escapes them inside PowerShell single-quoted literals, which
        // every path and name in the script is wrapped in.
        static string Quote(string value) => value.Replace("'", "''");

        // Same path that ApplyUpdateAsync writes to, so the script's cleanup step deletes the
        // script file itself.
        var scriptPath = Path.Combine(logDir, "TaltedexUpdate.ps1");
        // In this verbatim interpolated string, {{ and }} produce literal braces for the
        // PowerShell blocks, and "" produces a double quote for strings that expand variables.
        var scriptContent = $@"
$logPath = '{Quote(logDir)}\TaltedexUpdate_' + (Get-Date -Format 'yyyyMMdd_HHmmss') + '.log'
Start-Transcript -Path $logPath

Write-Host 'About to wait for {Quote(serviceName)} service to stop...'
$timeout = 60
$elapsed = 0
while ((Get-Service -Name '{Quote(serviceName)}').Status -ne 'Stopped' -and $elapsed -lt $timeout) {{
    Start-Sleep -Seconds 2
    $elapsed += 2
    Write-Host ""Waiting... ($elapsed seconds)""
}}
Write-Host 'Finished waiting for service to stop'

if ((Get-Service -Name '{Quote(serviceName)}').Status -ne 'Stopped') {{
    Write-Host 'ERROR: Service did not stop in time'
    Stop-Transcript
    exit 1
}}

Start-Sleep -Seconds 2

$backupPath = '{Quote(backupDir)}\Taltedex.Agent_' + (Get-Date -Format 'yyyyMMdd_HHmmss') + '.bak'
$targetPath = '{Quote(targetPath)}'
$sourcePath = '{Quote(sourcePath)}'

Write-Host ""About to backup current agent to $backupPath...""
Copy-Item -Path $targetPath -Destination $backupPath -Force
Write-Host 'Finished backup'

Write-Host ""About to copy new agent from $sourcePath to $targetPath...""
Copy-Item -Path $sourcePath -Destination $targetPath -Force
Write-Host 'Finished copying new agent'

Write-Host 'About to cleanup pending files...'
Remove-Item -Path $sourcePath -Force -ErrorAction SilentlyContinue
Remove-Item -Path (Join-Path (Split-Path $sourcePath -Parent) 'expected_hash.txt') -Force -ErrorAction SilentlyContinue
Remove-Item -Path '{Quote(scriptPath)}' -Force -ErrorAction SilentlyContinue
Write-Host 'Finished cleanup'

Write-Host 'About to start {Quote(serviceName)} service...'
Start-Service -Name '{Quote(serviceName)}'
Write-Host 'Finished starting service'

Stop-Transcript
";

        // Trimming drops the leading newline that the verbatim string starts with.
        return scriptContent.Trim();
    }

    /// <summary>
    /// Cleans up old backups and pending files
    /// </summary>
    public async Task CleanupAsync()
    {
        // Pending files go first, then backups beyond the two newest; both helpers log and swallow
        // their own errors.
        await CleanupPendingUpdateAsync();
        await CleanupOldBackupsAsync();
    }

    /// <summary>
    /// Reads the current settings on each call, so a DataPath changed at runtime affects the log
    /// directory in ApplyUpdateAsync but not the directories fixed in the constructor.
    /// </summary>
    private string GetDataPath()
    {
        var settings = _settingsMonitor.CurrentValue;
        if (!string.IsNullOrEmpty(settings.DataPath))
        {
            // Use configured path directly
            return settings.DataPath;
        }

        // Fallback: use CommonApplicationData/Taltedex
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Taltedex");
    }

    private async Task CleanupPendingUpdateAsync()
    {
        try
        {
            if (Directory.Exists(_updateDir))
            {
                // This also removes expected_hash.txt, so a staged binary cannot be verified
                // against a hash from an earlier update.
                foreach (var file in Directory.GetFiles(_updateDir))
                {
                    File.Delete(file);
                }
            }
            // These resets are skipped if a deletion throws, leaving the old path in place.
            _pendingUpdatePath = null;
            _pendingVersion = null;
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup pending update files");
        }
    }

    private async Task CleanupOldBackupsAsync()
    {
        try
        {
            if (!Directory.Exists(_backupDir))
                return;

            // Sorted newest first by last write time and skipping two, so with five backups the
            // three oldest are deleted.
            var backups = Directory.GetFiles(_backupDir, "*.bak")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .Skip(2) // Keep 2 most recent backups
                .ToList();

            foreach (var backup in backups)
            {
                backup.Delete();
                _logger.LogDebug("Deleted old backup: {File}", backup.Name);
            }

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup old backups");
        }
    }

    /// <summary>
    /// updateId is only used in log messages; totalSize and totalChunks are stored without being
    /// checked against the received data.
    /// </summary>
    public async Task InitBinaryReceiverAsync(string updateId, long totalSize, int totalChunks, string expectedHash)
    {
        _logger.LogInformation(
            "Initializing binary receiver for update {UpdateId}: {TotalSize} bytes, {TotalChunks} chunks",
            updateId, totalSize, totalChunks);

        // A transfer that never reached its last chunk still holds its file open.
        _receiverStream?.Dispose();
        await CleanupPendingUpdateAsync();

        _pendingUpdatePath = Path.Combine(_updateDir, AgentExeName);
        // FileMode.Create truncates any existing file, so every transfer starts from an empty file
        // at the same staged path.
        _receiverStream = new FileStream(_pendingUpdatePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        _receiverExpectedHash = expectedHash;
        _receiverTotalSize = totalSize;
        _receiverTotalChunks = totalChunks;
        _receiverChunksReceived = 0;
    }

    /// <summary>
    /// Chunks are appended in call order and chunkIndex is only logged, so callers must send chunks
    /// in sequence; a call before initialization logs an error and returns without throwing.
    /// </summary>
    public async Task ReceiveBinaryChunkAsync(string updateId, int chunkIndex, byte[] data, bool isLast)
    {
        if (_receiverStream == null)
        {
            _logger.LogError("Binary receiver not initialized for update {UpdateId}", updateId);
            return;
        }

        await _receiverStream.WriteAsync(data);
        _receiverChunksReceived++;

        _logger.LogDebug(
            "Received chunk {ChunkIndex} for update {UpdateId}: {DataLength} bytes (total chunks received: {ChunksReceived})",
            chunkIndex, updateId, data.Length, _receiverChunksReceived);

        // The last chunk closes the stream, which makes a later FinalizeBinaryReceiverAsync skip
        // its own close.
        if (isLast)
        {
            await _receiverStream.FlushAsync();
            _receiverStream.Close();
            await _receiverStream.DisposeAsync();
            _receiverStream = null;

            _logger.LogInformation(
                "All chunks received for update {UpdateId}: {ChunksReceived} chunks",
                updateId, _receiverChunksReceived);
        }
    }

    /// <summary>
    /// Closes the stream if no chunk was flagged as last and writes the expected hash for
    /// VerifyUpdateAsync. If that hash is empty, no file is written, and verification then fails,
    /// provided the initialization's cleanup removed the earlier hash file.
    /// </summary>
    public async Task<bool> FinalizeBinaryReceiverAsync(string updateId)
    {
        try
        {
            if (_receiverStream != null)
            {
                await _receiverStream.FlushAsync();
                _receiverStream.Close();
                await _receiverStream.DisposeAsync();
                _receiverStream = null;
            }

            if (!string.IsNullOrEmpty(_receiverExpectedHash))
            {
                await File.WriteAllTextAsync(Path.Combine(_updateDir, "expected_hash.txt"), _receiverExpectedHash);
            }

            _logger.LogInformation("Binary receiver finalized for update {UpdateId}", updateId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to finalize binary receiver for update {UpdateId}", updateId);
            return false;
        }
    }

    /// <summary>
    /// Checks an RSA PKCS#1 v1.5 signature over a SHA-256 digest supplied as hex, using the public
    /// key of the given PEM certificate. The file itself is not read, so the caller must pass its
    /// computed hash. Malformed PEM, hex or Base64 input throws and is reported as false.
    /// </summary>
    public bool VerifyBinarySignature(string sha256Hash, string base64Signature, string caCertificatePem)
    {
        if (string.IsNullOrEmpty(base64Signature))
        {
            _logger.LogError("No signature provided for binary verification");
            return false;
        }

        try
        {
            using var cert = X509Certificate2.CreateFromPem(caCertificatePem);
            using var rsa = cert.GetRSAPublicKey();
            if (rsa == null)
            {
                _logger.LogError("CA certificate has no RSA public key");
                return false;
            }

            // A SHA-256 digest is 64 hex characters, which decode to the 32 bytes that VerifyHash
            // expects.
            var hashBytes = Convert.FromHexString(sha256Hash);
            var signatureBytes = Convert.FromBase64String(base64Signature);

            var isValid = rsa.VerifyHash(hashBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            if (isValid)
                _logger.LogInformation("Binary signature verified successfully");
            else
                _logger.LogError("Binary signature verification FAILED");

            return isValid;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to verify binary signature");
            return false;
        }
    }

    /// <summary>
    /// Call this after DownloadUpdateAsync or InitBinaryReceiverAsync, because their cleanup resets
    /// the value; it is shown in the update's event log entry.
    /// </summary>
    public void SetPendingVersion(string version)
    {
        _pendingVersion = version;
    }
}
