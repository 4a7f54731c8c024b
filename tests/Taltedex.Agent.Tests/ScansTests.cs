namespace Taltedex.Agent.Tests;

public class ScansTests
{
    /// <summary>
    /// Every scan runs under the shell. intervalSeconds only matters for the Interval trigger.
    /// </summary>
    private static ScanDefinition Scan(string id, ScanTrigger trigger, string script, int intervalSeconds = 0)
        => new() { Id = id, Name = id, Script = script, Interpreter = CommandType.Shell, Trigger = trigger, IntervalSeconds = intervalSeconds };

    private static async Task PushAsync(AgentHarness h, params ScanDefinition[] definitions)
    {
        var push = new ServerMessage { PushScanDefinitions = new PushScanDefinitionsRequest { Definitions = { definitions } } };
        // The ack is matched by request id, because other messages may arrive in between.
        var ack = await h.SendAndWaitAsync(push,
            m => m.PayloadCase == AgentMessage.PayloadOneofCase.Acknowledge && m.Acknowledge.RequestId == push.MessageId);
        Assert.True(ack.Acknowledge.Success);
    }

    private static Task<AgentMessage> TriggerAsync(AgentHarness h, string id)
    {
        var trigger = new ServerMessage { TriggerScan = new TriggerScanRequest { ScanDefinitionId = id } };
        return h.SendAndWaitAsync(trigger,
            m => m.PayloadCase == AgentMessage.PayloadOneofCase.ScanResults && m.ScanResults.RequestId == trigger.MessageId);
    }

    private static Func<AgentMessage, bool> ResultsOf(string id)
        => m => m.PayloadCase == AgentMessage.PayloadOneofCase.ScanResults && m.ScanResults.ScanDefinitionId == id;

    [Fact]
    public async Task Pushed_definitions_survive_a_restart_and_a_trigger_returns_the_script_output()
    {
        await using var h = await AgentHarness.StartAsync();
        await PushAsync(h, Scan("disk", ScanTrigger.OnRequest, "echo scanned"));
        // Definitions are written under ServerDataPath. That file is what carries them across the
        // restart.
        Assert.True(File.Exists(Path.Combine(h.ServerDataPath, "scan-definitions.json")));

        await h.StopAgentAsync();
        await h.StartAgentAsync();
        // Each connect asks for the definitions; the second ask means the agent is back.
        await h.WaitForAsync(_ => h.Server.ReceivedMessages.Count(m => m.PayloadCase == AgentMessage.PayloadOneofCase.ScanDefinitionsRequest) == 2);

        var results = (await TriggerAsync(h, "disk")).ScanResults;
        Assert.True(results.Success, results.Error);
        Assert.Equal("disk", results.Name);
        // Output is passed on as written, with the newline echo adds.
        Assert.Equal("scanned\n", results.Output);
    }

    [Fact]
    public async Task Unknown_id_and_failing_script_come_back_as_errors()
    {
        await using var h = await AgentHarness.StartAsync();
        await PushAsync(h, Scan("fails", ScanTrigger.OnRequest, "echo broken >&2; exit 3"));

        var unknown = (await TriggerAsync(h, "missing")).ScanResults;
        Assert.False(unknown.Success);
        Assert.Contains("missing", unknown.Error);

        var failed = (await TriggerAsync(h, "fails")).ScanResults;
        Assert.False(failed.Success);
        // A non-zero exit code comes back as is, and what the script wrote to stderr appears in
        // Error.
        Assert.Equal(3, failed.ExitCode);
        Assert.Contains("broken", failed.Error);
    }

    [Fact]
    public async Task Interval_scans_run_when_due_and_keep_reporting()
    {
        // The heartbeat interval is cut to one second so the one-second scan can report three
        // times within the wait.
        await using var h = await AgentHarness.StartAsync(new Dictionary<string, string?> { ["Agent:HeartbeatIntervalSeconds"] = "1" });
        await PushAsync(h, Scan("often", ScanTrigger.Interval, "echo often", 1), Scan("rarely", ScanTrigger.Interval, "echo rarely", 3600));

        await h.WaitForAsync(m => h.Server.ReceivedMessages.Count(ResultsOf("often")) >= 3);
        // The hourly scan ran once after the push and is not due again during the test.
        Assert.Single(h.Server.ReceivedMessages.Where(ResultsOf("rarely")));
    }

    [Fact]
    public async Task Inventory_scans_run_after_periodic_inventory_only()
    {
        // A one-second status interval makes periodic inventory run soon enough for the wait.
        await using var h = await AgentHarness.StartAsync(new Dictionary<string, string?> { ["Agent:StatusUpdateIntervalSeconds"] = "1" });
        await PushAsync(h, Scan("inv", ScanTrigger.Inventory, "echo inventoried"), Scan("manual", ScanTrigger.OnRequest, "echo manual"));

        var results = (await h.WaitForAsync(ResultsOf("inv"))).ScanResults;
        Assert.Equal("inventoried\n", results.Output);
        // An OnRequest scan never runs unless it is triggered.
        Assert.Empty(h.Server.ReceivedMessages.Where(ResultsOf("manual")));
    }
}
