/*
 * Finds Windows updates that are not installed by scanning against an offline catalog CAB file
 * through the Windows Update Agent COM objects, and maps each result to a MissingWindowsUpdateDto.
 * ScanForMissingUpdatesAsync first calls EnsureCabFileAsync, which downloads the CAB when a URL is
 * given and the cached file's hash differs from the expected one. Only if the cache file then
 * exists does it run ScanWithWuaAsync on a thread-pool task. A download is written to a ".tmp"
 * sibling and moved over the cache path only after an optional hash check, so a failed download
 * leaves any earlier cached file in place. Failures other than cancellation are logged and yield
 * an empty or partial list instead of an exception.
 */
using Athena.Shared.DTOs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Taltedex.Agent.Services;

/// <summary>
/// Scans for missing Windows Updates using the Windows Update Agent COM interface
/// </summary>
public class UpdateScanner : IUpdateScanner
{
    private readonly ILogger<UpdateScanner> _logger;
    private readonly IConfiguration _configuration;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Fixed in the constructor and shared by every method: the download replaces this one file,
    /// while the hash and the scan read it.
    /// </summary>
    private readonly string _cabCachePath;

    public UpdateScanner(
        ILogger<UpdateScanner> logger,
        IConfiguration configuration,
        HttpClient httpClient)
    {
        _logger = logger;
        _configuration = configuration;
        _httpClient = httpClient;

        // Set up cache path for the CAB file
        var dataPath = _configuration["Agent:DataPath"] ?? "Data";
        // A relative setting such as the default "Data" is resolved against
        // AppContext.BaseDirectory, so the cache ends up at <base directory>/Data/wsusscn2.cab.
        if (!Path.IsPathRooted(dataPath))
        {
            dataPath = Path.Combine(AppContext.BaseDirectory, dataPath);
        }
        // CreateDirectory does nothing when the folder already exists; creating it here means the
        // later temp-file write cannot fail for a missing folder.
        Directory.CreateDirectory(dataPath);
        _cabCachePath = Path.Combine(dataPath, "wsusscn2.cab");
    }

