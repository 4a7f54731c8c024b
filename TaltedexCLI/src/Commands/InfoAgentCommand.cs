/*
 * Collects agent details and prints them as JSON or as tables: the agent executable's version, the
 * CLI assembly version, host and OS, whether an agent process was found, and each server's
 * registration and certificate state. For each configured server, data from ConfigService,
 * StateService and CertificateService is merged into one anonymous record. These records are built
 * before the output branch, so both views use the same data. Process details appear only in the
 * table view.
 */
namespace TaltedexCLI.Commands;

using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using TaltedexCLI.Services;
using Spectre.Console;
using Spectre.Console.Cli;

/// <summary>
/// Show agent information.
/// </summary>
public class InfoAgentCommand : Command<InfoAgentCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Output as JSON")]
        [CommandOption("--json")]
        public bool Json { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var servers = ConfigService.ReadServers();
        var processInfo = DiagnosticsService.GetAgentProcessInfo();
        var agentVersion = GetAgentVersion();

        // State and certificate info may be null, and null propagation then leaves the derived
        // fields null. In the format strings, "/" is the culture's date separator, not a literal
        // slash.
        var serverStates = servers.Select(server =>
        {
            var state = StateService.ReadServerState(server.Name);
            var certInfo = CertificateService.GetServerCertificateInfo(server.Name);

            return new
            {
                server.Name,
                server.Url,
                server.Enabled,
                AgentId = state?.AgentId?.ToString(),
                RegisteredAt = state?.RegisteredAt?.ToString("yyyy/MM/dd HH:mm:ss"),
                CertificateValid = certInfo != null && !certInfo.IsExpired,
                CertificateExpires = certInfo?.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"),
                DaysUntilExpiry = certInfo?.DaysUntilExpiry
            };
        }).ToList();

        if (settings.Json)
        {
            // The dictionaries spell out camelCase keys by hand, because anonymous-type properties
            // would serialise in PascalCase by default.
            var result = new Dictionary<string, object?>
            {
                ["agentVersion"] = agentVersion ?? "Not found",
                ["cliVersion"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "Unknown",
                ["hostname"] = Environment.MachineName,
                ["os"] = "Windows",
                ["osVersion"] = Environment.OSVersion.VersionString,
                ["isRunning"] = processInfo != null,
                ["servers"] = serverStates.Select(s => new Dictionary<string, object?>
                {
                    ["name"] = s.Name,
                    ["url"] = s.Url,
                    ["enabled"] = s.Enabled,
                    ["agentId"] = s.AgentId,
                    ["registeredAt"] = s.RegisteredAt,
                    ["certificateValid"] = s.CertificateValid,
                    ["certificateExpires"] = s.CertificateExpires,
                    ["daysUntilExpiry"] = s.DaysUntilExpiry
                }).ToList()
            };
            AnsiConsole.Profile.Out.Writer.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }

        AnsiConsole.MarkupLine("[bold]Agent Information[/]");
        AnsiConsole.WriteLine();

        var table = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn("Property")
            .AddColumn("Value");

        // A missing version shows as dim markup here but as plain "Not found" in JSON.
        table.AddRow("Agent Version", agentVersion ?? "[dim]Not found[/]");
        table.AddRow("CLI Version", Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "Unknown");
        table.AddRow("Hostname", Environment.MachineName);
        table.AddRow("OS", "Windows");
        table.AddRow("OS Version", Environment.OSVersion.VersionString);
        table.AddRow("Is Running", processInfo != null ? "[green]Yes[/]" : "[yellow]No[/]");

        AnsiConsole.Write(table);

        // Servers
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]Server Connections[/]");
        AnsiConsole.WriteLine();

        if (servers.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No servers configured.[/] Use [cyan]hermescli config server add[/] to add a server.");
        }
        else
        {
            var serverTable = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("[bold]Name[/]")
                .AddColumn("[bold]URL[/]")
                .AddColumn("[bold]Registered[/]")
                .AddColumn("[bold]Certificate[/]");

            foreach (var s in serverStates)
            {
                // Disabled servers are still listed, prefixed with a dim marker.
                var enabled = s.Enabled ? "" : "[dim](disabled) [/]";
                var registered = s.AgentId != null ? $"[green]Yes[/] [dim]({s.RegisteredAt})[/]" : "[red]No[/]";
                // A valid certificate with 7 or fewer days left shows a yellow warning with the
                // count, such as "(5d)"; with more days left it shows green. An invalid one that
                // still has an expiry date was found but has expired, so it shows red; no
                // certificate at all shows N/A.
                var cert = s.CertificateValid
                    ? s.DaysUntilExpiry <= 7
                        ? $"[yellow]Expires {s.CertificateExpires} ({s.DaysUntilExpiry}d)[/]"
                        : $"[green]Valid[/] [dim](expires {s.CertificateExpires})[/]"
                    : s.CertificateExpires != null ? "[red]Expired[/]" : "[dim]N/A[/]";

                // The server name and URL come from configuration and may contain square brackets,
                // so both are escaped.
                serverTable.AddRow(
                    $"{enabled}{Markup.Escape(s.Name)}",
                    Markup.Escape(s.Url),
                    registered,
                    cert
                );
            }

            AnsiConsole.Write(serverTable);
        }

        // Process info
        if (processInfo != null)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Process Information[/]");

            var procTable = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("Property")
                .AddColumn("Value");

            // Each process entry becomes one row, in the order processInfo enumerates its entries.
            foreach (var (key, value) in processInfo)
            {
                procTable.AddRow(key, value);
            }

            AnsiConsole.Write(procTable);
        }

        return 0;
    }

    /// <summary>
    /// Tries three locations in order: next to the CLI, the default install path, then a fixed
    /// Program Files path. It returns the first existing file's FileVersion, falling back to
    /// ProductVersion. If reading a file throws, the next path is tried. If both version fields are
    /// null, it returns null without trying further paths, and it also returns null when no file
    /// exists.
    /// </summary>
    private static string? GetAgentVersion()
    {
        var commonPaths = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Taltedex.Agent.exe"),
            Path.Combine(PathService.DefaultInstallPath, "Taltedex.Agent.exe"),
            @"C:\Program Files\Taltedex\Taltedex.Agent.exe"
        };

        foreach (var path in commonPaths)
        {
            if (File.Exists(path))
            {
                try
                {
                    var info = FileVersionInfo.GetVersionInfo(path);
                    return info.FileVersion ?? info.ProductVersion;
                }
                catch
                {
                    continue;
                }
            }
        }

        return null;
    }
}
