/*
 * Four console commands over the agent's appsettings.json. show prints settings, servers and
 * logging as tables or JSON; set writes one known key; init writes a default file; reset writes
 * each key's default back. ConfigService does all reading and writing, and its ValidKeys table
 * gives each setting name a description and a default, which drive listing, validation and resets.
 * Registration tokens longer than ten characters are shortened to their first and last five
 * characters wherever show prints them. Each command returns 0 on success or on a declined prompt,
 * and 1 on an error, with the exception message printed escaped.
 */
using System.ComponentModel;
using System.Text.Json;
using TaltedexCLI.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace TaltedexCLI.Commands;

/// <summary>
/// Show current configuration (without secrets).
/// </summary>
public class ConfigShowCommand : Command<ConfigShowCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandOption("--json")]
        [Description("Output as JSON")]
        public bool Json { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Stops before any settings are read when no appsettings.json is found, and exits 1.
        var path = ConfigService.GetAppSettingsPath();
        if (path == null)
        {
            AnsiConsole.MarkupLine("[red]Error:[/] appsettings.json not found.");
            AnsiConsole.MarkupLine("[dim]Searched in current directory, Program Files\\Taltedex, and Program Files (x86)\\Taltedex[/]");
            return 1;
        }

        var currentSettings = ConfigService.ReadConfig();
        var loggingSettings = ConfigService.ReadLoggingConfig();
        var servers = ConfigService.ReadServers();

        if (settings.Json)
        {
            // Masking example: the 12-character token "abcdefghijkl" becomes "abcde...hijkl". A
            // token of ten characters or fewer is written whole. A null token stays null, because
            // the null-conditional length compares as false.
            var output = new Dictionary<string, object?>
            {
                ["settings"] = currentSettings,
                ["servers"] = servers.Select(s => new
                {
                    s.Name,
                    s.Url,
                    RegistrationToken = s.RegistrationToken?.Length > 10 ? $"{s.RegistrationToken[..5]}...{s.RegistrationToken[^5..]}" : s.RegistrationToken,
                    s.Enabled
                })
            };
            // JSON output leaves loggingSettings out; server tokens are masked as in the table view
            // below. It goes to the writer as it is, because WriteLine would wrap a line longer than
            // the console width (80 columns through a pipe) inside its string.
            AnsiConsole.Profile.Out.Writer.WriteLine(JsonSerializer.Serialize(output, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }

        AnsiConsole.MarkupLine($"[bold]Configuration[/] [dim]({Markup.Escape(path)})[/]");
        AnsiConsole.WriteLine();

        // The Setting and Description columns get fixed widths, while Value sizes itself to its
        // content.
        var table = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn(new TableColumn("[bold]Setting[/]").Width(30))
            .AddColumn(new TableColumn("[bold]Value[/]"))
            .AddColumn(new TableColumn("[bold]Description[/]").Width(180));

        // Rows follow ValidKeys order, not the file's order. A key missing from the file shows its
        // default dimmed, and a key present with a null value shows <null>.
        foreach (var (key, (desc, defaultVal, _)) in ConfigService.ValidKeys)
        {
            // The raw value is escaped, so a value holding square brackets shows as it is.
            var value = currentSettings.TryGetValue(key, out var v) ? v?.ToString().EscapeMarkup() ?? "[dim]<null>[/]" : $"[dim]{defaultVal}[/]";
            // The check is on the rendered text and is case-sensitive. Only a value whose text is
            // exactly "False" gets the insecure marker.
            if (key == "ValidateServerCertificate" && value == "False")
            {
                value = "[yellow]False[/] [dim](insecure)[/]";
            }
            table.AddRow(key, value, $"[dim]{desc}[/]");
        }

        AnsiConsole.Write(table);

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]Servers[/]");

        if (servers.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No servers configured.[/] Use [cyan]config server add[/] to add a server.");
        }
        else
        {
            var serverTable = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("[bold]Name[/]")
                .AddColumn("[bold]URL[/]")
                .AddColumn("[bold]Token[/]")
                .AddColumn("[bold]Enabled[/]");

            foreach (var server in servers)
            {
                // Same masking rule as the JSON view. A null or empty token shows <empty>, and the
                // masked text is escaped because a token may hold square brackets.
                var tokenDisplay = string.IsNullOrEmpty(server.RegistrationToken) ? "[dim]<empty>[/]" :
                    Markup.Escape(server.RegistrationToken.Length > 10 ? $"{server.RegistrationToken[..5]}...{server.RegistrationToken[^5..]}" : server.RegistrationToken);
                var enabledDisplay = server.Enabled ? "[green]Yes[/]" : "[yellow]No[/]";
                serverTable.AddRow(Markup.Escape(server.Name), Markup.Escape(server.Url), tokenDisplay, enabledDisplay);
            }

            AnsiConsole.Write(serverTable);
        }

        // The logging section is left out entirely when there are no logging entries.
        if (loggingSettings.Count > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Logging Configuration[/]");

            var logTable = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn("Setting")
                .AddColumn("Value");

            foreach (var (key, value) in loggingSettings)
            {
                logTable.AddRow(Markup.Escape(key), value?.ToString().EscapeMarkup() ?? "[dim]<null>[/]");
            }

            AnsiConsole.Write(logTable);
        }

        return 0;
    }
}

