using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Taltedex.Agent.Configuration;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Tests;

public class ConnectionTests
{
    /// <summary>
    /// state.json sits in the server's own folder, Servers/primary, under the data path.
    /// </summary>
    private static AgentState ReadState(AgentHarness h)
        => JsonSerializer.Deserialize<AgentState>(File.ReadAllText(Path.Combine(h.ServerDataPath, "state.json")))!;

    private static Func<AgentMessage, bool> AckOf(ServerMessage message)
        => m => m.PayloadCase == AgentMessage.PayloadOneofCase.Acknowledge && m.Acknowledge.RequestId == message.MessageId;

    [Fact]
    public async Task Registers_connects_and_heartbeats_with_its_identity()
    {
        await using var h = await AgentHarness.StartAsync();

        var heartbeat = await h.WaitForAsync(m => m.PayloadCase == AgentMessage.PayloadOneofCase.Heartbeat);
        var state = ReadState(h);
        // Exactly one registration reached the server, and its id is the one the agent stored.
        Assert.Equal(h.Server.RegisteredAgentIds.Single(), state.AgentId.ToString());
        Assert.Equal(state.AgentId.ToString(), heartbeat.Heartbeat.AgentId);
        Assert.Contains("cpuUsagePercent", heartbeat.Heartbeat.MetricsJson);
        Assert.NotNull(state.LastHeartbeat);
        // The issued certificate must stay valid for more than 30 days from now.
        Assert.True(state.CertificateExpiresAt > DateTime.Now.AddDays(30));
        Assert.True(File.Exists(Path.Combine(h.ServerDataPath, "agent.pfx")));
    }

    [Fact]
    public async Task Ping_is_answered_with_the_echoed_server_timestamp()
    {
        await using var h = await AgentHarness.StartAsync();

        var pong = await h.SendAndWaitAsync(new ServerMessage { Ping = new PingRequest { ServerTimestamp = 12345 } },
            m => m.PayloadCase == AgentMessage.PayloadOneofCase.Pong);

        // The server timestamp comes back unchanged; the agent adds its own.
        Assert.Equal(12345, pong.Pong.ServerTimestamp);
        Assert.True(pong.Pong.AgentTimestamp > 0);
    }

    [Fact]
    public async Task Control_messages_are_applied_and_acknowledged()
    {
        await using var h = await AgentHarness.StartAsync();

        var config = new ServerMessage { ConfigUpdate = new ConfigUpdateRequest { Settings = { ["HeartbeatIntervalSeconds"] = "15" } } };
        Assert.True((await h.SendAndWaitAsync(config, AckOf(config))).Acknowledge.Success);
        // The setting is already in state.json when the acknowledgement arrives.
        Assert.Equal("15", ReadState(h).ServerConfig["HeartbeatIntervalSeconds"]);

        var logLevel = new ServerMessage { SetLogLevel = new SetLogLevelRequest { Level = "Warning" } };
        Assert.True((await h.SendAndWaitAsync(logLevel, AckOf(logLevel))).Acknowledge.Success);
        // LevelSwitch is a static shared by the whole process, one reason the tests run one at a
        // time.
        Assert.Equal(Serilog.Events.LogEventLevel.Warning, Program.LevelSwitch.MinimumLevel);

        // Cancelling an unknown id is still acknowledged, but with Success false and the id named
        // in the error.
        var cancel = new ServerMessage { CancelTask = new CancelTaskRequest { TaskId = "no-such-task" } };
        var cancelAck = await h.SendAndWaitAsync(cancel, AckOf(cancel));
        Assert.False(cancelAck.Acknowledge.Success);
        Assert.Contains("no-such-task", cancelAck.Acknowledge.Error);
    }

