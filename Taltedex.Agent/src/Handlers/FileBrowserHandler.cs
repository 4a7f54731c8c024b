using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// A file browser job: done with the file system service, answered as every ResponseHandler is.
/// </summary>
public abstract class FileBrowserHandler(IFileSystemService fileSystem, ILogger logger) : ResponseHandler(logger)
{
    protected IFileSystemService FileSystem => fileSystem;
}
