using System.Text.Json;

namespace Taltedex.Agent.Tests;

public class InventoryTests
{
    private static bool IsAgentInfo(AgentMessage m)
        => m.PayloadCase == AgentMessage.PayloadOneofCase.InventoryData && m.InventoryData.Module == "agentInfo";

    [Fact]
    public async Task RefreshInventory_streams_the_modules_this_machine_serves_with_real_values()
    {
        await using var h = await AgentHarness.StartAsync();
        // The connect sends the first agentInfo. Waiting for it here means a count of two can only
        // come from the refresh.
        await h.WaitForAsync(IsAgentInfo);

        var refresh = new ServerMessage { RefreshInventory = new RefreshInventoryRequest() };
        var ack = await h.SendAndWaitAsync(refresh, m => m.Acknowledge?.RequestId == refresh.MessageId);
        await h.WaitForAsync(_ => h.Server.ReceivedMessages.Count(IsAgentInfo) == 2);

        // Only messages after the ack belong to the refresh. ToDictionary throws if a module shows
        // up twice in that stretch.
        var modules = h.Server.ReceivedMessages.SkipWhile(m => m != ack)
            .Where(m => m.PayloadCase == AgentMessage.PayloadOneofCase.InventoryData)
            .ToDictionary(m => m.InventoryData.Module, m => JsonDocument.Parse(m.InventoryData.JsonData).RootElement);
        Assert.Equal(Environment.MachineName, modules["agentInfo"].GetProperty("hostname").GetString());
        // Machine and user variables live in the registry, so here the module arrives empty.
        Assert.Equal(JsonValueKind.Array, modules["environment"].ValueKind);
        Assert.NotEmpty(modules["network"].GetProperty("ifaces").EnumerateArray());
        Assert.True(modules["metrics"].TryGetProperty("memoryUsagePercent", out _));
    }

    [Fact]
    public async Task Periodic_inventory_repeats_and_is_skipped_while_a_command_runs()
    {
        await using var h = await AgentHarness.StartAsync(new Dictionary<string, string?> { ["Agent:StatusUpdateIntervalSeconds"] = "1" });
        await h.WaitForAsync(_ => h.Server.ReceivedMessages.Count(IsAgentInfo) >= 2);

        var command = new ServerMessage { ExecuteCommand = new ExecuteCommandRequest { CommandId = "c1", CommandType = CommandType.Shell, Command = "sleep 4" } };
        await h.SendAndWaitAsync(command, m => m.Acknowledge?.RequestId == command.MessageId);
        // This is half a second into the four-second sleep, so the count is taken while the
        // command still runs.
        await Task.Delay(500);
        var duringCommand = h.Server.ReceivedMessages.Count(IsAgentInfo);
        await h.WaitForAsync(m => m.CommandResult?.CommandId == "c1");

        Assert.Equal(duringCommand, h.Server.ReceivedMessages.Count(IsAgentInfo));
        // Periodic inventory starts again once the command has finished.
        await h.WaitForAsync(_ => h.Server.ReceivedMessages.Count(IsAgentInfo) > duringCommand);
    }
}
