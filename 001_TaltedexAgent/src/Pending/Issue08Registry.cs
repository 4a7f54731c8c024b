// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers
{
    public class RegistryCreateKeyHandler { }
    public class RegistryDeleteKeyHandler { }
    public class RegistryDeleteValueHandler { }
    public class RegistryExportKeyHandler { }
    public class RegistryGetSubKeysHandler { }
    public class RegistryGetValuesHandler { }
    public class RegistrySearchHandler { }
    public class RegistrySetValueHandler { }
}

namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task HandleRegistryGetSubKeysAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRegistryGetValuesAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRegistrySetValueAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRegistryDeleteValueAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRegistryCreateKeyAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRegistryDeleteKeyAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRegistryExportKeyAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
        private Task HandleRegistrySearchAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
    }
}
