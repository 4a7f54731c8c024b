using Athena.Shared.Grpc;

namespace Taltedex.Agent.Services;

/// <summary>
/// The file browser's jobs done with System.IO. The handlers are started from the message loop,
/// so the blocking calls run on the thread pool rather than holding the loop.
/// </summary>
public class FileSystemService : IFileSystemService
{
    public Task<IReadOnlyList<DriveInfoMessage>> ListDrivesAsync() => Task.Run<IReadOnlyList<DriveInfoMessage>>(() =>
        DriveInfo.GetDrives().Select(drive =>
        {
            // A drive that is not ready (an empty disc drive) throws on everything but its name and type.
            var ready = drive.IsReady;
            return new DriveInfoMessage
            {
                Name = drive.Name,
                DriveType = drive.DriveType.ToString(),
                Label = ready ? drive.VolumeLabel : string.Empty,
                FileSystem = ready ? drive.DriveFormat : string.Empty,
                TotalSize = ready ? drive.TotalSize : 0,
                FreeSpace = ready ? drive.AvailableFreeSpace : 0
            };
        }).ToList());

    public Task<IReadOnlyList<FileSystemEntry>> ListDirectoryAsync(string path) => Task.Run<IReadOnlyList<FileSystemEntry>>(() =>
        new DirectoryInfo(path).EnumerateFileSystemInfos().Select(entry => new FileSystemEntry
        {
            Name = entry.Name,
            Path = entry.FullName,
            IsDirectory = entry is DirectoryInfo,
            Size = entry is FileInfo file ? file.Length : 0,
            CreatedAt = new DateTimeOffset(entry.CreationTimeUtc).ToUnixTimeMilliseconds(),
            ModifiedAt = new DateTimeOffset(entry.LastWriteTimeUtc).ToUnixTimeMilliseconds()
        }).ToList());

    public Task<byte[]> ReadFileAsync(string path) => File.ReadAllBytesAsync(path);

    public Task WriteFileAsync(string path, byte[] content) => File.WriteAllBytesAsync(path, content);

    public async Task CreateFileAsync(string path, byte[] content)
    {
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        await stream.WriteAsync(content);
    }

    public Task DeleteFileAsync(string path) => Task.Run(() =>
    {
        // File.Delete is silent about a missing file; the server must hear that nothing was deleted.
        if (!File.Exists(path))
            throw new FileNotFoundException($"Could not find file '{path}'.", path);
        File.Delete(path);
    });

    public Task CreateDirectoryAsync(string path) => Task.Run(() => Directory.CreateDirectory(path));

    public Task DeleteDirectoryAsync(string path, bool recursive) => Task.Run(() => Directory.Delete(path, recursive));
}
