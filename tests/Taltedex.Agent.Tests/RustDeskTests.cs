using Taltedex.Agent.Services;

namespace Taltedex.Agent.Tests;

public class RustDeskTests
{
    // A RustDesk folder under the current directory here, as Program Files is empty on Linux.
    private static readonly string InstallFolder = Path.GetFullPath(RustDeskService.InstallPath);

    private static bool IsConfigRequest(AgentMessage m) => m.PayloadCase == AgentMessage.PayloadOneofCase.RustdeskConfigRequest;

    private static Func<AgentMessage, bool> ResultOf(ServerMessage message)
        => m => m.PayloadCase == AgentMessage.PayloadOneofCase.RustdeskResult && m.RustdeskResult.RequestId == message.MessageId;

    /// <summary>
    /// All tests share one install folder under the current directory. It is cleared before and
    /// after each test so an earlier run cannot make RustDesk look installed.
    /// </summary>
    private static void RemoveStandIn()
    {
        if (Directory.Exists(InstallFolder))
            Directory.Delete(InstallFolder, recursive: true);
    }

    [Fact]
    public async Task Config_request_response_update_and_password_reach_RustDesk_and_succeed()
    {
        RemoveStandIn();
        var root = AppContext.BaseDirectory;
        // This walks up from the test output folder to the folder holding Taltedex.slnx, where the
        // stubs folder is kept.
        while (!File.Exists(Path.Combine(root, "Taltedex.slnx")))
            root = Path.GetDirectoryName(root)!;
        Directory.CreateDirectory(InstallFolder);
        File.Copy(Path.Combine(root, "stubs", "rustdesk", "rustdesk.exe"), Path.Combine(InstallFolder, "rustdesk.exe"));
        try
        {
            await using var h = await AgentHarness.StartAsync();
            // The agent only asks for its config once it finds rustdesk.exe in the install folder.
            await h.WaitForAsync(IsConfigRequest);

            var response = new ServerMessage { RustdeskConfigResponse = new RustDeskConfigResponse
                { Success = true, Settings = { ["custom-rendezvous-server"] = "rd.example" }, Password = "first" } };
            var update = new ServerMessage { RustdeskConfigUpdate = new RustDeskConfigUpdateRequest { Settings = { ["relay-server"] = "relay.example" } } };
            var password = new ServerMessage { SetRustDeskPassword = new SetRustDeskPasswordRequest { Password = "second one" } };
            foreach (var message in new[] { response, update, password })
            {
                var result = (await h.SendAndWaitAsync(message, ResultOf(message))).RustdeskResult;
                Assert.True(result.Success, result.Error);
            }
            // The id line is dropped because none of these requests sets it. The rest is sorted so
            // the order of writes does not matter.
            var state = File.ReadAllLines(Path.Combine(InstallFolder, "stand-in-state.txt")).Where(l => !l.StartsWith("id="));
            Assert.Equal(["option.custom-rendezvous-server=rd.example", "option.relay-server=relay.example", "password=second one"], state.Order());

            // Configured now, so a restarted agent does not ask again.
            var before = h.Server.ReceivedMessages.ToHashSet();
            await h.StopAgentAsync();
            await h.StartAgentAsync();
            // Three quiet seconds after the restart count as proof that no config request follows.
            await Assert.ThrowsAsync<TimeoutException>(() => h.WaitForAsync(m => IsConfigRequest(m) && !before.Contains(m), TimeSpan.FromSeconds(3)));
        }
        finally
        {
            RemoveStandIn();
        }
    }

    /// <summary>
    /// One request of each kind. Every one must be refused when rustdesk.exe is absent.
    /// </summary>
    public static TheoryData<ServerMessage> Requests => new()
    {
        new ServerMessage { SetRustDeskPassword = new SetRustDeskPasswordRequest { Password = "x" } },
        new ServerMessage { RustdeskConfigUpdate = new RustDeskConfigUpdateRequest() },
        new ServerMessage { RustdeskConfigResponse = new RustDeskConfigResponse { Success = true } },
    };

    [Theory]
    [MemberData(nameof(Requests))]
    public async Task Without_RustDesk_requests_answer_not_installed_and_no_config_is_requested(ServerMessage request)
    {
        RemoveStandIn();
        await using var h = await AgentHarness.StartAsync();

        var result = (await h.SendAndWaitAsync(request, ResultOf(request))).RustdeskResult;

        Assert.False(result.Success);
        Assert.Equal("RustDesk is not installed", result.Error);
        Assert.DoesNotContain(h.Server.ReceivedMessages, IsConfigRequest);
    }
}
