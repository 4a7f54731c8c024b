using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaltedexCLI.Tests;

/// <summary>
/// One run per command, through the app as Program configures it.
/// </summary>
public class CommandTests : CliTestBase
{
    [Fact]
    public void Status_ClassifiesEachServer()
    {
        // Each server is named after the status it is set up to show. All are enabled except
        // "off".
        WriteSettings(("off", false), ("new", true), ("pending", true), ("expired", true),
            ("idle", true), ("live", true), ("slow", true), ("stale", true));
        // A state file with a null AgentId stands for a request that has not yet been granted.
        WriteState("pending", new { AgentId = (Guid?)null });
        WriteState("expired", new { AgentId = Guid.NewGuid() });
        // This certificate expired a day ago even though the server has an AgentId.
        WriteCertificates(ServerPath("expired"), DateTimeOffset.Now.AddDays(-1));
        // No LastHeartbeat is written for this one.
        WriteState("idle", new { AgentId = Guid.NewGuid() });
        // camelCase here shows state.json is read ignoring case.
        WriteState("live", new { AgentId = Guid.NewGuid(), LastHeartbeat = DateTime.Now }, JsonSerializerOptions.Web);
        // Heartbeats of now, three minutes ago and ten minutes ago fall into three different age
        // bands.
        WriteState("slow", new { AgentId = Guid.NewGuid(), LastHeartbeat = DateTime.Now.AddMinutes(-3) });
        WriteState("stale", new { AgentId = Guid.NewGuid(), LastHeartbeat = DateTime.Now.AddMinutes(-10) });

        var table = Run("status");
        Assert.Equal(0, table.Code);
        Assert.Contains("Not Running", table.Output);
        // With no agent running, every server that has an AgentId and a valid certificate shows
        // Offline, whatever its heartbeat.
        Assert.Equal(["Disabled", "Not Registered", "Pending", "Cert Expired", "Offline", "Offline", "Offline", "Offline"], Statuses());

        // Once an agent runs, the heartbeat age decides among Registered, Connected, Degraded and
        // Stale.
        StartFakeAgent();
        Assert.Equal(["Disabled", "Not Registered", "Pending", "Cert Expired", "Registered", "Connected", "Degraded", "Stale"], Statuses());
    }

    private static string[] Statuses() =>
        JsonNode.Parse(Run("status", "--json").Output)!["servers"]!.AsArray().Select(s => (string)s!["status"]!).ToArray();

    [Fact]
    public void Completion_PrintsScriptOrRejectsShell()
    {
        Assert.Contains("complete -F", Run("completion", "bash").Output);
        var unknown = Run("completion", "fish");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("Unknown shell: fish", unknown.Output);

        // eval "$(TaltedexCLI completion zsh)" reads it through a pipe: no line may be broken, and
        // the function is bound, not run.
        var zsh = RunAtWidth(80, "completion", "zsh").Output;
        Assert.Equal(Run("completion", "zsh").Output, zsh);
        Assert.EndsWith("compdef _hermescli TaltedexCLI hermescli", zsh.TrimEnd());
    }

    [Fact]
    public void ConfigShow_ReadsFileInCurrentDirectoryOrSaysNotFound()
    {
        var shown = Run("config", "show");
        Assert.Contains(Path.Combine(Root, "appsettings.json"), shown.Output);
        // The masked form keeps the first five and last five characters of "token-0123456789".
        Assert.Contains("token...56789", shown.Output);
        var json = Run("config", "show", "--json").Output;
        Assert.Contains("token...56789", json);
        // The --json output must mask the token as well, never show it in full.
        Assert.DoesNotContain("token-0123456789", json);

        // This is a relative path, so it deletes the file in the current directory that config
        // show reads.
        File.Delete("appsettings.json");
        var missing = Run("config", "show");
        Assert.Equal(1, missing.Code);
        Assert.Contains("appsettings.json not found", missing.Output);
    }

