using Athena.Shared.Grpc;

namespace Taltedex.Agent.Services;

/// <summary>
/// The file browser's work on this machine's file system. A failure (missing path, no access)
/// comes out as the System.IO exception, whose message goes back to the server.
/// </summary>
public interface IFileSystemService
{
    /// <summary>The drives (on Linux: the mounts) with their size and free space.</summary>
    Task<IReadOnlyList<DriveInfoMessage>> ListDrivesAsync();

    /// <summary>The folder's entries with name, kind, size and times.</summary>
    Task<IReadOnlyList<FileSystemEntry>> ListDirectoryAsync(string path);

    Task<byte[]> ReadFileAsync(string path);

    /// <summary>Writes the file, replacing what it held.</summary>
    Task WriteFileAsync(string path, byte[] content);

    /// <summary>Creates a new file with the content; fails if it exists.</summary>
    Task CreateFileAsync(string path, byte[] content);

    /// <summary>Deletes the file; fails if it does not exist.</summary>
    Task DeleteFileAsync(string path);

    Task CreateDirectoryAsync(string path);

    /// <summary>Deletes the folder; with its contents only when recursive.</summary>
    Task DeleteDirectoryAsync(string path, bool recursive);
}
