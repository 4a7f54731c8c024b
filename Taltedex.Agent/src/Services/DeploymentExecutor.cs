/*
 * Runs one deployment on this machine as a fixed pipeline. It gets a zip bundle, either from a
 * pre-downloaded path or by streaming it from the package URL, checks its SHA-256 against the
 * requested hash, unpacks it into a per-deployment folder and reads manifest.json. It then runs
 * the manifest's steps in order through executors supplied by the step executor factory. Every
 * phase reports through a caller-supplied progress callback, and each executed step is also sent
 * to an optional step-result callback. Failures and cancellation become a status on the returned
 * result, and the folder is deleted at the end unless cleanup is switched off.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Athena.Shared.Contracts.OsRequirement;
using Athena.Shared.Grpc;

namespace Taltedex.Agent.Services;

/// <summary>
/// Executes deployment packages using the new step executor pattern
/// </summary>
public class DeploymentExecutor : IDeploymentExecutor
{
    private readonly ILogger<DeploymentExecutor> _logger;
    /// <summary>
    /// Maps each manifest step type to the executor that runs it; ExecuteStepAsync asks it once for
    /// every step that is actually executed.
    /// </summary>
    private readonly Taltedex.Agent.Services.StepExecutors.IStepExecutorFactory _stepExecutorFactory;
    /// <summary>
    /// Used only to fetch the bundle when no existing pre-downloaded file is given; the body is
    /// read as a stream, so a large bundle is never held in memory whole.
    /// </summary>
    private readonly System.Net.Http.HttpClient _httpClient;
    /// <summary>
    /// Source of the inventory modules that are streamed to the server after install and uninstall
    /// steps.
    /// </summary>
    private readonly IInventoryCollector _inventoryCollector;
    /// <summary>
    /// Carries each inventory module to the server as its own agent message.
    /// </summary>
    private readonly IMessageSender _messageSender;

    /// <summary>
    /// Each deployment gets a subfolder named after its deployment id under this root, and that
    /// whole subfolder is removed during cleanup.
    /// </summary>
    private const string DeploymentsBasePath = @"C:\ProgramData\Taltedex\Deployments";

    public DeploymentExecutor(
        ILogger<DeploymentExecutor> logger,
        Taltedex.Agent.Services.StepExecutors.IStepExecutorFactory stepExecutorFactory,
        System.Net.Http.HttpClient httpClient,
        IInventoryCollector inventoryCollector,
        IMessageSender messageSender)
    {
        _logger = logger;
        _stepExecutorFactory = stepExecutorFactory;
        _httpClient = httpClient;
        _inventoryCollector = inventoryCollector;
        _messageSender = messageSender;
    }

    /// <summary>
    /// Download, hash, extraction, manifest and step failures do not escape as exceptions. They end
    /// up on the returned result as Failed, and cancellation as Cancelled, with CompletedAt set.
    /// When preDownloadedBundlePath names an existing file it replaces the download. A path that
    /// does not exist falls back to the URL.
    /// </summary>
    public async Task<DeploymentExecutionResult> ExecuteAsync(
        ExecuteDeploymentRequest request,
        Func<DeploymentProgressInfo, Task> progressCallback,
        Func<StepResultInfo, Task>? stepResultCallback,
        CancellationToken cancellationToken,
        string? preDownloadedBundlePath = null)
    {
        _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Starting execution", request.DeploymentId, request.PackageName);
        _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): PackageUrl={Url}, PackageHash={Hash}",
            request.DeploymentId, request.PackageName, request.PackageUrl, request.PackageHash);

        var result = new DeploymentExecutionResult
        {
            DeploymentId = request.DeploymentId,
            StartedAt = DateTime.Now
        };

        // Full, because the steps run in this folder and resolve their files inside it; the Windows
        // base is a relative name elsewhere.
        var deploymentPath = Path.GetFullPath(Path.Combine(DeploymentsBasePath, request.DeploymentId));
        // Default target for the download; it is replaced by the caller's path when a
        // pre-downloaded bundle is used.
        var bundlePath = Path.Combine(deploymentPath, "bundle.zip");

        _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): DeploymentPath={Path}",
            request.DeploymentId, request.PackageName, deploymentPath);

        Models.DeploymentManifest? manifest = null;
        // Declared outside the try so the finally block can read it. It stays false if the run
        // fails before the request parameter is parsed, or before the manifest can switch it on.
        var skipCleanup = false;

        try
        {
            // Check if debug mode is enabled (skipCleanup parameter)
            if (request.Parameters.TryGetValue("skipCleanup", out var skipCleanupStr))
            {
                // bool.TryParse accepts only "true" or "false" in any letter case. Any other text,
                // such as "1" or "yes", leaves skipCleanup false.
                bool.TryParse(skipCleanupStr, out skipCleanup);
            }

            // Phase 1: Download
            await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
            {
                DeploymentId = request.DeploymentId,
                Phase = DeploymentPhase.Initializing,
                PercentComplete = 0,
                StatusMessage = "Initializing deployment..."
            });

            // Create deployment directory
            Directory.CreateDirectory(deploymentPath);
            _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Created directory {Path}",
                request.DeploymentId, request.PackageName, deploymentPath);

            // If pre-downloaded bundle exists, use it directly (skip download)
            var preDownloaded = preDownloadedBundlePath != null && File.Exists(preDownloadedBundlePath);
            // A path that is given but missing on disk is ignored. The URL is used instead, and
            // the run fails when there is no URL either.
            if (preDownloaded)
            {
                _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Using pre-downloaded bundle at {Path}",
                    request.DeploymentId, request.PackageName, preDownloadedBundlePath);
                // From here on bundlePath points at the caller's file instead of the deployment
                // folder, so hashing and extraction read that file.
                bundlePath = preDownloadedBundlePath!;
            }
            else if (!string.IsNullOrEmpty(request.PackageUrl))
            {
                await DownloadBundleAsync(request, bundlePath, progressCallback, cancellationToken);
            }
            else
            {
                // Thrown inside the try, so it becomes a Failed result carrying this message
                // rather than an exception to the caller. The folder created above is still
                // cleaned up.
                throw new InvalidOperationException("No package URL and no pre-downloaded bundle");
            }

            // Phase 2: Verify
            await VerifyBundleAsync(request, bundlePath, progressCallback, cancellationToken);

            // Phase 3: Extract
            manifest = await ExtractBundleAsync(request.DeploymentId, bundlePath, deploymentPath, progressCallback, cancellationToken);

            // Enable skipCleanup from manifest if not already enabled
            if (!skipCleanup && manifest.SkipCleanup)
            {
                // Either switch keeps the files. The request parameter counts from the start, but
                // the manifest can only turn cleanup off once extraction and parsing have
                // succeeded.
                skipCleanup = true;
            }

            // Phase 4: Execute Steps
            await ExecuteStepsAsync(request.DeploymentId, manifest, deploymentPath, result, progressCallback, stepResultCallback, cancellationToken);

            // Phase 5: Complete
            var allSuccessful = result.StepResults.All(s => s.Status == DeploymentExecutionStatus.Completed || s.Skipped);
            // Skipped steps count as success. Steps never reached after an abort have no entry, so
            // an aborted run is Failed only through the failing step's own entry. A manifest with
            // no steps yields an empty list, for which All returns true, so such a deployment is
            // Completed.
            result.Status = allSuccessful ? DeploymentExecutionStatus.Completed : DeploymentExecutionStatus.Failed;
            result.CompletedAt = DateTime.Now;

            await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
            {
                DeploymentId = request.DeploymentId,
                Phase = result.Status == DeploymentExecutionStatus.Completed ? DeploymentPhase.Completed : DeploymentPhase.Failed,
                PercentComplete = 100,
                StatusMessage = result.Status == DeploymentExecutionStatus.Completed
                    ? "Deployment completed successfully"
                    : "Deployment completed with errors"
            });

            _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Completed with status {Status}", request.DeploymentId, request.PackageName, result.Status);
        }
        catch (OperationCanceledException)
        {
            // Also catches HttpClient's TaskCanceledException on a request timeout, since it
            // derives from OperationCanceledException. The step that was running when the
            // deployment was cancelled has no entry in StepResults, because ExecuteStepAsync
            // rethrows before the result is added.
            result.Status = DeploymentExecutionStatus.Cancelled;
            result.ErrorMessage = "Deployment was cancelled";
            result.CompletedAt = DateTime.Now;

            // Cancellation is reported as the Failed phase at 0 percent. The distinct Cancelled
            // status appears only on the returned result.
            await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
            {
                DeploymentId = request.DeploymentId,
                Phase = DeploymentPhase.Failed,
                PercentComplete = 0,
                StatusMessage = "Deployment cancelled"
            });
            _logger.LogWarning("Deployment {DeploymentId} ({PackageName}): Was cancelled", request.DeploymentId, request.PackageName);
        }
        catch (Exception ex)
        {
            // ErrorMessage holds the short message for display, and Error holds the full exception
            // text with its stack trace.
            result.Status = DeploymentExecutionStatus.Failed;
            result.ErrorMessage = ex.Message;
            result.Error = ex.ToString();
            result.CompletedAt = DateTime.Now;

            // The exception message goes out both as the status text and as an error output line.
            await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
            {
                DeploymentId = request.DeploymentId,
                Phase = DeploymentPhase.Failed,
                PercentComplete = 0,
                StatusMessage = $"Deployment failed: {ex.Message}",
                OutputLine = ex.Message,
                IsErrorOutput = true
            });
            _logger.LogError(ex, "Deployment {DeploymentId} ({PackageName}): Failed", request.DeploymentId, request.PackageName);
        }
        finally
        {
            // Cleanup (skip if debug mode is enabled)
            if (!skipCleanup)
            {
                // Any failure here, including from the progress report, is only logged, so cleanup
                // never changes the status already set.
                try
                {
                    // This report comes after the final Completed or Failed report, so a listener
                    // sees the Cleanup phase at 95 percent last.
                    await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
                    {
                        DeploymentId = request.DeploymentId,
                        Phase = DeploymentPhase.Cleanup,
                        PercentComplete = 95,
                        StatusMessage = "Cleaning up temporary files..."
                    });

                    if (Directory.Exists(deploymentPath))
                    {
                        // The recursive delete removes the extracted files together with any
                        // downloaded bundle.zip still inside the folder.
                        Directory.Delete(deploymentPath, true);
                        _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Cleaned up directory {Path}", request.DeploymentId, request.PackageName, deploymentPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Deployment {DeploymentId} ({PackageName}): Failed to cleanup directory {Path}", request.DeploymentId, request.PackageName, deploymentPath);
                }
            }
            else
            {
                _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Skipping cleanup (debug mode), files at {Path}",
                    request.DeploymentId, request.PackageName, deploymentPath);
            }
        }

        return result;
    }

    /// <summary>
    /// Streams the response body into bundlePath in 80 KB chunks. A non-success HTTP status throws
    /// from EnsureSuccessStatusCode and fails the deployment; cancellation stops both the read and
    /// the write. Progress reports are throttled to one per 500 ms or per 1 MB received, whichever
    /// comes first.
    /// </summary>
    private async Task DownloadBundleAsync(
        ExecuteDeploymentRequest request,
        string bundlePath,
        Func<DeploymentProgressInfo, Task> progressCallback,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Downloading bundle from {Url}", request.DeploymentId, request.PackageName, request.PackageUrl);

        await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
        {
            DeploymentId = request.DeploymentId,
            Phase = DeploymentPhase.Downloading,
            PercentComplete = 0,
            StatusMessage = "Starting download..."
        });

        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read chunk
        // by chunk below instead of being buffered by HttpClient first.
        using var response = await _httpClient.GetAsync(request.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header the total is 0. Percent and ETA then stay 0 in every
        // report, and the status text shows the total as "0.0 B".
        var totalBytes = response.Content.Headers.ContentLength ?? 0;
        var bytesReceived = 0L;
        var lastProgressUpdate = DateTime.Now;
        var lastBytesForSpeed = 0L;
        var downloadStartTime = DateTime.Now;

        await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create overwrites a bundle.zip left from an earlier run with the same
        // deployment id. The last argument turns on asynchronous file I/O.
        await using var fileStream = new FileStream(bundlePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer = new byte[81920];
        int bytesRead;

        // A read that returns zero bytes marks the end of the body.
        while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            bytesReceived += bytesRead;

            // Update progress every 500ms or 1MB
            var timeSinceLastUpdate = DateTime.Now - lastProgressUpdate;
            // With 81,920-byte chunks, the 1,048,576-byte threshold is first crossed on the 13th
            // chunk (1,064,960 bytes). A fast link therefore reports about every 13 chunks, while
            // a slow one reports every 500 ms.
            if (timeSinceLastUpdate.TotalMilliseconds >= 500 || bytesReceived - lastBytesForSpeed >= 1048576)
            {
                // Speed is the bytes received since the previous report divided by the seconds
                // since then. For example, 2,097,152 bytes over 0.5 s gives 4,194,304 B/s. A zero
                // interval yields 0 instead of dividing by zero.
                var speedBps = timeSinceLastUpdate.TotalSeconds > 0
                    ? (long)((bytesReceived - lastBytesForSpeed) / timeSinceLastUpdate.TotalSeconds)
                    : 0;

                // Remaining bytes over current speed, truncated to whole seconds. With 10,485,760
                // total, 4,194,304 received and 4,194,304 B/s, the ETA is 1 second.
                var etaSeconds = speedBps > 0 && totalBytes > 0
                    ? (int)((totalBytes - bytesReceived) / speedBps)
                    : 0;

                // Multiplying before dividing keeps the integer result accurate: 4,194,304 of
                // 10,485,760 gives 40.
                var percent = totalBytes > 0 ? (int)(bytesReceived * 100 / totalBytes) : 0;

                await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
                {
                    DeploymentId = request.DeploymentId,
                    Phase = DeploymentPhase.Downloading,
                    PercentComplete = percent,
                    StatusMessage = $"Downloading... {FormatBytes(bytesReceived)} / {FormatBytes(totalBytes)}",
                    DownloadBytesReceived = bytesReceived,
                    DownloadBytesTotal = totalBytes,
                    DownloadSpeedBps = speedBps,
                    DownloadEtaSeconds = etaSeconds
                });

                // Both markers move together, so the next speed figure covers exactly the interval
                // since this report.
                lastProgressUpdate = DateTime.Now;
                lastBytesForSpeed = bytesReceived;
            }
        }

        _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Downloaded {Bytes} bytes in {Time:F1}s",
            request.DeploymentId, request.PackageName, bytesReceived, (DateTime.Now - downloadStartTime).TotalSeconds);
    }

    /// <summary>
    /// Hashes the bundle file with SHA-256 and compares the result to PackageHash. An empty or
    /// missing hash skips the check with only a warning, so the bundle is then extracted
    /// unverified. A mismatch throws, which fails the deployment before anything is extracted.
    /// </summary>
    private async Task VerifyBundleAsync(
        ExecuteDeploymentRequest request,
        string bundlePath,
        Func<DeploymentProgressInfo, Task> progressCallback,
        CancellationToken cancellationToken)
    {
        await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
        {
            DeploymentId = request.DeploymentId,
            Phase = DeploymentPhase.Verifying,
            PercentComplete = 0,
            StatusMessage = "Verifying package integrity..."
        });

        if (string.IsNullOrEmpty(request.PackageHash))
        {
            _logger.LogWarning("Deployment {DeploymentId} ({PackageName}): No hash provided, skipping verification", request.DeploymentId, request.PackageName);
            return;
        }

        using var sha256 = System.Security.Cryptography.SHA256.Create();
        await using var stream = File.OpenRead(bundlePath);

        var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
        // Produces a 64-character lowercase hex string. The comparison below ignores case, so an
        // expected hash written in upper case matches too.
        var computedHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();

        if (!string.Equals(computedHash, request.PackageHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Package hash mismatch. Expected: {request.PackageHash}, Got: {computedHash}");
        }

        _logger.LogInformation("Deployment {DeploymentId} ({PackageName}): Package hash verified", request.DeploymentId, request.PackageName);
    }

    /// <summary>
    /// Unpacks every file entry into deploymentPath while reporting progress, then parses
    /// manifest.json from the folder root. It throws if an entry would land outside the folder, if
    /// the manifest is absent, or if it deserializes to null. Any of these fails the deployment.
    /// </summary>
    private async Task<Models.DeploymentManifest> ExtractBundleAsync(
        string deploymentId,
        string bundlePath,
        string deploymentPath,
        Func<DeploymentProgressInfo, Task> progressCallback,
        CancellationToken cancellationToken)
    {
        await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
        {
            DeploymentId = deploymentId,
            Phase = DeploymentPhase.Extracting,
            PercentComplete = 0,
            StatusMessage = "Extracting package..."
        });

        using var archive = ZipFile.OpenRead(bundlePath);
        var totalEntries = archive.Entries.Count;
        var extractedEntries = 0;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Directory entries have an empty Name. They are counted so the percentage can reach
            // 100, but the continue means they never trigger a progress report themselves. Folders
            // are created on demand from the file paths below.
            if (string.IsNullOrEmpty(entry.Name))
            {
                extractedEntries++;
                continue; // Skip directories
            }

            // GetFullPath resolves ".." segments, so an entry such as "../x.txt" ends up in the
            // parent folder and fails the prefix test. The prefix includes the separator, so a
            // sibling folder whose name only starts with the deployment id does not pass. The test
            // relies on deploymentPath being the full path built in ExecuteAsync, and the ordinal
            // comparison means case must match exactly.
            var destinationPath = Path.GetFullPath(Path.Combine(deploymentPath, entry.FullName));
            // Every entry stays inside the deployment folder
            if (!destinationPath.StartsWith(deploymentPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new IOException($"Bundle entry '{entry.FullName}' lies outside the deployment folder");
            }
            var destinationDir = Path.GetDirectoryName(destinationPath);

            if (!string.IsNullOrEmpty(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            // Overwrites an existing file of the same name, so a later duplicate entry in the
            // archive wins.
            entry.ExtractToFile(destinationPath, true);
            extractedEntries++;

            // Report progress every 10 files
            if (extractedEntries % 10 == 0 || extractedEntries == totalEntries)
            {
                // With 25 entries, reports go out at 10 (40 percent), 20 (80) and 25 (100). The
                // zero-entry fallback of 100 is never reached inside the loop, because the body
                // does not run without entries.
                var percent = totalEntries > 0 ? (extractedEntries * 100 / totalEntries) : 100;
                await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
                {
                    DeploymentId = deploymentId,
                    Phase = DeploymentPhase.Extracting,
                    PercentComplete = percent,
                    StatusMessage = $"Extracting... {extractedEntries}/{totalEntries} files"
                });
            }
        }

        // Delete the bundle zip after extraction
        File.Delete(bundlePath);

        // Read and parse manifest
        var manifestPath = Path.Combine(deploymentPath, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("manifest.json not found in deployment bundle");
        }

        var manifestJson = await File.ReadAllTextAsync(manifestPath, cancellationToken);
        // A JSON literal null deserializes to null and is turned into this error; malformed JSON
        // throws from the serializer instead.
        var manifest = JsonSerializer.Deserialize<Models.DeploymentManifest>(manifestJson)
            ?? throw new InvalidOperationException("Failed to parse manifest.json");

        _logger.LogInformation("Deployment {DeploymentId}: Extracted {Count} files, {StepCount} steps in manifest",
            deploymentId, extractedEntries, manifest.Steps.Count);

        return manifest;
    }

    /// <summary>
    /// Runs the manifest's steps sorted by StepOrder. Each step is either skipped because of its OS
    /// or condition script, or run, and one StepExecutionResult is appended per visited step. The
    /// loop stops at the first step that is not Completed and has ContinueOnError set to false;
    /// later steps are not visited and get no entry.
    /// </summary>
    private async Task ExecuteStepsAsync(
        string deploymentId,
        Models.DeploymentManifest manifest,
        string deploymentPath,
        DeploymentExecutionResult result,
        Func<DeploymentProgressInfo, Task> progressCallback,
        Func<StepResultInfo, Task>? stepResultCallback,
        CancellationToken cancellationToken)
    {
        // OrderBy is stable, so steps with equal StepOrder keep their manifest order.
        var orderedSteps = manifest.Steps.OrderBy(s => s.StepOrder).ToList();
        var totalSteps = orderedSteps.Count;

        await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
        {
            DeploymentId = deploymentId,
            Phase = DeploymentPhase.Installing,
            PercentComplete = 0,
            StatusMessage = $"Executing {totalSteps} steps...",
            CurrentStep = 0,
            TotalSteps = totalSteps
        });

        // With zero steps the loop is never entered, so the divisions by totalSteps below never
        // see zero.
        for (var i = 0; i < orderedSteps.Count; i++)
        {
            var step = orderedSteps[i];
            var stepNumber = i + 1;

            // Checked once per step before any work is done. Cancellation during a step surfaces
            // from the executor instead.
            cancellationToken.ThrowIfCancellationRequested();

            // Check OS condition
            if (!ShouldRunOnCurrentOs(step.OsCondition))
            {
                // Skipped steps are recorded as Completed with Skipped set, so they never fail the
                // deployment or stop the loop. No step-result callback and no inventory scan
                // happen for them.
                var skippedResult = new StepExecutionResult
                {
                    StepId = step.Id,
                    StepName = step.Name,
                    StepOrder = step.StepOrder,
                    Status = DeploymentExecutionStatus.Completed,
                    Skipped = true,
                    SkipReason = "OS condition not met",
                    StartedAt = DateTime.Now,
                    CompletedAt = DateTime.Now
                };
                result.StepResults.Add(skippedResult);

                await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
                {
                    DeploymentId = deploymentId,
                    Phase = DeploymentPhase.Installing,
                    PercentComplete = (stepNumber * 100) / totalSteps,
                    StatusMessage = $"Skipping step {stepNumber}/{totalSteps}: {step.Name} (OS condition not met)",
                    CurrentStep = stepNumber,
                    TotalSteps = totalSteps,
                    StepName = step.Name,
                    OutputLine = "Step skipped: OS condition not met"
                });

                _logger.LogInformation(
                    "Deployment {DeploymentId}: Skipping step {StepNumber} '{StepName}' - OS condition not met",
                    deploymentId, stepNumber, step.Name);
                continue;
            }

            // Check condition script if enabled
            if (step.ConditionEnabled && !string.IsNullOrWhiteSpace(step.ConditionScript))
            {
                // If running the script fails in any way, the result counts as true and the step
                // runs.
                var conditionMet = await EvaluateConditionAsync(step.ConditionScript, cancellationToken);
                if (!conditionMet)
                {
                    var skippedResult = new StepExecutionResult
                    {
                        StepId = step.Id,
                        StepName = step.Name,
                        StepOrder = step.StepOrder,
                        Status = DeploymentExecutionStatus.Completed,
                        Skipped = true,
                        SkipReason = "Condition script returned false",
                        StartedAt = DateTime.Now,
                        CompletedAt = DateTime.Now
                    };
                    result.StepResults.Add(skippedResult);

                    await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
                    {
                        DeploymentId = deploymentId,
                        Phase = DeploymentPhase.Installing,
                        PercentComplete = (stepNumber * 100) / totalSteps,
                        StatusMessage = $"Skipping step {stepNumber}/{totalSteps}: {step.Name} (condition not met)",
                        CurrentStep = stepNumber,
                        TotalSteps = totalSteps,
                        StepName = step.Name,
                        OutputLine = "Step skipped: Condition script returned false"
                    });

                    _logger.LogInformation(
                        "Deployment {DeploymentId}: Skipping step {StepNumber} '{StepName}' - condition not met",
                        deploymentId, stepNumber, step.Name);
                    continue;
                }
            }

            // Calculate percent for "running" state - use half-step to show progress in the middle of each step
            var stepRunningPercent = (stepNumber * 2 - 1) * 100 / (totalSteps * 2);

            // The running percent sits halfway through the step: for step 2 of 4 it is
            // (2*2-1)*100/(4*2) = 300/8 = 37, between 25 for step 1's end and 50 for this step's
            // end. Every output line of the running step is reported with this same value.
            await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
            {
                DeploymentId = deploymentId,
                Phase = DeploymentPhase.Installing,
                PercentComplete = stepRunningPercent,
                StatusMessage = $"Running step {stepNumber}/{totalSteps}: {step.Name}",
                CurrentStep = stepNumber,
                TotalSteps = totalSteps,
                StepName = step.Name
            });

            _logger.LogInformation(
                "Deployment {DeploymentId}: Starting step {StepNumber}/{TotalSteps} '{StepName}' ({StepType})",
                deploymentId, stepNumber, totalSteps, step.Name, step.StepType);

            // Throws only when the deployment itself is cancelled; timeouts and executor
            // exceptions come back as the result's status.
            var stepResult = await ExecuteStepAsync(deploymentId, step, deploymentPath, progressCallback, cancellationToken, stepRunningPercent, stepNumber, totalSteps);
            result.StepResults.Add(stepResult);

            // Report step result to server (for recording in database)
            if (stepResultCallback != null)
            {
                // Awaited without a guard, unlike progress reports. An exception from this
                // callback leaves the loop and fails the whole deployment.
                await stepResultCallback(new StepResultInfo
                {
                    DeploymentId = deploymentId,
                    StepId = step.Id,
                    StepName = step.Name,
                    StepNumber = stepNumber,
                    TotalSteps = totalSteps,
                    Status = stepResult.Status,
                    ExitCode = stepResult.ExitCode,
                    Output = stepResult.Output,
                    Error = stepResult.Error,
                    StartedAt = stepResult.StartedAt,
                    CompletedAt = stepResult.CompletedAt
                });
            }

            // Report step completion - ensure 100% at the end
            var isLastStep = stepNumber == totalSteps;
            // (n*100)/n is always 100, so a completed last step reports 100 either way. An earlier
            // step reports its own share, for example 50 for step 2 of 4.
            var stepPercent = isLastStep && stepResult.Status == DeploymentExecutionStatus.Completed
                ? 100
                : (stepNumber * 100) / totalSteps;

            var completionMessage = stepResult.Status == DeploymentExecutionStatus.Completed
                ? $"Step {stepNumber}/{totalSteps} completed: {step.Name}"
                : $"Step {stepNumber}/{totalSteps} failed: {step.Name}";

            await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
            {
                DeploymentId = deploymentId,
                Phase = DeploymentPhase.Installing,
                PercentComplete = stepPercent,
                StatusMessage = completionMessage,
                CurrentStep = stepNumber,
                TotalSteps = totalSteps,
                StepName = step.Name,
                OutputLine = stepResult.Status == DeploymentExecutionStatus.Completed
                    ? $"Exit code: {stepResult.ExitCode}"
                    : $"Failed with exit code: {stepResult.ExitCode}"
            });

            // Auto-trigger inventory after successful install or uninstall steps
            if (stepResult.Status == DeploymentExecutionStatus.Completed &&
                (step.StepType == Models.DeploymentStepType.InstallApplication ||
                 step.StepType == Models.DeploymentStepType.Uninstall))
            {
                // Runs only after a Completed InstallApplication or Uninstall step, and before the
                // ContinueOnError check. Only cancellation from the scan propagates; other scan
                // failures are absorbed.
                await TriggerInventoryAfterStepAsync(deploymentId, step.Name, progressCallback, cancellationToken);
            }

            // Check if we should continue on error
            if (stepResult.Status != DeploymentExecutionStatus.Completed && !step.ContinueOnError)
            {
                _logger.LogWarning(
                    "Deployment {DeploymentId}: Step {StepNumber} '{StepName}' failed and ContinueOnError=false, aborting",
                    deploymentId, stepNumber, step.Name);
                // The remaining steps get no results. The failing step's entry is already in
                // StepResults, which makes ExecuteAsync report Failed.
                break;
            }
        }
    }

    /// <summary>
    /// Runs one step, through the executor for its StepType and under a per-step timeout, and
    /// builds its result. The status is Completed only when the exit code is in SuccessExitCodes,
    /// so an empty list fails every run. Timeouts and executor exceptions are returned as results,
    /// while cancellation of the deployment token is rethrown. The three trailing parameters only
    /// feed the progress reports for the step's output lines.
    /// </summary>
    private async Task<StepExecutionResult> ExecuteStepAsync(
        string deploymentId,
        Models.DeploymentManifestStep step,
        string deploymentPath,
        Func<DeploymentProgressInfo, Task> progressCallback,
        CancellationToken cancellationToken,
        int stepRunningPercent = 0,
        int stepNumber = 0,
        int totalSteps = 0)
    {
        var stepResult = new StepExecutionResult
        {
            StepId = step.Id,
            StepName = step.Name,
            StepOrder = step.StepOrder,
            StepType = step.StepType,
            StartedAt = DateTime.Now
        };

        try
        {
            // Use the step executor factory
            var executor = _stepExecutorFactory.GetExecutor(step.StepType);
            
            // The context's callback forwards each output line to the deployment progress
            // callback. It tags the line with the step's running percent and numbers and passes
            // isError through as IsErrorOutput.
            var context = new Services.StepExecutors.StepExecutionContext
            {
                DeploymentId = deploymentId,
                Step = step,
                DeploymentPath = deploymentPath,
                ProgressCallback = async (line, isError) =>
                {
                    await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
                    {
                        DeploymentId = deploymentId,
                        Phase = DeploymentPhase.Installing,
                        PercentComplete = stepRunningPercent,
                        StatusMessage = $"Running: {step.Name}",
                        CurrentStep = stepNumber,
                        TotalSteps = totalSteps,
                        OutputLine = line,
                        IsErrorOutput = isError,
                        StepName = step.Name
                    });
                }
            };

            // Create a linked cancellation token source that we can cancel when step timeout
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels when either the deployment token or the timeout fires. A
            // TimeoutSeconds of 0 cancels at once.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(step.TimeoutSeconds));

            var (exitCode, output, error) = await executor.ExecuteAsync(context, timeoutCts.Token);

            stepResult.ExitCode = exitCode;
            stepResult.Output = output;
            stepResult.Error = error;
            stepResult.CompletedAt = DateTime.Now;
            // With SuccessExitCodes of {0, 5}, exit code 5 is Completed while 1 is Failed.
            stepResult.Status = step.SuccessExitCodes.Contains(exitCode)
                ? DeploymentExecutionStatus.Completed
                : DeploymentExecutionStatus.Failed;

            _logger.LogInformation(
                "Deployment {DeploymentId}: Step '{StepName}' completed with exit code {ExitCode}, status {Status}",
                deploymentId, step.Name, exitCode, stepResult.Status);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter tells the two cancellation sources apart. If the deployment token is not
            // cancelled, the cancellation came from the timeout or from the executor itself. The
            // step is then recorded as Timeout, which counts as a failure for the abort check.
            stepResult.Status = DeploymentExecutionStatus.Timeout;
            stepResult.Error = $"Step timed out after {step.TimeoutSeconds} seconds";
            stepResult.CompletedAt = DateTime.Now;
            _logger.LogWarning("Deployment {DeploymentId}: Step '{StepName}' timed out after {Timeout}s",
                deploymentId, step.Name, step.TimeoutSeconds);
        }
        catch (OperationCanceledException)
        {
            // The deployment token was cancelled. The status is set, but because of the rethrow
            // the caller never receives this result, and ExecuteAsync ends as Cancelled.
            stepResult.Status = DeploymentExecutionStatus.Cancelled;
            stepResult.Error = "Step was cancelled";
            stepResult.CompletedAt = DateTime.Now;
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including one from GetExecutor or from building the context,
            // becomes a Failed step with the full exception text. ContinueOnError then decides
            // whether the run goes on.
            stepResult.Status = DeploymentExecutionStatus.Failed;
            stepResult.Error = ex.ToString();
            stepResult.CompletedAt = DateTime.Now;
            _logger.LogError(ex, "Deployment {DeploymentId}: Step '{StepName}' failed with exception",
                deploymentId, step.Name);
        }

        return stepResult;
    }

    /// <summary>
    /// Checks if the deployment step should run on the current OS based on OsRequirement enum.
    /// Supports Windows versions (Win10, Win11), Windows Server 2016/2019/2022/2025,
    /// Linux, and architecture (x64, x86).
    /// </summary>
    private bool ShouldRunOnCurrentOs(int osCondition)
    {
        // If OsCondition is None (0) or Any (1), run on all OSes
        if (osCondition == (int)OsRequirement.Any || osCondition == (int)OsRequirement.None)
        {
            // None and Any skip OS detection entirely, including its registry read.
            _logger.LogDebug(
                "OS condition is {OsCondition} (None/Any), step will run on all OSes",
                osCondition);
            return true;
        }

        // Get current OS flag based on runtime detection
        var currentOsFlag = GetCurrentOsFlag();

        // Check if current OS matches any of the required OS bits
        var shouldRun = (osCondition & currentOsFlag) != 0;

        // A match on any single bit is enough. GetCurrentOsFlag always sets an architecture bit,
        // so a condition that includes the x64 bit matches every 64-bit host whatever its OS.
        // Win11 alone matches only a Windows client at build 22000 or above.
        _logger.LogDebug(
            "OS condition check: Required={OsCondition}, Current={CurrentFlag}, Match={ShouldRun}",
            osCondition, currentOsFlag, shouldRun);

        return shouldRun;
    }

    /// <summary>
    /// Gets the current OS flag based on runtime environment detection.
    /// Detects: Windows 10, Windows 11, Windows Server (2016/2019/2022/2025), Linux, x64, x86
    /// </summary>
    private int GetCurrentOsFlag()
    {
        // Reports the bitness of the OS, not of the process, so a 32-bit agent on 64-bit Windows
        // still gets x64.
        var is64Bit = Environment.Is64BitOperatingSystem;
        var flag = 0;

        // Architecture detection
        if (is64Bit)
        {
            // Exactly one architecture bit is always set, so the returned flag is never 0.
            flag |= (int)OsRequirement.x64;
        }
        else
        {
            flag |= (int)OsRequirement.x86;
        }

        // Windows detection
        if (OperatingSystem.IsWindows())
        {
            var osVersion = Environment.OSVersion;
            // The build number chooses the Windows version bit; the product type read below
            // decides whether a client or a server bit is set.
            var buildNumber = osVersion.Version.Build;

            // Detect Windows version from build number
            // Build numbers reference:
            // Windows 10: 10240-19045 (approx), Windows 11: 22000+
            // Server 2016: 14393, Server 2019: 17763, Server 2022: 20348, Server 2025: 26100+
            // Clients and servers share build numbers, so the product type tells them apart.
            using var productOptions = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\ProductOptions");
            // A missing key or value leaves productType null, which counts as a client.
            var productType = productOptions?.GetValue("ProductType")?.ToString();
            // ServerNT marks a server and LanmanNT a domain controller. WinNT or any other value
            // is treated as a client.
            var isServer = productType == "ServerNT" || productType == "LanmanNT";

            // A client at build 19045 gets Win10 and one at 22631 gets Win11. A client below 10240
            // gets no Windows version bit, only the architecture bit.
            if (!isServer && buildNumber >= 22000)
            {
                // Windows 11
                flag |= (int)OsRequirement.Win11;
            }
            else if (!isServer && buildNumber >= 10240)
            {
                // Windows 10
                flag |= (int)OsRequirement.Win10;
            }

            // Windows Server detection
            if (isServer && buildNumber == 14393) // Server 2016
            {
                // Every server branch but the last needs an exact build. A server at any build
                // other than 14393, 17763, 20348 or 26100 and above gets no server bit, so a
                // condition naming only server versions skips it.
                flag |= (int)OsRequirement.WinServer2016;
            }
            else if (isServer && buildNumber == 17763) // Server 2019
            {
                flag |= (int)OsRequirement.WinServer2019;
            }
            else if (isServer && buildNumber == 20348) // Server 2022
            {
                flag |= (int)OsRequirement.WinServer2022;
            }
            else if (isServer && buildNumber >= 26100) // Server 2025 (26100+)
            {
                flag |= (int)OsRequirement.WinServer2025;
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            // Linux detection
            flag |= (int)OsRequirement.Linux;
        }

        // On an OS that is neither Windows nor Linux, only the architecture bit is set.
        _logger.LogDebug(
            "Current OS flag computed: {Flag} (Is64Bit={Is64Bit}, OSVersion={OSVersion})",
            flag, is64Bit, Environment.OSVersion);

        return flag;
    }

    /// <summary>
    /// Places the script as the test of a PowerShell if statement and returns true when the process
    /// exits with 0, that is when the expression is truthy. Validation is off, so a nonzero exit
    /// code returns normally instead of throwing. Any exception, including cancellation or failure
    /// to start powershell.exe, yields true, so the step runs.
    /// </summary>
    private async Task<bool> EvaluateConditionAsync(string conditionScript, CancellationToken cancellationToken)
    {
        try
        {
            // Execute the condition script and check exit code
            var result = await CliWrap.Cli.Wrap("powershell.exe")
                .WithArguments(["-NoProfile", "-NonInteractive", "-Command", $"if ({conditionScript}) {{ exit 0 }} else {{ exit 1 }}"])
                .WithValidation(CliWrap.CommandResultValidation.None)
                .ExecuteAsync(cancellationToken);

            return result.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to evaluate condition script, defaulting to true");
            return true;
        }
    }

    /// <summary>
    /// Swallows every exception from the callback, cancellation included. A broken progress channel
    /// therefore produces only warnings and never stops a deployment.
    /// </summary>
    private async Task ReportProgressAsync(Func<DeploymentProgressInfo, Task> callback, DeploymentProgressInfo info)
    {
        try
        {
            // Only the first 100 characters of the output line are logged; a null line is logged
            // as null.
            _logger.LogDebug("Reporting progress: Phase={Phase}, Status={Status}, OutputLine={OutputLine}",
                info.Phase, info.StatusMessage, info.OutputLine?.Substring(0, Math.Min(info.OutputLine?.Length ?? 0, 100)));
            await callback(info);
            _logger.LogDebug("Progress reported successfully");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to report progress: Phase={Phase}, Status={Status}",
                info.Phase, info.StatusMessage);
        }
    }

    /// <summary>
    /// Trigger inventory collection after successful deployment steps.
    /// Sends inventory data to server for mismatch detection and updates.
    /// </summary>
    private async Task TriggerInventoryAfterStepAsync(
        string deploymentId,
        string stepName,
        Func<DeploymentProgressInfo, Task> progressCallback,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Deployment {DeploymentId}: Auto-triggering inventory after '{StepName}'",
            deploymentId, stepName);

        await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
        {
            DeploymentId = deploymentId,
            Phase = DeploymentPhase.Installing,
            StatusMessage = $"Triggering inventory scan after installation...",
            OutputLine = "Auto-triggering inventory collection"
        });

        // Each module's payload is written with camelCase property names and no indentation.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        try
        {
            // Stream inventory directly to server
            var startTime = DateTime.Now;
            var moduleCount = 0;

            // Each module is serialized and sent as soon as the collector yields it, rather than
            // after the whole collection. The next module is not requested until the current send
            // has been awaited.
            await foreach (var (module, data) in _inventoryCollector.CollectInventoryStreamingAsync(null, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var jsonData = JsonSerializer.Serialize(data, jsonOptions);

                // Every message gets a fresh GUID id and millisecond Unix timestamps, and
                // IsPartial is set on each one.
                var agentMessage = new AgentMessage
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

                await _messageSender.SendMessageAsync(agentMessage);
                moduleCount++;
            }

            var elapsed = DateTime.Now - startTime;
            _logger.LogInformation(
                "Deployment {DeploymentId}: Auto-triggered inventory completed ({ModuleCount} modules) in {ElapsedMs}ms",
                deploymentId, moduleCount, elapsed.TotalMilliseconds);

            await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
            {
                DeploymentId = deploymentId,
                Phase = DeploymentPhase.Installing,
                StatusMessage = $"Inventory scan completed ({moduleCount} modules)",
                OutputLine = $"Inventory collection completed in {elapsed.TotalMilliseconds:F0}ms"
            });
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "Deployment {DeploymentId}: Auto-triggered inventory was cancelled",
                deploymentId);
            // Rethrown so ExecuteAsync marks the whole deployment Cancelled. Every other failure
            // is reported as non-critical, and the step keeps its Completed status.
            throw;
        }
        catch (Exception ex)
        {
            // Inventory failure should not fail the deployment
            _logger.LogWarning(ex,
                "Deployment {DeploymentId}: Auto-triggered inventory failed (non-critical)",
                deploymentId);

            await ReportProgressAsync(progressCallback, new DeploymentProgressInfo
            {
                DeploymentId = deploymentId,
                Phase = DeploymentPhase.Installing,
                StatusMessage = "Inventory scan failed (non-critical)",
                OutputLine = $"Inventory collection failed: {ex.Message}",
                IsErrorOutput = true
            });
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB. For example, 1,536
    /// gives "1.5 KB" and 5,368,709,120 gives "5.0 GB". Larger sizes stay in GB, so 2 TB shows as
    /// "2048.0 GB", and the decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        var order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:F1} {sizes[order]}";
    }
}