    /// <summary>
    /// Scans for missing Windows Updates using the local Windows Update Agent COM interface
    /// </summary>
    /// <param name="cabFileUrl">URL to download CAB file from if not cached (may be null)</param>
    /// <param name="cabFileHash">SHA256 hash of the expected CAB file, compared with the cached file (may be null)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<List<MissingWindowsUpdateDto>> ScanForMissingUpdatesAsync(
        string? cabFileUrl,
        string? cabFileHash,
        CancellationToken cancellationToken = default)
    {
        var results = new List<MissingWindowsUpdateDto>();

        try
        {
            // Ensure CAB file is available before scanning
            await EnsureCabFileAsync(cabFileUrl, cabFileHash, cancellationToken);

            // Checked after EnsureCabFileAsync because that method logs and swallows its own
            // download errors; with no URL and no earlier download there is no file, and the scan
            // is skipped with an empty list.
            if (!File.Exists(_cabCachePath))
            {
                _logger.LogWarning("CAB file not available, skipping missing updates scan");
                return results;
            }

            _logger.LogInformation("Starting Windows Update scan with offline CAB file");
            results = await ScanWithWuaAsync(cancellationToken);
            _logger.LogInformation("Windows Update scan completed, found {Count} missing updates", results.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to the caller, whereas every other failure is only logged
            // and the list gathered so far is returned.
            _logger.LogInformation("Windows Update scan was cancelled");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scan for missing Windows updates");
        }

        return results;
    }

    /// <summary>
    /// Gets the cached CAB file path if available
    /// </summary>
    public string? GetCachedCabFilePath()
    {
        // Null means no download has completed into the cache yet.
        return File.Exists(_cabCachePath) ? _cabCachePath : null;
    }

    /// <summary>
    /// Gets the SHA256 hash of the cached CAB file
    /// </summary>
    public async Task<string?> GetCachedCabFileHashAsync()
    {
        if (!File.Exists(_cabCachePath))
            return null;

        // The hash is recomputed from the whole file on every call; Convert.ToHexString yields
        // uppercase hex, which is why comparisons against it ignore case.
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        await using var stream = File.OpenRead(_cabCachePath);
        var hash = await sha256.ComputeHashAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Ensures the CAB file is downloaded and matches the expected hash
    /// </summary>
    private async Task EnsureCabFileAsync(
        string? cabFileUrl,
        string? expectedHash,
        CancellationToken cancellationToken)
    {
        // Without a URL the cache cannot be refreshed, so whatever file exists is scanned even if
        // it no longer matches the expected hash.
        if (string.IsNullOrEmpty(cabFileUrl))
        {
            _logger.LogDebug("No CAB file URL provided, using cached file if available");
            return;
        }

        // Check if we need to download
        var cachedHash = await GetCachedCabFileHashAsync();
        // With a null or empty expectedHash this comparison is false for any cached file, so
        // whenever a URL is given the file is downloaded again on every call.
        if (cachedHash != null && cachedHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("CAB file cache is up to date (hash matches)");
            return;
        }

        _logger.LogInformation("Downloading CAB file from server (hash mismatch or not cached)");

        try
        {
            // Writing to a sibling temp file keeps the cached file intact until the new one has
            // been fully written and checked.
            var tempPath = _cabCachePath + ".tmp";

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks below instead of being buffered in memory whole.
            using var response = await _httpClient.GetAsync(
                cabFileUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            response.EnsureSuccessStatusCode();

            // ContentLength is absent for chunked responses; the fallback of 0 turns off the
            // progress logging below and makes the size log read 0 MB.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            _logger.LogInformation("CAB file size: {Size} MB", totalBytes / (1024.0 * 1024.0));

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);

            var buffer = new byte[81920];
            var totalRead = 0L;
            int bytesRead;
            var lastProgress = 0;

            while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                // Hashing each chunk as it is written avoids reading the finished file back to
                // verify it.
                hasher.AppendData(buffer, 0, bytesRead);
                totalRead += bytesRead;

                if (totalBytes > 0)
                {
                    // Progress is logged in steps of at least 10 points: with totalBytes 1,000,000
                    // and totalRead 250,000 this gives 25, which is logged because 25 >= 0 + 10,
                    // and the next log then needs 35 or more.
                    var progress = (int)((totalRead * 100) / totalBytes);
                    if (progress >= lastProgress + 10)
                    {
                        _logger.LogDebug("CAB download progress: {Progress}%", progress);
                        lastProgress = progress;
                    }
                }
            }

            // When no hash is expected, the download is accepted without a check.
            if (!string.IsNullOrEmpty(expectedHash))
            {
                var downloadedHash = Convert.ToHexString(hasher.GetHashAndReset());
                if (!downloadedHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError(
                        "Downloaded CAB file hash {ActualHash} does not match expected hash {ExpectedHash}, discarding download",
                        downloadedHash,
                        expectedHash);
                    // The stream is disposed before the delete because its FileShare.None handle
                    // would block it; the second dispose at the end of the using scope does
                    // nothing.
                    await fileStream.DisposeAsync();
                    File.Delete(tempPath);
                    return;
                }
            }

            // Move temp file to cache location; the stream is closed first, since its FileShare.None
            // handle makes the move fail.
            await fileStream.DisposeAsync();
            // overwrite replaces the previous cache file, so a verified download always wins over
            // the old copy.
            File.Move(tempPath, _cabCachePath, overwrite: true);
            _logger.LogInformation("CAB file downloaded and cached successfully");
        }
        catch (Exception ex)
        {
            // This also catches cancellation, so an interrupted download is only logged and the
            // caller carries on with whatever cached file exists.
            _logger.LogError(ex, "Failed to download CAB file");
        }
    }

    /// <summary>
    /// Scan using Windows Update Agent COM interface with offline CAB file
    /// </summary>
    private Task<List<MissingWindowsUpdateDto>> ScanWithWuaAsync(CancellationToken cancellationToken)
    {
        // Task.Run keeps the blocking COM search off the caller's thread; the token only stops the
        // task from starting if it is already cancelled, and inside the task it is observed only
        // at the explicit checks, not during Search itself.
        return Task.Run(() =>
        {
            var results = new List<MissingWindowsUpdateDto>();
            dynamic? session = null;
            dynamic? serviceManager = null;
            dynamic? searcher = null;
            // Stays null until registration succeeds, which is how the finally block knows whether
            // there is a service to remove.
            string? serviceId = null;

            try
            {
                // Create WUA session and service manager
                var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                var serviceManagerType = Type.GetTypeFromProgID("Microsoft.Update.ServiceManager");

                // GetTypeFromProgID returns null when the ProgID is not registered, and the scan
                // then ends with an empty list.
                if (sessionType == null || serviceManagerType == null)
                {
                    _logger.LogError("Windows Update Agent COM types not available");
                    return results;
                }

                session = Activator.CreateInstance(sessionType);
                serviceManager = Activator.CreateInstance(serviceManagerType);

                // Register the offline scan file
                _logger.LogDebug("Registering offline scan service with CAB file: {Path}", _cabCachePath);
                // The CAB is registered as a scan service; its ServiceID is what the searcher is
                // pointed at below and what the finally block removes afterwards.
                var offlineService = serviceManager!.AddScanPackageService(
                    "Offline Sync Service",
                    _cabCachePath,
                    0);
                serviceId = (string)offlineService.ServiceID;
                _logger.LogDebug("Offline service registered with ID: {ServiceId}", serviceId);

                // Create update searcher
                searcher = session!.CreateUpdateSearcher();
                searcher.ServerSelection = 3; // ssOthers - use the third-party update service
                // Together with the server selection above, this ties the search to the service
                // registered from the CAB.
                searcher.ServiceID = serviceId;

                // Search for applicable updates
                _logger.LogInformation("Searching for missing updates (this may take several minutes)...");
                // Last cancellation check before Search, which blocks until it finishes.
                cancellationToken.ThrowIfCancellationRequested();

                // Use IsInstalled=0 to find updates that are NOT installed (missing updates)
                dynamic searchResult = searcher.Search("IsInstalled=0");
                // The result code is only logged; the update collection is read whatever the code
                // says.
                int resultCode = (int)(searchResult.ResultCode ?? 0);

                _logger.LogDebug("Search result code: {ResultCode}", resultCode);

                dynamic updates = searchResult.Updates;
                int count = (int)(updates.Count ?? 0);

                _logger.LogInformation("Found {Count} missing updates", count);

                // Items are indexed from 0; an item that fails to map is logged and skipped so the
                // remaining ones are still returned.
                for (int i = 0; i < count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        dynamic update = updates.Item(i);
                        var dto = MapUpdateToDto(update);
                        results.Add(dto);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to process update at index {Index}", i);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the task ends as cancelled rather than being logged as a scan
                // failure; the finally block still cleans up.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "WUA scan failed");
            }
            finally
            {
                // Clean up offline service
                if (serviceManager != null && serviceId != null)
                {
                    try
                    {
                        // Removal is attempted after success, failure and cancellation alike, so
                        // the registration from this scan does not stay behind.
                        serviceManager.RemoveService(serviceId);
                        _logger.LogDebug("Offline service removed");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to remove offline service");
                    }
                }

                // Release COM objects
                if (searcher != null)
                    Marshal.ReleaseComObject(searcher);
                // ReleaseComObject frees each COM reference now instead of leaving it to the
                // garbage collector.
                if (serviceManager != null)
                    Marshal.ReleaseComObject(serviceManager);
                if (session != null)
                    Marshal.ReleaseComObject(session);
            }

            return results;
        }, cancellationToken);
    }

    /// <summary>
    /// Map a WUA update object to our DTO
    /// </summary>
    private MissingWindowsUpdateDto MapUpdateToDto(dynamic update)
    {
        // A missing Identity or UpdateID gives a null UpdateId. Title and IsDownloaded are read
        // without a guard, so a failure there propagates to the caller's loop and the update is
        // skipped.
        var dto = new MissingWindowsUpdateDto
        {
            UpdateId = update.Identity?.UpdateID?.ToString(),
            Title = update.Title,
            Description = TruncateString(update.Description, 500),
            IsDownloaded = update.IsDownloaded
        };

        // Extract KB Article ID
        try
        {
            dynamic? kbArticles = update.KBArticleIDs;
            if (kbArticles != null)
            {
                int kbCount = (int)kbArticles.Count;
                if (kbCount > 0)
                {
                    // Only the first KB ID is kept, prefixed with "KB": an ID of "123456" becomes
                    // "KB123456".
                    dto.KbArticle = $"KB{kbArticles.Item(0)?.ToString()}";
                }
            }
        }
        catch { }

        // Extract MSRC severity
        try
        {
            // The update agent reports the severity as text. A null or empty severity maps to
            // "Unspecified", as does any text other than these four.
            string? severity = update.MsrcSeverity;
            dto.Severity = severity switch
            {
                "Critical" => "Critical",
                "Important" => "Important",
                "Moderate" => "Moderate",
                "Low" => "Low",
                _ => "Unspecified"
            };
        }
        catch
        {
            // A failed property read also maps to "Unspecified", so Severity always ends up as one
            // of the five values.
            dto.Severity = "Unspecified";
        }

        // Extract category
        try
        {
            dynamic? categories = update.Categories;
            if (categories != null)
            {
                int catCount = (int)categories.Count;
                if (catCount > 0)
                {
                    dynamic category = categories.Item(0);
                    // Only the name of the first category is kept.
                    dto.Category = category?.Name?.ToString();
                }
            }
        }
        catch { }

        // Extract release date (LastDeploymentChangeTime)
        try
        {
            // The date comes from LastDeploymentChangeTime; if the read fails, the property keeps
            // whatever value the DTO gives it by default.
            dto.ReleaseDate = update.LastDeploymentChangeTime;
        }
        catch { }

        // Extract size
        try
        {
            // A null MaxDownloadSize is stored as 0.
            dto.SizeBytes = (long)(update.MaxDownloadSize ?? 0);
        }
        catch { }

        // Extract more info URL
        try
        {
            // Only the first more-info link is kept.
            dynamic? moreInfoUrls = update.MoreInfoUrls;
            if (moreInfoUrls != null && (int)moreInfoUrls.Count > 0)
            {
                dto.MoreInfoUrl = moreInfoUrls.Item(0)?.ToString();
            }
        }
        catch { }

        return dto;
    }

    /// <summary>
    /// Truncate a string to a maximum length
    /// </summary>
    private static string TruncateString(string value, int maxLength)
    {
        // A null or empty value is returned unchanged. With maxLength 500, a 620-character text
        // becomes its first 500 characters plus "...", 503 characters in all.
        if (string.IsNullOrEmpty(value))
            return value;
        if (value.Length > maxLength)
            return value[..maxLength] + "...";
        return value;
    }
}