    [Fact]
    public void JsonOutput_KeepsLongLinesWholeThroughAPipe()
    {
        // The path is longer than 80 characters and has spaces, which would get wrapped if the
        // output were wrapped.
        Run("config", "set", "DataPath", Path.Combine(Root, "agent data for the site in the east region"));
        // Parse throws if a line break was inserted inside the JSON.
        JsonNode.Parse(RunAtWidth(80, "config", "show", "--json").Output);
        JsonNode.Parse(RunAtWidth(80, "debug", "paths", "--json").Output);
    }

    [Fact]
    public void ConfigSet_WritesValueOrRejectsKey()
    {
        Assert.Equal(0, Run("config", "set", "HeartbeatIntervalSeconds", "45").Code);
        Assert.Contains("HeartbeatIntervalSeconds = 45", Run("config", "get", "HeartbeatIntervalSeconds").Output);
        var invalid = Run("config", "set", "Bogus", "1");
        Assert.Equal(1, invalid.Code);
        Assert.Contains("Invalid key 'Bogus'", invalid.Output);
    }

    [Fact]
    public void ConfigReset_RestoresDefaults()
    {
        Run("config", "set", "HeartbeatIntervalSeconds", "45");
        var reset = Run("config", "reset", "--force");
        Assert.Equal(0, reset.Code);
        // 30 is the default that reset brings back.
        Assert.Contains("HeartbeatIntervalSeconds = 30", Run("config", "get", "HeartbeatIntervalSeconds").Output);
    }

    [Fact]
    public void ConfigInit_WritesDefaultsWherePathSays()
    {
        var target = Path.Combine(Root, "new", "appsettings.json");
        Assert.Equal(0, Run("config", "init", "--path", target).Code);
        // init writes exactly the default settings text.
        Assert.Equal(TaltedexCLI.Services.ConfigService.GetDefaultAppSettings(), File.ReadAllText(target));
        Assert.Contains("\"ValidateServerCertificate\": true", File.ReadAllText(target));
    }

    [Fact]
    public void ConfigListAndGet_ShowValuesOrMissingKey()
    {
        var list = Run("config", "list");
        Assert.Contains("ConnectionTimeoutSeconds", list.Output);
        Assert.Contains("https://primary:8444", list.Output);
        var missing = Run("config", "get", "Nope");
        Assert.Equal(1, missing.Code);
        Assert.Contains("Key 'Nope' not found", missing.Output);
    }

    [Fact]
    public void ConfigServerMethods_AddDisableEnableRemove()
    {
        Assert.Equal(0, Run("config", "add-server", "backup", "https://backup:8444").Code);
        Assert.Equal(0, Run("config", "disable", "backup").Code);
        Assert.Matches(@"backup\s+│ https://backup:8444\s+│ No", Run("config", "servers").Output);
        Assert.Equal(0, Run("config", "enable", "backup").Code);
        Assert.Equal(0, Run("config", "remove-server", "backup").Code);
        // The one server left is the primary from the settings.
        Assert.Contains("1 server(s) configured", Run("config", "servers").Output);
        // Removing a server a second time reports it missing.
        Assert.Contains("Server 'backup' not found", Run("config", "remove-server", "backup").Output);
    }

    [Fact]
    public void ConfigLogMethods_SetShowAndRemove()
    {
        Assert.Equal(0, Run("config", "log-level", "Warning").Code);
        Assert.Equal(0, Run("config", "log-override", "Taltedex.Agent.Communication", "Verbose").Code);
        var shown = Run("config", "log-level").Output;
        Assert.Contains("Current log level: Warning", shown);
        Assert.Contains("Taltedex.Agent.Communication: Verbose", shown);
        // An unknown log level is refused with exit code 1.
        Assert.Equal(1, Run("config", "log-level", "Loud").Code);

        Assert.Equal(0, Run("config", "log-override", "Taltedex.Agent.Communication", "--remove").Code);
        Assert.DoesNotContain("Communication", Run("config", "log-level").Output);
    }

    [Fact]
    public void InfoAgent_ShowsServersAndProcess()
    {
        WriteState("primary", new { AgentId = Guid.NewGuid(), RegisteredAt = DateTime.Now });
        WriteCertificates(ServerPath("primary"), DateTimeOffset.Now.AddDays(90));
        StartFakeAgent();
        var output = Run("info", "agent").Output;
        Assert.Matches(@"Is Running\s+│ Yes", output);
        Assert.Contains("Valid (expires", output);
        Assert.Contains("Process ID", output);
    }

