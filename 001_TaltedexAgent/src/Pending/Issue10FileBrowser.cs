// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers
{
    public class FileBrowserCreateDirectoryHandler { }
    public class FileBrowserCreateFileHandler { }
    public class FileBrowserDeleteDirectoryHandler { }
    public class FileBrowserDeleteFileHandler { }
    public class FileBrowserListDirectoryHandler { }
    public class FileBrowserListDrivesHandler { }
    public class FileBrowserReadFileHandler { }
    public class FileBrowserWriteFileHandler { }
}
namespace Taltedex.Agent.Services
{
    public interface IFileSystemService { }
    public class FileSystemService : IFileSystemService { }
}
namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task HandleFileBrowserListDirectoryAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleFileBrowserListDrivesAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleFileBrowserReadFileAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleFileBrowserWriteFileAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleFileBrowserCreateFileAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleFileBrowserDeleteFileAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleFileBrowserCreateDirectoryAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleFileBrowserDeleteDirectoryAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
    }
}
