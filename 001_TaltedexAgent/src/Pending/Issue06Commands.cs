// TEMPORARY compile stub: replaced by the real code of its issue, then deleted.
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Services
{
    public interface ICommandExecutor { Task<CommandExecutionResult> ExecuteAsync(ExecuteCommandRequest request, CancellationToken cancellationToken); }
    public class CommandExecutor : ICommandExecutor { public Task<CommandExecutionResult> ExecuteAsync(ExecuteCommandRequest request, CancellationToken cancellationToken) => throw new NotImplementedException(); }
    public enum CommandExecutionStatus { Completed, Failed, Timeout, Cancelled }
    public class CommandExecutionResult { public CommandExecutionStatus Status { get; set; } public int ExitCode { get; set; } public string? Stdout { get; set; } public string? Stderr { get; set; } public string? ErrorMessage { get; set; } public DateTime StartedAt { get; set; } public DateTime CompletedAt { get; set; } }
    public class CommandStreamResult { }
    public class CommandRestartContext { }
    public class CommandResponseRequest { }
}
namespace Taltedex.Agent
{
    public partial class Worker
    {
        private Task SendCommandBusyRejectionAsync(ServerConnection connection, ServerMessage message) => throw new NotImplementedException();
    }
}
