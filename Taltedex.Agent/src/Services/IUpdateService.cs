namespace Taltedex.Agent.Services;

/// <summary>
/// Contract for the agent's self-update. Staging comes first, either by URL download or by the
/// chunked binary receiver; then verification, then apply. ApplyUpdateAsync should only follow a
/// successful verification.
/// </summary>
public interface IUpdateService
{
  /// <summary>
  /// Downloads an update from the given URL and verifies its hash and signature before staging.
  /// </summary>
  /// <param name="url">The URL to download the update binary from.</param>
  /// <param name="expectedHash">The expected SHA256 hash of the file.</param>
  /// <param name="expectedSize">The expected total size of the file in bytes.</param>
  /// <param name="progress">Optional progress reporter (percentage, bytes downloaded).</param>
  /// <param name="cancellationToken">Optional cancellation token.</param>
  /// <returns>True if the download succeeded and passed hash/signature verification.</returns>
  Task<bool> DownloadUpdateAsync(string url, string expectedHash, long expectedSize, IProgress<(int Percentage, long BytesDownloaded)>? progress = null, CancellationToken cancellationToken = default);

  /// <summary>
  /// Verifies the integrity (SHA256 hash) of the downloaded update in the Staging directory.
  /// </summary>
  /// <returns>True if the hash matches the expected metadata.</returns>
  Task<bool> VerifyUpdateAsync();

  /// <summary>
  /// Applies the update by moving the staged files to the main application directory and launching Updater.exe.
  /// </summary>
  Task ApplyUpdateAsync();

  /// <summary>
  /// Version of the running agent binary, used to decide whether an offered update is newer.
  /// </summary>
  string CurrentVersion { get; }

  /// <summary>
  /// Version currently staged and awaiting apply, or null when nothing is staged.
  /// </summary>
  string? PendingVersion { get; }

  /// <summary>
  /// Removes staged files and receiver state so a failed or finished update cannot be applied
  /// later.
  /// </summary>
  Task CleanupAsync();

  /// <summary>
  /// Initializes a binary receiver session to stream chunks directly to disk.
  /// </summary>
  Task InitBinaryReceiverAsync(string updateId, long totalSize, int totalChunks, string expectedHash);

  /// <summary>
  /// Receives a binary chunk from gRPC stream and writes directly to staging file.
  /// </summary>
  Task ReceiveBinaryChunkAsync(string updateId, int chunkIndex, byte[] data, bool isLast);

  /// <summary>
  /// Finalizes the binary receiver and performs hash verification.
  /// </summary>
  Task<bool> FinalizeBinaryReceiverAsync(string updateId);

  /// <summary>
  /// Verifies RSA-PSS signature for the binary update package.
  /// </summary>
  bool VerifyBinarySignature(string sha256Hash, string base64Signature, string caCertificatePem);
}
