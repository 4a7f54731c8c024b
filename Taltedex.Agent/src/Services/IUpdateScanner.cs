using Athena.Shared.DTOs;

namespace Taltedex.Agent.Services;

/// <summary>
/// Interface for Windows Update scanning operations.
/// </summary>
public interface IUpdateScanner
{
  /// <summary>
  /// Scans for missing Windows updates using the provided wsusscn2.cab file.
  /// </summary>
  /// <param name="cabFileUrl">URL to download the wsusscn2.cab file if needed.</param>
  /// <param name="cabFileHash">SHA256 hash of the CAB file, or null.</param>
  /// <param name="cancellationToken">Cancellation token.</param>
  /// <returns>List of missing updates.</returns>
  Task<List<MissingWindowsUpdateDto>> ScanForMissingUpdatesAsync(
      string cabFileUrl,
      string? cabFileHash,
      CancellationToken cancellationToken = default);

  /// <summary>
  /// Gets the local cached wsusscn2.cab file path.
  /// </summary>
  /// <returns>Path to cached CAB file, or null if not cached.</returns>
  string? GetCachedCabFilePath();

  /// <summary>
  /// Gets the SHA256 hash of the cached wsusscn2.cab file.
  /// </summary>
  /// <returns>SHA256 hash, or null if no cached file exists.</returns>
  Task<string?> GetCachedCabFileHashAsync();
}
