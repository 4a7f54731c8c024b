using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Spectre.Console;
using TaltedexCLI.Services;

// The CLI finds appsettings.json in the current directory and writes through AnsiConsole.Console,
// both process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaltedexCLI.Tests;

/// <summary>
/// A temp folder made the current directory, holding appsettings.json (server "primary") and the
/// agent's data folder, and a way to run the CLI exactly as Program configures it.
/// </summary>
public abstract class CliTestBase : IDisposable
{
    private readonly string _previousDirectory = Environment.CurrentDirectory;
    private Process? _fakeAgent;

    protected string Root { get; } = Directory.CreateTempSubdirectory("taltedex-cli-").FullName;
    protected string DataPath => Path.Combine(Root, "data");

    protected CliTestBase()
    {
        Environment.CurrentDirectory = Root;
        WriteSettings(("primary", true));
    }

    protected static (int Code, string Output) Run(params string[] args) => RunAtWidth(250, args);

    /// <summary>Runs the CLI on a console <paramref name="width"/> columns wide; a pipe gets 80.</summary>
    protected static (int Code, string Output) RunAtWidth(int width, params string[] args)
    {
        var writer = new StringWriter();
        var console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Interactive = InteractionSupport.No,
            Out = new AnsiConsoleOutput(writer),
        });
        console.Profile.Width = width;
        // Commands write to AnsiConsole.Console; Spectre's help and errors to the app's console.
        AnsiConsole.Console = console;
        var app = Program.CreateApp();
        app.Configure(config => config.Settings.Console = console);
        var code = app.Run(args);
        return (code, writer.ToString());
    }

    protected void WriteSettings(params (string Name, bool Enabled)[] servers)
    {
        var root = JsonNode.Parse(ConfigService.GetDefaultAppSettings())!;
        root["Agent"]!["DataPath"] = DataPath;
        root["Agent"]!["Servers"] = new JsonArray(servers.Select(s => (JsonNode)new JsonObject
        {
            ["Name"] = s.Name, ["Url"] = $"https://{s.Name}:8444", ["RegistrationToken"] = "token-0123456789", ["Enabled"] = s.Enabled,
        }).ToArray());
        File.WriteAllText(Path.Combine(Root, "appsettings.json"), root.ToJsonString());
    }

    protected string ServerPath(string name) => Directory.CreateDirectory(Path.Combine(DataPath, "Servers", name)).FullName;

    /// <summary>Writes state.json as the agent does: System.Text.Json defaults unless options say otherwise.</summary>
    protected void WriteState(string server, object state, JsonSerializerOptions? options = null) =>
        File.WriteAllText(Path.Combine(ServerPath(server), "state.json"), JsonSerializer.Serialize(state, options));

    /// <summary>Writes agent.pfx (no password, with key) and ca.crt (PEM) into <paramref name="folder"/>.</summary>
    protected static void WriteCertificates(string folder, DateTimeOffset notAfter)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=taltedex-test", key, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(notAfter.AddDays(-30), notAfter);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "agent.pfx"), certificate.Export(X509ContentType.Pkcs12));
        File.WriteAllText(Path.Combine(folder, "ca.crt"), certificate.ExportCertificatePem());
    }

    /// <summary>Starts a copy of sleep named Taltedex.Agent, which the CLI takes for the running agent.</summary>
    protected void StartFakeAgent()
    {
        var program = Path.Combine(Root, "Taltedex.Agent");
        File.Copy("/bin/sleep", program);
        _fakeAgent = Process.Start(program, "60");
    }

    public void Dispose()
    {
        _fakeAgent?.Kill();
        _fakeAgent?.WaitForExit();
        _fakeAgent?.Dispose();
        Environment.CurrentDirectory = _previousDirectory;
        Directory.Delete(Root, true);
    }
}