/// <summary>
/// Set a configuration value.
/// </summary>
public class ConfigSetCommand : Command<ConfigSetCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandArgument(0, "<KEY>")]
        [Description("Configuration key to set")]
        public string Key { get; set; } = "";

        [CommandArgument(1, "<VALUE>")]
        [Description("Value to set")]
        public string Value { get; set; } = "";
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // An empty key, for example one passed as "", lists every valid key with its description
        // and default, then exits 1.
        if (string.IsNullOrEmpty(settings.Key))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Key is required.");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Valid keys:[/]");
            foreach (var (key, (desc, defaultValue, _)) in ConfigService.ValidKeys)
            {
                AnsiConsole.MarkupLine($"  [cyan]{key}[/] - {desc} [dim](default: {defaultValue})[/]");
            }
            return 1;
        }

        // The key is validated before any file access, so an unknown key never reaches ReadValue
        // or SetValue.
        if (!ConfigService.ValidKeys.ContainsKey(settings.Key))
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] Invalid key '{Markup.Escape(settings.Key)}'.");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Valid keys:[/]");
            foreach (var key in ConfigService.ValidKeys.Keys)
            {
                AnsiConsole.MarkupLine($"  [cyan]{key}[/]");
            }
            return 1;
        }

        try
        {
            // The old value is read before SetValue so that both values can be reported. The new
            // value is echoed as typed, not read back from the file.
            var currentValue = ConfigService.ReadValue(settings.Key);
            ConfigService.SetValue(settings.Key, settings.Value);

            AnsiConsole.MarkupLine($"[green]Success![/] Updated [cyan]{settings.Key}[/]");
            AnsiConsole.MarkupLine($"  Old value: [dim]{Markup.Escape(currentValue?.ToString() ?? "<not set>")}[/]");
            AnsiConsole.MarkupLine($"  New value: [bold]{Markup.Escape(settings.Value)}[/]");

            // This check ignores case, so "FALSE" and "false" both print the warning.
            if (settings.Key == "ValidateServerCertificate" && settings.Value.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[yellow]Warning:[/] Disabling certificate validation is insecure. Only use for development.");
            }

            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Note: Restart the Taltedex Agent service for changes to take effect.[/]");

            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from ReadValue or SetValue lands here. The success lines are printed
            // only after SetValue returns.
            AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
    }
}

/// <summary>
/// Initialize configuration with defaults.
/// </summary>
public class ConfigInitCommand : Command<ConfigInitCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandOption("-p|--path <PATH>")]
        [Description("Path to create appsettings.json (default: Program Files\\Taltedex)")]
        public string? Path { get; set; }

        [CommandOption("--force")]
        [Description("Overwrite existing file without confirmation")]
        public bool Force { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Without --path the file goes under PathService.DefaultInstallPath. A given path is taken
        // as the full file name, not as a directory.
        var targetPath = settings.Path ?? Path.Combine(PathService.DefaultInstallPath, "appsettings.json");

        // Confirm defaults to No, so pressing Enter keeps the existing file; --force skips the
        // prompt entirely.
        if (File.Exists(targetPath) && !settings.Force)
        {
            if (!AnsiConsole.Confirm($"[yellow]appsettings.json already exists at {Markup.Escape(targetPath)}. Overwrite?[/]", false))
            {
                AnsiConsole.MarkupLine("[yellow]Cancelled.[/]");
                return 0;
            }
        }

        var directory = Path.GetDirectoryName(targetPath);
        // A bare file name has an empty directory part and is written relative to the current
        // directory, with no directory created.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            try
            {
                Directory.CreateDirectory(directory);
                AnsiConsole.MarkupLine($"[dim]Created directory: {Markup.Escape(directory)}[/]");
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Error:[/] Failed to create directory: {Markup.Escape(ex.Message)}");
                return 1;
            }
        }

        try
        {
            var defaultJson = ConfigService.GetDefaultAppSettings();
            // WriteAllText replaces the whole file, so an existing file's content is entirely
            // replaced by the default JSON.
            File.WriteAllText(targetPath, defaultJson);

            AnsiConsole.MarkupLine("[green]Success![/] Created appsettings.json at:");
            AnsiConsole.MarkupLine($"  [cyan]{Markup.Escape(targetPath)}[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim]Next steps:[/]");
            AnsiConsole.MarkupLine("[dim]  1. Add a server: TaltedexCLI config server add --name primary --url https://server.example:8444 --token your-token[/]");
            AnsiConsole.MarkupLine("[dim]  2. Start the service: TaltedexCLI service start[/]");

            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
    }
}

/// <summary>
/// Reset configuration to defaults.
/// </summary>
public class ConfigResetCommand : Command<ConfigResetCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [CommandOption("--force")]
        [Description("Skip confirmation prompt")]
        public bool Force { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Confirm defaults to No, so pressing Enter cancels; --force skips the prompt.
        if (!settings.Force)
        {
            if (!AnsiConsole.Confirm("Are you sure you want to reset configuration to defaults?", false))
            {
                AnsiConsole.MarkupLine("[yellow]Cancelled.[/]");
                return 0;
            }
        }

        try
        {
            // Each key is written with its own SetValue call. An exception stops the loop, so keys
            // earlier in ValidKeys order have already been set to defaults and later ones keep
            // their values. The error then exits 1.
            foreach (var (key, (_, defaultVal, _)) in ConfigService.ValidKeys)
            {
                // A key named RegistrationToken is skipped and keeps its current value.
                if (key == "RegistrationToken") continue;
                ConfigService.SetValue(key, defaultVal);
                AnsiConsole.MarkupLine($"  Reset [cyan]{key}[/] to [dim]{defaultVal}[/]");
            }

            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[green]Configuration reset to defaults.[/]");
            AnsiConsole.MarkupLine("[dim]Note: Server entries (Agent:Servers) were not modified. Use 'config server' commands to manage servers.[/]");
            AnsiConsole.MarkupLine("[dim]Note: Restart the Taltedex Agent service for changes to take effect.[/]");

            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
    }
}
