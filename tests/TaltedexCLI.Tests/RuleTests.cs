using TaltedexCLI.Services;

namespace TaltedexCLI.Tests;

/// <summary>
/// The rules the commands rest on: ConfigService's checks and the method-command argument mapping.
/// </summary>
public class RuleTests : CliTestBase
{
    [Fact]
    public void SetValue_ChecksKeyCaseAndValueType()
    {
        // Key lookup is case-sensitive: the lowercase spelling must be refused.
        Assert.Throws<ArgumentException>(() => ConfigService.SetValue("heartbeatintervalseconds", "10"));
        Assert.Throws<ArgumentException>(() => ConfigService.SetValue("HeartbeatIntervalSeconds", "ten"));
        Assert.Throws<ArgumentException>(() => ConfigService.SetValue("ValidateServerCertificate", "yes"));

        ConfigService.SetValue("ValidateServerCertificate", "true");
        // DataPath is stored as given; "%TEMP%" must read back unexpanded.
        ConfigService.SetValue("DataPath", "%TEMP%");
        // ReadValue returns the typed value, so a boolean setting compares to true, not "true".
        Assert.Equal(true, ConfigService.ReadValue("ValidateServerCertificate"));
        Assert.Equal("%TEMP%", ConfigService.ReadValue("DataPath"));
    }

    [Fact]
    public void AddServer_ChecksNameAndUrl()
    {
        foreach (var name in new[] { " ", "a/b", "..", new string('x', 51), "PRIMARY" })
        {
            Assert.Throws<ArgumentException>(() => ConfigService.AddServer(name, "https://x:8444"));
        }

        Assert.Throws<ArgumentException>(() => ConfigService.AddServer("backup", "not a url"));
        // Refused adds must store nothing, so the list still holds exactly one server.
        Assert.Single(ConfigService.ReadServers());
    }

    [Fact]
    public void MethodCommands_MapArgumentsInOrder()
    {
        var missing = Run("config", "add-server", "backup");
        Assert.Equal(1, missing.Code);
        Assert.Contains("Server URL is required.", missing.Output);

        // Surplus positional arguments fail with exit code 1 rather than being ignored.
        var extra = Run("config", "get", "DataPath", "more");
        Assert.Equal(1, extra.Code);
        Assert.Contains("Too many arguments: more", extra.Output);

        var help = Run("config", "add-server", "--help").Output;
        Assert.Contains("Add a new server to the round-robin list", help);
        Assert.Contains("<url>  Server URL including port", help);
    }
}
