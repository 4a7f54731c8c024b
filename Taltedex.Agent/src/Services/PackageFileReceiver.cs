using System.Security.Cryptography;

namespace Taltedex.Agent.Services;

/// <summary>
/// Writes a package streamed in PackageDataChunk messages to its target file; CompletionTask
/// completes once the last chunk is in and the file's SHA-256 matches, and faults otherwise.
/// </summary>
public sealed class PackageFileReceiver : IDisposable
{
    private readonly string _deploymentId;
    private readonly Func<DeploymentProgressInfo, Task> _progressCallback;
    private readonly FileStream _file;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _lock = new();
    private long _expectedSize;
    private int _totalChunks;
    private string _expectedHash;
    private long _bytesReceived;

    public PackageFileReceiver(
        string deploymentId,
        string targetPath,
        long expectedSize,
        int totalChunks,
        string expectedHash,
        Func<DeploymentProgressInfo, Task> progressCallback)
    {
        _deploymentId = deploymentId;
        _expectedSize = expectedSize;
        _totalChunks = totalChunks;
        _expectedHash = expectedHash;
        _progressCallback = progressCallback;
        _file = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
    }

    public Task CompletionTask => _completion.Task;

    /// <summary>
    /// Takes the size, chunk count and hash that PackageTransferStart announces.
    /// </summary>
    public void Start(long totalSize, int totalChunks, string packageHash)
    {
        lock (_lock)
        {
            _expectedSize = totalSize;
            _totalChunks = totalChunks;
            if (!string.IsNullOrEmpty(packageHash))
                _expectedHash = packageHash;
        }
    }

    /// <summary>
    /// Appends the chunk. Chunks are written in the order they arrive, which the connection keeps,
    /// so the write happens before the first await.
    /// </summary>
    public async Task WriteChunkAsync(int chunkIndex, ReadOnlyMemory<byte> data, bool isLast)
    {
        DeploymentProgressInfo progress;
        lock (_lock)
        {
            if (_completion.Task.IsCompleted)
                return;
            try
            {
                _file.Write(data.Span);
                _hash.AppendData(data.Span);
                _bytesReceived += data.Length;
                if (isLast)
                    Finish();
            }
            catch (Exception ex)
            {
                _completion.TrySetException(ex);
                return;
            }

            var percent = _totalChunks > 0 ? (chunkIndex + 1) * 100 / _totalChunks
                : _expectedSize > 0 ? (int)(_bytesReceived * 100 / _expectedSize) : 0;
            progress = new DeploymentProgressInfo
            {
                DeploymentId = _deploymentId,
                Phase = DeploymentPhase.Downloading,
                PercentComplete = percent,
                StatusMessage = $"Receiving package... {_bytesReceived} / {_expectedSize} bytes",
                DownloadBytesReceived = _bytesReceived,
                DownloadBytesTotal = _expectedSize
            };
        }
        await _progressCallback(progress);
    }

    private void Finish()
    {
        // The file is closed first so the deployment can open it as soon as the task completes.
        _file.Dispose();
        var actualHash = Convert.ToHexStringLower(_hash.GetHashAndReset());
        if (!string.IsNullOrEmpty(_expectedHash) && !string.Equals(actualHash, _expectedHash, StringComparison.OrdinalIgnoreCase))
            _completion.TrySetException(new InvalidOperationException($"Package hash mismatch. Expected: {_expectedHash}, Got: {actualHash}"));
        else
            _completion.TrySetResult();
    }

    public void Dispose()
    {
        _file.Dispose();
        _hash.Dispose();
    }
}
