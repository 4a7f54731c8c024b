using Microsoft.Extensions.Logging.Abstractions;
using Taltedex.Agent.Services;
using Case = Athena.Shared.Grpc.AgentMessage.PayloadOneofCase;

namespace Taltedex.Agent.Tests;

public class RegistryTests
{
    [Fact]
    public async Task Each_registry_request_is_answered_with_its_response_and_the_platform_error()
    {
        await using var h = await AgentHarness.StartAsync();
        var key = new RegistryKeyRequest { HiveName = "HKLM", KeyPath = "SOFTWARE" };

        // Each request is paired with the response case it must be answered with, so a reply of
        // the wrong kind fails the test.
        var responses = await Responses.SendAllAsync(h,
            (new ServerMessage { RegistryGetSubkeys = key }, Case.RegistrySubkeys),
            (new ServerMessage { RegistryGetValues = key }, Case.RegistryValues),
            (new ServerMessage { RegistrySetValue = new() { HiveName = "HKLM", KeyPath = "SOFTWARE", ValueName = "v", ValueType = "REG_SZ", ValueData = "d" } }, Case.RegistrySetValueResult),
            (new ServerMessage { RegistryDeleteValue = new() { HiveName = "HKLM", KeyPath = "SOFTWARE", ValueName = "v" } }, Case.RegistryDeleteValueResult),
            (new ServerMessage { RegistryCreateKey = key }, Case.RegistryCreateKeyResult),
            (new ServerMessage { RegistryDeleteKey = new() { HiveName = "HKLM", KeyPath = "SOFTWARE", Recursive = true } }, Case.RegistryDeleteKeyResult),
            (new ServerMessage { RegistryExportKey = new() { HiveName = "HKLM", KeyPath = "SOFTWARE", IncludeSubkeys = true } }, Case.RegistryExport),
            (new ServerMessage { RegistrySearch = new() { HiveName = "HKLM", SearchTerm = "x" } }, Case.RegistrySearchResult));

        // Off Windows the Registry class has no hive keys, so RegistryService refuses every hive.
        Assert.All(responses, r => { Assert.False(r.Success); Assert.Equal("Unknown registry hive: HKLM", r.Error); });
    }

    [Fact]
    public async Task An_unknown_hive_is_refused_by_every_operation()
    {
        // This is built without the harness, since these calls need no agent or connection.
        var registry = new RegistryService(NullLogger<RegistryService>.Instance);

        // All eight operations are listed, so any operation that skips the hive check fails here.
        RegistryOperationResult[] results =
        [
            await registry.GetSubKeysAsync("HKXX", "a"), await registry.GetValuesAsync("HKXX", "a"),
            await registry.SetValueAsync("HKXX", "a", "v", "REG_SZ", "d"), await registry.DeleteValueAsync("HKXX", "a", "v"),
            await registry.CreateKeyAsync("HKXX", "a"), await registry.DeleteKeyAsync("HKXX", "a", false),
            await registry.ExportKeyAsync("HKXX", "a", false), await registry.SearchAsync("HKXX", "a", "x", 0)
        ];

        Assert.All(results, r => { Assert.False(r.Success); Assert.Equal("Unknown registry hive: HKXX", r.Error); });
    }
}