    [Fact]
    public void InfoCert_ShowsEachCertificateOrNone()
    {
        var none = Run("info", "cert");
        Assert.Equal(1, none.Code);
        Assert.Contains("No certificates found.", none.Output);

        // A certificate in the DataPath root is shown as legacy, and the per-server one sits under
        // Servers/primary.
        WriteCertificates(DataPath, DateTimeOffset.Now.AddDays(5));
        WriteCertificates(ServerPath("primary"), DateTimeOffset.Now.AddDays(90));
        var output = Run("info", "cert").Output;
        Assert.Contains("Agent Certificate (legacy)", output);
        Assert.Contains("CA Certificate", output);
        Assert.Contains(Path.Combine(DataPath, "ca.crt"), output);
        // Five days ahead shows 4 because whole days are counted and a moment has already passed.
        // The same applies to 90 showing 89.
        Assert.Matches(@"Days Until Expiry\s+│ 4 ", output);
        Assert.Matches(@"Days Until Expiry\s+│ 89 ", output);
        Assert.Matches(@"Has Private Key\s+│ Yes", output);
    }

    [Fact]
    public void InfoState_ShowsFirstServerStateOrWhereItIsExpected()
    {
        var missing = Run("info", "state");
        Assert.Equal(1, missing.Code);
        // The state is expected under Servers, in the first configured server's folder.
        Assert.Contains(Path.Combine(DataPath, "Servers", "primary", "state.json"), missing.Output);

        var id = Guid.NewGuid();
        // ServerConfig values are shown exactly as stored. The brackets in Tags are escaped in the
        // regex below.
        WriteState("primary", new { AgentId = id, ServerConfig = new Dictionary<string, string> { ["HeartbeatIntervalSeconds"] = "15", ["Tags"] = "[lab]" } });
        var output = Run("info", "state").Output;
        Assert.Contains(id.ToString(), output);
        Assert.Matches(@"HeartbeatIntervalSeconds\s+│ 15", output);
        Assert.Matches(@"Tags\s+│ \[lab\]", output);
    }

    [Fact]
    public void InfoSystem_ListsMachine() =>
        Assert.Contains(Environment.MachineName, Run("info", "system").Output);

    [Fact]
    public void DebugService_ReportsPlatformRefusalOffWindows()
    {
        var result = Run("debug", "service");
        Assert.Equal(1, result.Code);
        Assert.Contains("only available on Windows", result.Output);
    }

    [Fact]
    public void DebugLogs_ShowsNewestFileFiltered()
    {
        var logs = Directory.CreateDirectory(Path.Combine(DataPath, "Logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "taltedex-20250101.log"), "old [ERR] Worker: stale\n");
        // The older file gets an earlier write time, so taltedex-20250102.log is the newest.
        File.SetLastWriteTime(Path.Combine(logs, "taltedex-20250101.log"), DateTime.Now.AddDays(-1));
        File.WriteAllLines(Path.Combine(logs, "taltedex-20250102.log"),
        [
            "2025-01-02 10:00:00.000 +00:00 [INF] Taltedex.Agent.Worker: started",
            "2025-01-02 10:00:01.000 +00:00 [ERR] Taltedex.Agent.Worker: connect failed",
        ]);

        var output = Run("debug", "logs", "--errors").Output;
        Assert.Contains("taltedex-20250102.log", output);
        Assert.Contains("connect failed", output);
        Assert.DoesNotContain("started", output);
        // "stale" is an ERR line in the older file, so its absence shows that only the newest file
        // is read.
        Assert.DoesNotContain("stale", output);
    }

    [Fact]
    public void DebugPaths_SaysWhichExist()
    {
        WriteState("primary", new { AgentId = Guid.NewGuid() });
        var output = Run("debug", "paths").Output;
        Assert.Matches(@"State File\s+│ \S+state\.json\s+│ Yes", output);
        // No Logs folder is created in this test, so it is reported as missing.
        Assert.Matches(@"Logs Directory\s+│ \S+\s+│ No", output);
    }
}
