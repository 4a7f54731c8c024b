using Athena.Shared.Grpc;
using Taltedex.Agent.Services;
using TaskStatus = Athena.Shared.Grpc.TaskStatus;

namespace Taltedex.Agent;

public partial class Worker
{
    /// <summary>
    /// Tells the server a command was not run because another command or deployment holds the lock.
    /// </summary>
    private async Task SendCommandBusyRejectionAsync(ServerConnection connection, ServerMessage message)
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        await connection.SendMessageAsync(new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = now,
            CommandResult = new CommandResultMessage
            {
                CommandId = message.ExecuteCommand.CommandId,
                Status = TaskStatus.Failed,
                ExitCode = -1,
                ErrorMessage = "Agent is busy executing another task",
                StartedAt = now,
                CompletedAt = now,
                ChunkIndex = 0,
                TotalChunks = 1,
                IsFinalChunk = true
            }
        });
    }
}
