using Microsoft.Extensions.Hosting;
using TaltedexServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Taltedex.Agent.Tests;

/// <summary>
/// The stand-in server on a loopback port and the agent's real host connected to it, with its
/// data and logs in a temporary folder.
/// </summary>
public sealed class AgentHarness : IAsyncDisposable
{
    public const string Token = "test-token";
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private bool _agentRunning;

    public StandInServer Server { get; private set; } = null!;
    public IHost Host { get; private set; } = null!;
    public string DataPath { get; } = Directory.CreateTempSubdirectory("taltedex-test-").FullName;
    public string ServerDataPath => Path.Combine(DataPath, "Servers", "primary");

    /// <summary>
    /// Starts both; unless waitConnected is false, returns once the agent's first heartbeat arrived.
    /// </summary>
    public static async Task<AgentHarness> StartAsync(IDictionary<string, string?>? extraSettings = null, bool waitConnected = true)
    {
        var harness = new AgentHarness();
        // Port 0 asks for any free loopback port, so the agent settings take the real address from
        // Server.Url.
        harness.Server = await StandInServer.StartAsync("https://127.0.0.1:0", Token, TextWriter.Null);
        await harness.StartAgentAsync(extraSettings);
        if (waitConnected)
            await harness.WaitForAsync(m => m.PayloadCase == AgentMessage.PayloadOneofCase.Heartbeat);
        return harness;
    }

    public async Task StartAgentAsync(IDictionary<string, string?>? extraSettings = null)
    {
        // The Serilog key points WriteTo entry 1's file at the temporary Logs folder, the path
        // AgentLogsTests reads back.
        var settings = new Dictionary<string, string?>
        {
            ["Agent:DataPath"] = DataPath,
            ["Agent:Servers:0:Name"] = "primary",
            ["Agent:Servers:0:Url"] = Server.Url,
            ["Agent:Servers:0:RegistrationToken"] = Token,
            ["Agent:Servers:0:Enabled"] = "true",
            ["Agent:ValidateServerCertificate"] = "true",
            ["Agent:StatusUpdateIntervalSeconds"] = "3600",
            ["Agent:ReconnectDelaySeconds"] = "1",
            ["Agent:ConnectionTimeoutSeconds"] = "10",
            ["Serilog:WriteTo:1:Args:configure:0:Args:path"] = Path.Combine(DataPath, "Logs", "taltedex-.log"),
        };
        // Extra settings replace defaults key by key, and a null value is kept as null rather than
        // dropped.
        foreach (var (key, value) in extraSettings ?? new Dictionary<string, string?>())
            settings[key] = value;
        Host = Program.CreateHost([], settings);
        await Host.StartAsync();
        // Set only once StartAsync has returned, so StopAgentAsync never stops a host that did not
        // start.
        _agentRunning = true;
    }

    public Task<AgentMessage> WaitForAsync(Func<AgentMessage, bool> predicate, TimeSpan? timeout = null)
        => Server.WaitForAsync(predicate, timeout ?? DefaultTimeout);

    /// <summary>
    /// Sends the message (its MessageId filled in first) and waits for the first matching reply.
    /// </summary>
    public async Task<AgentMessage> SendAndWaitAsync(ServerMessage message, Func<AgentMessage, bool> predicate, TimeSpan? timeout = null)
    {
        // A caller's own MessageId is kept, so a predicate built from it still matches the reply.
        if (string.IsNullOrEmpty(message.MessageId))
            message.MessageId = Guid.NewGuid().ToString();
        await Server.SendAsync(message);
        return await WaitForAsync(predicate, timeout);
    }

    public async Task StopAgentAsync()
    {
        if (!_agentRunning)
            return;
        // Cleared before stopping, so a test's own stop followed by DisposeAsync stops the host
        // only once.
        _agentRunning = false;
        await Host.StopAsync();
        Host.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAgentAsync();
        await Server.DisposeAsync();
        // ExitCode is process-wide and the no-valid-server test leaves it at 1, so it is reset for
        // the tests that follow.
        Environment.ExitCode = 0;
        try
        {
            // A file still held open fails the delete with IOException; the temporary folder is
            // then left behind.
            Directory.Delete(DataPath, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
