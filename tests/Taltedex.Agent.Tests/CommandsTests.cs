using Athena.Shared.Grpc;
using Xunit;
using TaskStatus = Athena.Shared.Grpc.TaskStatus;

namespace Taltedex.Agent.Tests;

public class CommandsTests
{
    /// <summary>
    /// A timeoutSeconds of 0 is sent as it stands.
    /// </summary>
    private static ServerMessage Shell(string command, int timeoutSeconds = 0) => new()
    {
        ExecuteCommand = new ExecuteCommandRequest
        {
            CommandId = Guid.NewGuid().ToString(),
            CommandType = CommandType.Shell,
            Command = command,
            TimeoutSeconds = timeoutSeconds
        }
    };

    /// <summary>
    /// Earlier chunks are not matched, so this returns only after the last chunk; the rest stay in
    /// ReceivedMessages.
    /// </summary>
    private static Task<AgentMessage> RunAsync(AgentHarness h, ServerMessage message) =>
        h.SendAndWaitAsync(message, m => m.PayloadCase == AgentMessage.PayloadOneofCase.CommandResult
            && m.CommandResult.CommandId == message.ExecuteCommand.CommandId && m.CommandResult.IsFinalChunk);

    [Fact]
    public async Task ShellCommand_ReturnsOutputAndExitCodeAsOneFinalChunk()
    {
        await using var h = await AgentHarness.StartAsync();

        var result = (await RunAsync(h, Shell("echo out; echo err >&2"))).CommandResult;

        Assert.Equal(TaskStatus.Completed, result.Status);
        Assert.Equal(0, result.ExitCode);
        Assert.Equal("out\n", result.Stdout);
        Assert.Equal("err\n", result.Stderr);
        // Output this small is a single chunk, index 0 of 1.
        Assert.Equal((0, 1), (result.ChunkIndex, result.TotalChunks));
    }

    [Fact]
    public async Task NonZeroExit_IsFailedWithItsCode_AndTimeoutIsTimeout()
    {
        await using var h = await AgentHarness.StartAsync();

        var failed = (await RunAsync(h, Shell("exit 3"))).CommandResult;
        // RunAsync waits for the final chunk, so the first command has ended before the second is
        // sent and is not refused as busy.
        var timedOut = (await RunAsync(h, Shell("sleep 30", timeoutSeconds: 1))).CommandResult;

        Assert.Equal((TaskStatus.Failed, 3), (failed.Status, failed.ExitCode));
        Assert.Equal(TaskStatus.Timeout, timedOut.Status);
    }

    [Fact]
    public async Task SecondCommandWhileOneRuns_IsRejectedAsBusy_AndCancelTaskCancelsTheFirst()
    {
        await using var h = await AgentHarness.StartAsync();
        var running = Shell("sleep 30");
        var runningId = running.ExecuteCommand.CommandId;
        // Waiting for the acknowledgement means the first command has been accepted before the
        // second arrives.
        await h.SendAndWaitAsync(running, m => m.PayloadCase == AgentMessage.PayloadOneofCase.Acknowledge
            && m.Acknowledge.RequestId == running.MessageId);

        var busy = (await RunAsync(h, Shell("echo second"))).CommandResult;
        // Matched on CommandId alone, without IsFinalChunk, because the cancelled result is the
        // only one for that id.
        var cancelled = (await h.SendAndWaitAsync(new ServerMessage { CancelTask = new CancelTaskRequest { TaskId = runningId } },
            m => m.PayloadCase == AgentMessage.PayloadOneofCase.CommandResult && m.CommandResult.CommandId == runningId)).CommandResult;

        Assert.Equal(TaskStatus.Failed, busy.Status);
        Assert.Contains("busy", busy.ErrorMessage);
        Assert.Equal(TaskStatus.Cancelled, cancelled.Status);
    }

    [Fact]
    public async Task OutputOverOneMiB_ArrivesInOrderedChunksThatRejoinToTheOutput()
    {
        await using var h = await AgentHarness.StartAsync();
        // seq prints 2,688,895 bytes: 9×2 + 90×3 + 900×4 + 9000×5 + 90000×6 + 300001×7, well over
        // 1 MiB.
        var message = Shell("seq 1 400000");

        var final = (await RunAsync(h, message)).CommandResult;
        var chunks = h.Server.ReceivedMessages
            .Where(m => m.PayloadCase == AgentMessage.PayloadOneofCase.CommandResult
                && m.CommandResult.CommandId == message.ExecuteCommand.CommandId)
            .Select(m => m.CommandResult).ToList();

        Assert.True(final.TotalChunks > 1);
        // Indices must run 0 to TotalChunks − 1 in arrival order, with none missing or repeated.
        Assert.Equal(Enumerable.Range(0, final.TotalChunks), chunks.Select(c => c.ChunkIndex));
        // ChunkString gives the last line a newline of its own, hence the extra one.
        var expected = string.Concat(Enumerable.Range(1, 400000).Select(i => $"{i}\n")) + "\n";
        Assert.Equal(expected, string.Concat(chunks.Select(c => c.Stdout)));
    }
}
