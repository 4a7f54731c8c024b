using Case = Athena.Shared.Grpc.AgentMessage.PayloadOneofCase;

namespace Taltedex.Agent.Tests;

public class WindowsServicesTests
{
    [Fact]
    public async Task Each_services_request_is_answered_with_its_response_and_the_platform_error()
    {
        await using var h = await AgentHarness.StartAsync();
        // Each field holds a valid action, so any error comes from the platform and not from
        // parsing.
        var recovery = new ServiceRecoveryOptions { FirstFailure = "Restart", SecondFailure = "None", SubsequentFailures = "RunCommand" };

        var responses = await Responses.SendAllAsync(h,
            (new ServerMessage { ServicesGetList = new() }, Case.ServicesList),
            (new ServerMessage { ServicesGetDetails = new() { ServiceName = "svc" } }, Case.ServiceDetails),
            (new ServerMessage { ServicesControl = new() { ServiceName = "svc", Action = "Start" } }, Case.ServicesControlResult),
            (new ServerMessage { ServicesSetStartupType = new() { ServiceName = "svc", StartupType = "Manual" } }, Case.ServicesSetStartupTypeResult),
            (new ServerMessage { ServicesGetRecovery = new() { ServiceName = "svc" } }, Case.ServiceRecovery),
            (new ServerMessage { ServicesSetRecovery = new() { ServiceName = "svc", Options = recovery } }, Case.ServicesSetRecoveryResult));

        Assert.All(responses, r => Assert.False(r.Success));
        // The first three answers fail inside ServiceController and the last three when starting
        // sc.exe. The split depends on the order the requests are listed in.
        Assert.All(responses[..3], r => Assert.StartsWith("ServiceController enables manipulating and accessing Windows services", r.Error));
        Assert.All(responses[3..], r => Assert.StartsWith("Failed to start a process with file path 'sc.exe'", r.Error));
    }

    [Fact]
    public async Task Unknown_action_startup_type_and_recovery_action_are_refused_with_their_messages()
    {
        await using var h = await AgentHarness.StartAsync();
        // Only FirstFailure is invalid, so the error can only come from it.
        var recovery = new ServiceRecoveryOptions { FirstFailure = "Explode", SecondFailure = "None", SubsequentFailures = "None" };

        var responses = await Responses.SendAllAsync(h,
            (new ServerMessage { ServicesControl = new() { ServiceName = "svc", Action = "Explode" } }, Case.ServicesControlResult),
            (new ServerMessage { ServicesSetStartupType = new() { ServiceName = "svc", StartupType = "Sometimes" } }, Case.ServicesSetStartupTypeResult),
            (new ServerMessage { ServicesSetRecovery = new() { ServiceName = "svc", Options = recovery } }, Case.ServicesSetRecoveryResult));

        Assert.All(responses, r => Assert.False(r.Success));
        // The third message is the wording of Enum.Parse, which is how the recovery action name is
        // read.
        Assert.Equal(["Unknown service action: Explode", "Unknown startup type: Sometimes", "Requested value 'Explode' was not found."],
            responses.Select(r => r.Error));
    }
}
