/*
 * Shows the agent's saved state: its ID, registration and certificate-expiry times, heartbeat and
 * renewal times, and any per-server configuration values. If no state exists, the command prints
 * the path it checked and returns 1. That check runs before --json is read, so JSON mode fails in
 * that case too. Otherwise the state is either serialized as a whole or rendered as tables, with
 * the heartbeat coloured by its age.
 */
using System.ComponentModel;
using System.Text.Json;
using TaltedexCLI.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace TaltedexCLI.Commands;

public class InfoStateCommand : Command<InfoStateCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandOption("--json")]
        [Description("Output as JSON")]
        public bool Json { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var state = StateService.ReadState();
        if (state == null)
        {
            AnsiConsole.MarkupLine("[yellow]No agent state found.[/]");
            AnsiConsole.MarkupLine($"[dim]Expected at: {StateService.GetStatePath().EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[dim]The agent may not be registered yet.[/]");
            return 1;
        }

        if (settings.Json)
        {
            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            AnsiConsole.Profile.Out.Writer.WriteLine(json);
            return 0;
        }

        AnsiConsole.MarkupLine("[bold]Agent State[/]");
        AnsiConsole.MarkupLine($"[dim]({StateService.GetStatePath().EscapeMarkup()})[/]");
        AnsiConsole.WriteLine();

        var table = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn("Property")
            .AddColumn("Value");

        // Null fields fall back to dim placeholder text, so every row is always present.
        table.AddRow("Agent ID", state.AgentId?.ToString() ?? "[dim]Not assigned[/]");
        table.AddRow("Registered At", state.RegisteredAt?.ToString("yyyy/MM/dd HH:mm:ss") ?? "[dim]N/A[/]");
        table.AddRow("Certificate Expires At", state.CertificateExpiresAt?.ToString("yyyy/MM/dd HH:mm:ss") ?? "[dim]N/A[/]");

        if (state.LastHeartbeat.HasValue)
        {
            // Age is measured against DateTime.Now. A heartbeat 3 minutes old is yellow; 1 minute
            // or less is green, and over 5 minutes is red.
            var age = DateTime.Now - state.LastHeartbeat.Value;
            var ageColor = age.TotalMinutes > 5 ? "red" : age.TotalMinutes > 1 ? "yellow" : "green";
            table.AddRow("Last Heartbeat", 
                $"[{ageColor}]{state.LastHeartbeat.Value:yyyy/MM/dd HH:mm:ss}[/] [dim]({FormatTimeSpan(age)} ago)[/]");
        }
        else
        {
            table.AddRow("Last Heartbeat", "[dim]Never[/]");
        }

        table.AddRow("Last Renewal", state.LastRenewal?.ToString("yyyy/MM/dd HH:mm:ss") ?? "[dim]Never[/]");

        AnsiConsole.Write(table);

        // The override table is left out when the dictionary is empty. Keys and values are escaped
        // because they are free text.
        if (state.ServerConfig.Count > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Server Configuration Overrides[/]");
            var configTable = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("Key")
                .AddColumn("Value");

            foreach (var (key, value) in state.ServerConfig)
                configTable.AddRow(Markup.Escape(key), Markup.Escape(value));

            AnsiConsole.Write(configTable);
        }

        return 0;
    }

    /// <summary>
    /// Shows only the two largest units and drops the rest. For example, 1 day 3 hours 20 minutes
    /// gives "1d 3h", 90 seconds gives "1m 30s", and 45 seconds gives "45s".
    /// </summary>
    private static string FormatTimeSpan(TimeSpan ts)
    {
        if (ts.TotalDays >= 1)
            return $"{ts.Days}d {ts.Hours}h";
        if (ts.TotalHours >= 1)
            return $"{ts.Hours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1)
            return $"{ts.Minutes}m {ts.Seconds}s";
        return $"{ts.Seconds}s";
    }
}
