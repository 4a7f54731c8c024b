/*
 * Prints the key/value pairs returned by the diagnostics service. The output is either indented
 * JSON or a two-column table in the order the pairs are enumerated, and the command always returns
 * 0.
 */
using System.ComponentModel;
using System.Text.Json;
using TaltedexCLI.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace TaltedexCLI.Commands;

public class InfoSystemCommand : Command<InfoSystemCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandOption("--json")]
        [Description("Output as JSON")]
        public bool Json { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var info = DiagnosticsService.GetSystemInfo();

        if (settings.Json)
        {
            var json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
            // Unlike the other info commands, this JSON goes through AnsiConsole.WriteLine rather
            // than the profile's underlying writer.
            AnsiConsole.WriteLine(json);
            return 0;
        }

        AnsiConsole.MarkupLine("[bold]System Information[/]");
        AnsiConsole.WriteLine();

        var table = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn("Property")
            .AddColumn("Value");

        // Each pair becomes one row. Keys and values are passed to AddRow unescaped, so Spectre
        // reads them as markup.
        foreach (var (key, value) in info)
            table.AddRow(key, value);

        AnsiConsole.Write(table);
        return 0;
    }
}
