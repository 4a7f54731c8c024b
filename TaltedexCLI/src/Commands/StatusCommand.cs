/*
 * Reports the agent's connection state for each configured server, either as indented JSON or as a
 * Spectre.Console table followed by a hostname line, a service or process line and usage hints.
 * Execute reads the server list, the agent process info and, on Windows, the service status once.
 * For each server it then reads that server's saved state and certificate info and passes them to
 * DetermineConnectionStatus. The markup result feeds the table and the plain text result feeds the
 * JSON. The heartbeat and certificate formatters use the same one-minute, five-minute and
 * seven-day thresholds to choose colours.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using TaltedexCLI.Models;
using TaltedexCLI.Services;

namespace TaltedexCLI.Commands;

public class StatusCommand : Command<StatusCommand.Settings>
{
    public class Settings : CommandSettings
    {
        /// <summary>
        /// Setting this flag sends Execute down the JSON branch, which returns before any table,
        /// summary or hint is printed.
        /// </summary>
        [CommandOption("--json")]
        [Description("Output as JSON")]
        public bool Json { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var servers = ConfigService.ReadServers();
        // A null result counts as the agent not running: isRunning becomes false, every registered
        // server reports Offline, and the summary shows Not Running.
        var processInfo = DiagnosticsService.GetAgentProcessInfo();
        // The service is only queried on Windows; elsewhere this is null, so JSON reports
        // "Unknown" and the summary falls back to the process info.
        var serviceStatus = OperatingSystem.IsWindows() ? DiagnosticsService.GetServiceStatus("TaltedexAgent") : null;

        if (settings.Json)
        {
            var statusObj = new Dictionary<string, object?>
            {
                ["hostname"] = Environment.MachineName,
                ["serviceStatus"] = serviceStatus?.Status ?? "Unknown",
                ["isRunning"] = processInfo != null,
                ["servers"] = servers.Select(server =>
                {
                    var state = StateService.ReadServerState(server.Name);
                    var certInfo = CertificateService.GetServerCertificateInfo(server.Name);
                    // Only the plain text half is kept here, so the JSON carries no markup tags.
                    var (_, statusText) = DetermineConnectionStatus(server, state, certInfo, processInfo);

                    return new Dictionary<string, object?>
                    {
                        ["name"] = server.Name,
                        ["url"] = server.Url,
                        ["enabled"] = server.Enabled,
                        ["status"] = statusText,
                        ["agentId"] = state?.AgentId?.ToString(),
                        ["lastHeartbeat"] = state?.LastHeartbeat?.ToString("yyyy/MM/dd HH:mm:ss"),
                        ["certificateExpires"] = certInfo?.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"),
                        ["certificateValid"] = certInfo != null && !certInfo.IsExpired,
                        ["daysUntilExpiry"] = certInfo?.DaysUntilExpiry,
                    };
                }).ToList(),
            };

            // Writing to the profile's raw writer instead of through markup keeps the JSON's
            // brackets from being parsed as Spectre markup.
            AnsiConsole.Profile.Out.Writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(statusObj, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }

        var table = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn("[bold]Name[/]")
            .AddColumn("[bold]URL[/]")
            .AddColumn("[bold]Status[/]")
            .AddColumn("[bold]Cert Expiry[/]")
            .AddColumn("[bold]Last Heartbeat[/]");

        foreach (var server in servers)
        {
            var state = StateService.ReadServerState(server.Name);
            var certInfo = CertificateService.GetServerCertificateInfo(server.Name);

            var (statusMarkup, _) = DetermineConnectionStatus(server, state, certInfo, processInfo);

            var certExpiry = FormatCertExpiry(certInfo);
            var lastHeartbeat = FormatLastHeartbeat(state);

            table.AddRow(
                Markup.Escape(server.Name),
                $"[dim]{Markup.Escape(server.Url)}[/]",
                statusMarkup,
                certExpiry,
                lastHeartbeat
            );
        }

        AnsiConsole.Write(table);

        // Summary info
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[bold]Hostname:[/] {Environment.MachineName}");

        // The service line takes priority whenever a Windows status was obtained, even if process
        // info also exists, so the PID line appears only otherwise.
        if (OperatingSystem.IsWindows() && serviceStatus != null)
        {
            var statusColor = serviceStatus.Status switch
            {
                "Running" => "green",
                "Stopped" => "yellow",
                "Not Installed" => "red",
                _ => "dim"
            };
            AnsiConsole.MarkupLine($"[bold]Service:[/]  [{statusColor}]{serviceStatus.Status}[/]");
        }
        else if (processInfo != null)
        {
            // The PID comes from the "Process ID" entry and is inserted through MarkupLine's
            // format-argument overload.
            AnsiConsole.MarkupLine("[bold]Agent:[/]    [green]Running[/] (PID {0})", processInfo["Process ID"]);
        }
        else
        {
            AnsiConsole.MarkupLine("[bold]Agent:[/]    [dim]Not Running[/]");
        }

        // With no servers, an empty table has already been printed above this hint; the JSON
        // branch would emit an empty servers array instead.
        if (servers.Count == 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]No servers configured.[/] Use [cyan]hermescli config server add[/] to add a server connection.");
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Quick commands:[/]");
        AnsiConsole.MarkupLine("[dim]  hermescli config server list  - List configured servers[/]");
        AnsiConsole.MarkupLine("[dim]  hermescli debug connection    - Test server connectivity[/]");
        AnsiConsole.MarkupLine("[dim]  hermescli debug logs          - View recent logs[/]");

        return 0;
    }

    /// <summary>
    /// Determines the connection status for a server and returns both markup and plain text.
    /// </summary>
    private static (string MarkupText, string PlainText) DetermineConnectionStatus(
        ServerInfo server, AgentState? state, CertificateService.CertificateInfo? certInfo,
        Dictionary<string, string>? processInfo)
    {
        // The checks run in priority order and the first match wins: disabled, no saved state, no
        // agent ID, expired certificate, agent not running, no heartbeat, then heartbeat age. For
        // example, a disabled server with an expired certificate shows Disabled.
        if (!server.Enabled)
            return ("[dim]Disabled[/]", "Disabled");

        if (state == null)
            return ("[dim]Not Registered[/]", "Not Registered");

        if (!state.AgentId.HasValue)
            return ("[yellow]Pending[/]", "Pending");

        if (certInfo?.IsExpired == true)
            return ("[red]Cert Expired[/]", "Cert Expired");

        // Determine connected/degraded/stale based on agent running + heartbeat freshness
        if (processInfo == null)
            return ("[dim]Offline[/]", "Offline");

        if (!state.LastHeartbeat.HasValue)
            return ("[yellow]Registered[/]", "Registered");

        // LastHeartbeat is compared with local time. A heartbeat 45 seconds old gives Connected;
        // 90 seconds or exactly 5 minutes gives Degraded; 6 minutes gives Stale.
        var timeSinceHeartbeat = DateTime.Now - state.LastHeartbeat.Value;

        if (timeSinceHeartbeat.TotalMinutes > 5)
            return ("[red]Stale[/]", "Stale");

        if (timeSinceHeartbeat.TotalMinutes > 1)
            return ("[yellow]Degraded[/]", "Degraded");

        return ("[green]Connected[/]", "Connected");
    }

    /// <summary>
    /// Formats certificate expiry date with color coding.
    /// </summary>
    private static string FormatCertExpiry(CertificateService.CertificateInfo? certInfo)
    {
        if (certInfo == null)
            return "[dim]N/A[/]";

        if (certInfo.IsExpired)
            return $"[red]{certInfo.NotAfter:yyyy/MM/dd}[/]";

        // A certificate with 3 days left shows yellow with "(3d)"; one with 30 days left shows a
        // green date and a dim count.
        if (certInfo.DaysUntilExpiry <= 7)
            return $"[yellow]{certInfo.NotAfter:yyyy/MM/dd} ({certInfo.DaysUntilExpiry}d)[/]";

        return $"[green]{certInfo.NotAfter:yyyy/MM/dd}[/] [dim]({certInfo.DaysUntilExpiry}d)[/]";
    }

    /// <summary>
    /// Formats last heartbeat time with relative and absolute display.
    /// </summary>
    private static string FormatLastHeartbeat(AgentState? state)
    {
        if (state?.LastHeartbeat == null)
            return "[dim]Never[/]";

        // The thresholds match DetermineConnectionStatus, so a 3-minute-old heartbeat is yellow
        // here and Degraded in the Status column. Only the time of day is shown, so an older day
        // is visible only through the relative part.
        var timeSince = DateTime.Now - state.LastHeartbeat.Value;
        var absoluteTime = state.LastHeartbeat.Value.ToString("HH:mm:ss");
        var relativeTime = FormatTimeSpan(timeSince);

        // Color based on freshness
        if (timeSince.TotalMinutes > 5)
            return $"[red]{absoluteTime} ({relativeTime} ago)[/]";

        if (timeSince.TotalMinutes > 1)
            return $"[yellow]{absoluteTime} ({relativeTime} ago)[/]";

        return $"[green]{absoluteTime} ({relativeTime} ago)[/]";
    }

    /// <summary>
    /// Formats a TimeSpan for display.
    /// </summary>
    private static string FormatTimeSpan(TimeSpan ts)
    {
        // The Total properties pick the largest unit and the component properties supply the
        // parts. For example, 26h 5m gives TotalDays of about 1.09 and prints "1d 2h", 75 seconds
        // prints "1m 15s", and 40 seconds prints "40s".
        if (ts.TotalDays >= 1)
            return $"{ts.Days}d {ts.Hours}h";

        if (ts.TotalHours >= 1)
            return $"{ts.Hours}h {ts.Minutes}m";

        if (ts.TotalMinutes >= 1)
            return $"{ts.Minutes}m {ts.Seconds}s";

        return $"{ts.Seconds}s";
    }
}