    [Fact]
    public async Task Certificate_renewal_on_request_reconnects_with_the_new_certificate()
    {
        await using var h = await AgentHarness.StartAsync();
        // Heartbeats are counted before the renewal request, so only later ones raise the count.
        var before = h.Server.ReceivedMessages.Count(m => m.PayloadCase == AgentMessage.PayloadOneofCase.Heartbeat);

        await h.Server.SendAsync(new ServerMessage { RequestCertificateRenewal = new RequestCertificateRenewalRequest { Reason = "test" } });

        // The predicate ignores its message and recounts heartbeats, so it passes at the first
        // message after a new heartbeat.
        await h.WaitForAsync(m => h.Server.ReceivedMessages.Count(x => x.PayloadCase == AgentMessage.PayloadOneofCase.Heartbeat) > before);
        Assert.NotNull(ReadState(h).LastRenewal);
    }

    [Fact]
    public async Task TerminateAgent_acknowledges_deletes_the_server_settings_and_stops()
    {
        await using var h = await AgentHarness.StartAsync();
        // The handler is registered before TerminateAgent is sent, so the stop is observed even if
        // it starts before the acknowledgement is read.
        var stopped = new TaskCompletionSource();
        ((IHostApplicationLifetime)h.Host.Services.GetService(typeof(IHostApplicationLifetime))!).ApplicationStopping.Register(() => stopped.TrySetResult());

        var terminate = new ServerMessage { TerminateAgent = new TerminateAgentRequest { DeleteSettings = true } };
        Assert.True((await h.SendAndWaitAsync(terminate, AckOf(terminate))).Acknowledge.Success);

        // The host must start stopping within 10 s of the acknowledgement.
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(Directory.Exists(h.ServerDataPath));
    }

    [Fact]
    public async Task A_wrong_registration_token_is_refused_logged_and_retried_until_the_attempts_run_out()
    {
        await using var h = await AgentHarness.StartAsync(new Dictionary<string, string?>
        {
            ["Agent:Servers:0:RegistrationToken"] = "wrong",
            ["Agent:MaxReconnectAttempts"] = "2"
        }, waitConnected: false);

        var log = Path.Combine(h.ServerDataPath, "connection.log");
        // Polls for up to 10 s until the agent has given up.
        for (var i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("Giving up")); i++)
            await Task.Delay(100);

        var text = File.ReadAllText(log);
        // Split yields one more piece than matches: "a X b X c" gives three pieces for two
        // refusals, one per attempt.
        Assert.Equal(2, text.Split("Invalid registration token").Length - 1);
        Assert.Contains("Giving up after 2 failed attempts", text);
        Assert.Empty(h.Server.RegisteredAgentIds);
    }

    [Fact]
    public async Task No_valid_server_stops_the_agent_with_exit_code_1()
    {
        // waitConnected is false because an agent with no valid server never sends a heartbeat.
        await using var h = await AgentHarness.StartAsync(new Dictionary<string, string?> { ["Agent:Servers:0:Url"] = "not a url" }, waitConnected: false);
        var lifetime = (IHostApplicationLifetime)h.Host.Services.GetService(typeof(IHostApplicationLifetime))!;

        // A fixed two-second wait; by then the host must have begun stopping with exit code 1,
        // which DisposeAsync resets to 0.
        await Task.Delay(2000);
        Assert.True(lifetime.ApplicationStopping.IsCancellationRequested);
        Assert.Equal(1, Environment.ExitCode);
    }

    [Fact]
    public void Server_entries_are_validated_and_filtered()
    {
        var validator = new ServerConfigValidator(NullLogger<ServerConfigValidator>.Instance);
        ServerEntry Entry(string name, string url = "https://a:1", bool enabled = true) => new() { Name = name, Url = url, Enabled = enabled };

        // Refused in turn: an empty name, "..", a backslash, 51 characters, "PRIMARY" repeating
        // "primary" in another case, a bad URL and a disabled entry. Valid entries keep their
        // order.
        var valid = validator.ValidateAndFilter(new List<ServerEntry>
        {
            Entry("primary"), Entry(""), Entry(".."), Entry("a\\b"), Entry(new string('x', 51)),
            Entry("PRIMARY"), Entry("nourl", "not a url"), Entry("off", enabled: false), Entry("backup")
        }, "appsettings.json");

        Assert.Equal(new[] { "primary", "backup" }, valid.Select(s => s.Name));
        // A null list gives an empty result rather than an exception.
        Assert.Empty(validator.ValidateAndFilter(null!, "appsettings.json"));
    }
}
