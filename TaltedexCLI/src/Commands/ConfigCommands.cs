/*
 * Provides the "config" subcommands, which read and edit the agent's appsettings.json through the
 * static ConfigService. Each command first checks its arguments, then shows a 100 ms status
 * spinner, then calls ConfigService inside a try block. A caught exception has its message printed
 * in red and gives exit code 1; success gives 0. No state is kept between commands: each read
 * parses the file again, and each ConfigService write re-reads the whole file, edits a JsonNode
 * tree and rewrites it indented. User-supplied text is escaped before it goes into Spectre markup.
 */
using TaltedexCLI.Commands.Framework;
using TaltedexCLI.Services;
using Spectre.Console;
using System.Text.Json;

namespace TaltedexCLI.Commands;

/// <summary>
/// Configuration management commands.
/// </summary>
[CliGroup("config", Description = "Manage configuration", Order = 3)]
public class ConfigCommands
{
    /// <summary>
    /// Prints the scalar Agent settings, the Serilog default level, the server list and the
    /// settings path, in that order, each from its own read of the file.
    /// </summary>
    [CliCommand("list", "Show all configuration settings")]
    public async Task<int> ListAsync()
    {
        await AnsiConsole.Status()
            .StartAsync("Reading configuration...", async ctx =>
            {
                // The status spinner only waits a fixed 100 ms and does no work; the configuration
                // is read after it finishes.
                await Task.Delay(100);
            });

        // ReadConfig and ReadServers wrap any read or parse failure in InvalidOperationException,
        // which ends up in the catch below; ReadLoggingConfig swallows its own errors and never
        // throws.
        try
        {
            // ReadConfig returns an empty dictionary when the settings file is missing, so the
            // empty branch below also covers a tool run before the agent is installed.
            var config = ConfigService.ReadConfig();

            // Returning here skips the log level, server table and path as well. A file whose
            // Agent section holds only the Servers array counts as empty, because ReadConfig
            // leaves arrays out.
            if (config.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No configuration found. Run 'config init' to create.[/]");
                return 0;
            }

            // The Key column is fixed at 35 characters so the descriptions line up.
            var table = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn(new TableColumn("Key").Width(35))
                .AddColumn("Value")
                .AddColumn("Description");

            // Only keys listed in ValidKeys are shown, so unknown scalar keys under Agent are
            // skipped silently.
            foreach (var (key, value) in config)
            {
                // The dictionary uses the default case-sensitive comparer, so a stored key such as
                // "heartbeatIntervalSeconds" is hidden.
                if (ConfigService.ValidKeys.TryGetValue(key, out var props))
                {
                    // A JSON null is shown as a dim "(default)" marker; the value text itself is
                    // escaped, so a string holding square brackets shows as it is.
                    var displayValue = value?.ToString().EscapeMarkup() ?? "[dim](default)[/]";
                    // The key needs no escaping here because only keys matched in ValidKeys reach
                    // this row, and none of them contain brackets.
                    table.AddRow($"[cyan]{key}[/]", displayValue, props.Description);
                }
            }

            AnsiConsole.Write(table);

            // This parses the file a second time and returns an empty dictionary if the Serilog
            // section or its MinimumLevel is absent.
            var logConfig = ConfigService.ReadLoggingConfig();
            // When the file has no Serilog MinimumLevel Default, "Information" is shown as the
            // assumed level.
            var defaultLevel = logConfig.ContainsKey("Default") ? logConfig["Default"]?.ToString() : "Information";
            
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[grey]Log Level:[/] [aqua]{defaultLevel.EscapeMarkup()}[/] [grey](change with 'taltedex config log-level <Level>')[/]");

            // A server entry with no Enabled property comes back as enabled, because ReadServers
            // treats a missing flag as true.
            var servers = ConfigService.ReadServers();
            AnsiConsole.WriteLine();
            // With no servers, this section is left out without any message, unlike the "servers"
            // command.
            if (servers.Count > 0)
            {
                // The count includes disabled entries.
                AnsiConsole.MarkupLine($"[grey]Servers:[/] {servers.Count} configured (round-robin):");
                var serverTable = new Table()
                    .Border(TableBorder.Rounded)
                    .AddColumn(new TableColumn("Name").Width(30))
                    .AddColumn("URL")
                    .AddColumn("Enabled");
                foreach (var srv in servers)
                {
                    // Names and URLs come from the file and may hold brackets, so both are escaped
                    // before being wrapped in colour markup.
                    serverTable.AddRow(
                        $"[cyan]{Spectre.Console.Markup.Escape(srv.Name)}[/]",
                        $"[green]{Spectre.Console.Markup.Escape(srv.Url)}[/]",
                        srv.Enabled ? "[green]Yes[/]" : "[red]No[/]");
                }
                AnsiConsole.Write(serverTable);
            }

            AnsiConsole.WriteLine();
            // GetAppSettingsPath may return null, and "unknown" is printed in that case.
            AnsiConsole.MarkupLine($"[grey]Config file:[/] {Spectre.Console.Markup.Escape(ConfigService.GetAppSettingsPath() ?? "unknown")}");
            return 0;
        }
        catch (Exception ex)
        {
            // Exception messages can quote keys, names or paths, so they are escaped as well.
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// ReadValue runs a full ReadConfig. Any scalar Agent property can be read here, not only
    /// ValidKeys entries, but names starting with "_" are skipped by ReadConfig. The match is
    /// case-sensitive.
    /// </summary>
    [CliCommand("get", "Get a specific configuration value")]
    [CliArgument(0, "key", ".NET appsettings.json key name")]
    public async Task<int> GetAsync(string? key)
    {
        // A whitespace-only key is rejected before the file is opened.
        if (string.IsNullOrWhiteSpace(key))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Key is required.");
            return 1;
        }

        // Only top-level scalar keys under Agent can be found here; Servers and other arrays or
        // objects are never returned, so they report as not found.
        var value = ConfigService.ReadValue(key);

        // A key whose stored JSON value is null also lands here and is reported as not found.
        if (value is null)
        {
            AnsiConsole.MarkupLine($"[yellow]Key '{Spectre.Console.Markup.Escape(key)}' not found in configuration.[/]");
            return 1;
        }

        // The value prints through ToString. For example, JSON 30 is read as int 30 and prints
        // "30", JSON true prints "True", and 1.5 is read as a double.
        AnsiConsole.MarkupLine($"[cyan]{Spectre.Console.Markup.Escape(key)}[/] = [green]{value.ToString().EscapeMarkup()}[/]");
        return 0;
    }

    /// <summary>
    /// SetValue converts the text according to the Type in ValidKeys. For example, "set
    /// HeartbeatIntervalSeconds 45" stores the number 45, while "set ValidateServerCertificate yes"
    /// fails because bool.TryParse accepts only true or false, in any case.
    /// </summary>
    [CliCommand("set", "Set a configuration value")]
    [CliArgument(0, "key", ".NET appsettings.json key name")]
    [CliArgument(1, "value", "Value to set")]
    public async Task<int> SetAsync(string? key, string? value)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Key is required.");
            return 1;
        }

        // An empty value is refused here, so a string setting such as DataPath cannot be cleared
        // through this command.
        if (string.IsNullOrWhiteSpace(value))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Value is required.");
            return 1;
        }

        await AnsiConsole.Status()
            .StartAsync($"Setting {Spectre.Console.Markup.Escape(key)}...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            // SetValue throws for keys outside ValidKeys and for int or bool values that do not
            // parse; those messages reach the catch below.
            ConfigService.SetValue(key, value);
            // The confirmation echoes the text as typed, not the converted JSON value.
            AnsiConsole.MarkupLine($"[green]OK[/] Set {Spectre.Console.Markup.Escape(key)} = {Spectre.Console.Markup.Escape(value)}");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Lists every Servers entry from appsettings.json, whether enabled or not.
    /// </summary>
    [CliCommand("servers", "List all configured servers with their status")]
    public async Task<int> ListServersAsync()
    {
        await AnsiConsole.Status()
            .StartAsync("Reading servers...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            var servers = ConfigService.ReadServers();

            // The list is empty when the path does not resolve, the file is missing, Agent or
            // Servers is absent, or the array is empty.
            if (servers.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No servers configured. Use 'config add-server' to add one.[/]");
                AnsiConsole.MarkupLine("[grey]Example: taltedex config add-server myserver https://server:8444[/]");
                return 0;
            }

            // The Enabled column is fixed at 10 characters because it only holds Yes or No.
            var table = new Table()
                .Border(TableBorder.Rounded)
                .AddColumn(new TableColumn("Name").Width(30))
                .AddColumn("URL")
                .AddColumn(new TableColumn("Enabled").Width(10));

            foreach (var srv in servers)
            {
                // An entry with an empty or missing Name or Url shows a blank cell, since
                // ReadServers substitutes "" for those.
                table.AddRow(
                    $"[cyan]{Spectre.Console.Markup.Escape(srv.Name)}[/]",
                    $"[green]{Spectre.Console.Markup.Escape(srv.Url)}[/]",
                    srv.Enabled ? "[green]Yes[/]" : "[red]No[/]");
            }

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
            // The count includes disabled servers.
            AnsiConsole.MarkupLine($"[grey]{servers.Count} server(s) configured[/]");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Name and URL are checked again inside AddServer. The name must be at most 50 characters,
    /// must contain no file-name-invalid characters or path separators, and must not be "." or
    /// "..". The URL must be an absolute URI. A name that matches an existing one, ignoring case,
    /// is rejected.
    /// </summary>
    [CliCommand("add-server", "Add a new server to the round-robin list")]
    [CliArgument(0, "name", "Short name for the server (e.g., athena, backup, primary)")]
    [CliArgument(1, "url", "Server URL including port (e.g., https://athena.example.com:8444)")]
    public async Task<int> AddServerAsync(string? name, string? url)
    {
        // This duplicates the blank-name check in ValidateServerName, but here it fails before the
        // spinner is shown.
        if (string.IsNullOrWhiteSpace(name))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Server name is required.");
            return 1;
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Server URL is required.");
            return 1;
        }

        await AnsiConsole.Status()
            .StartAsync($"Adding server '{Spectre.Console.Markup.Escape(name)}'...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            // The registration token is not passed, so the new entry is written with an empty
            // token.
            ConfigService.AddServer(name, url);
            // The URL is stored and echoed exactly as typed; the command does not check that any
            // server answers there.
            AnsiConsole.MarkupLine($"[green]OK[/] Added server [cyan]{Spectre.Console.Markup.Escape(name)}[/] at {Spectre.Console.Markup.Escape(url)}");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Next steps:[/]");
            AnsiConsole.MarkupLine("  1. Restart the Taltedex service to apply changes: [cyan]taltedex restart[/]");
            AnsiConsole.MarkupLine("  2. If registration token is required, set it: [cyan]taltedex config set ... (via config init)[/]");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Deletes one Servers entry by name and rewrites the file. A missing file or Servers array
    /// throws, and so does an unknown name.
    /// </summary>
    [CliCommand("remove-server", "Remove a server from the configuration")]
    [CliArgument(0, "name", "Name of the server to remove")]
    public async Task<int> RemoveServerAsync(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Server name is required.");
            return 1;
        }

        await AnsiConsole.Status()
            .StartAsync($"Removing server '{Spectre.Console.Markup.Escape(name)}'...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            // Names match case-insensitively, and only the first match is removed.
            ConfigService.RemoveServer(name);
            // This line is reached only after the rewritten file has been saved.
            AnsiConsole.MarkupLine($"[green]OK[/] Removed server '{Spectre.Console.Markup.Escape(name)}'");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Restart the Taltedex service to apply changes: [cyan]taltedex restart[/][/]");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// The file is rewritten even when the server is already enabled, because SetServerEnabled
    /// always saves after setting the flag.
    /// </summary>
    [CliCommand("enable", "Enable a server (will be included in round-robin)")]
    [CliArgument(0, "name", "Name of the server to enable")]
    public async Task<int> EnableServerAsync(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Server name is required.");
            return 1;
        }

        await AnsiConsole.Status()
            .StartAsync($"Enabling server '{Spectre.Console.Markup.Escape(name)}'...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            // Returns an error through the catch when no Servers array exists or no name matches
            // case-insensitively.
            ConfigService.SetServerEnabled(name, true);
            AnsiConsole.MarkupLine($"[green]OK[/] Enabled server '{Spectre.Console.Markup.Escape(name)}'");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Restart the Taltedex service to apply changes: [cyan]taltedex restart[/][/]");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// A disabled server stays in the Servers array, so its name still blocks a new server of the
    /// same name in add-server.
    /// </summary>
    [CliCommand("disable", "Disable a server (will be excluded from round-robin)")]
    [CliArgument(0, "name", "Name of the server to disable")]
    public async Task<int> DisableServerAsync(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Server name is required.");
            return 1;
        }

        await AnsiConsole.Status()
            .StartAsync($"Disabling server '{Spectre.Console.Markup.Escape(name)}'...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            // This is the same call as enable with false; both the not-found and missing-array
            // cases throw InvalidOperationException.
            ConfigService.SetServerEnabled(name, false);
            AnsiConsole.MarkupLine($"[green]OK[/] Disabled server '{Spectre.Console.Markup.Escape(name)}'");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Restart the Taltedex service to apply changes: [cyan]taltedex restart[/][/]");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Without an argument, the command shows the current default level and any overrides; with
    /// one, it validates the level and writes it as Serilog MinimumLevel Default.
    /// </summary>
    [CliCommand("log-level", "Get or set the global log level (Verbose, Debug, Information, Warning, Error, Fatal)")]
    [CliArgument(0, "level", "Log level to set (optional - if not provided, shows current level)")]
    public async Task<int> LogLevelAsync(string? level)
    {
        if (string.IsNullOrWhiteSpace(level))
        {
            // The shape is {"Default": level, "Override:<namespace>": level, ...}, and the result
            // is empty if the file or section is missing.
            var config = ConfigService.ReadLoggingConfig();
            // This uses the same fallback as "config list": if there is no Default entry,
            // "Information" is shown.
            var currentLevel = config.ContainsKey("Default") ? config["Default"]?.ToString() : "Information";
            
            AnsiConsole.MarkupLine($"[grey]Current log level:[/] [aqua]{currentLevel.EscapeMarkup()}[/]");
            
            // Every key other than Default is an override, so the list shows when any exists.
            if (config.Keys.Any(k => k != "Default"))
            {
                AnsiConsole.MarkupLine($"[grey]Overrides:[/]");
                // Override keys carry an "Override:" prefix added by ReadLoggingConfig, and it is
                // stripped here for display.
                foreach (var (key, value) in config.Where(c => c.Key.StartsWith("Override:")))
                {
                    // For example, "Override:Grpc" becomes "Grpc" for display.
                    var overrideName = key.Replace("Override:", "");
                    AnsiConsole.MarkupLine($"  [cyan]{Spectre.Console.Markup.Escape(overrideName)}[/]: [aqua]{value?.ToString().EscapeMarkup()}[/]");
                }
            }
            
            AnsiConsole.MarkupLine("[grey]Use 'taltedex config log-level <Level>' to change.[/]");
            return 0;
        }

        // The six Serilog level names are listed; when validation fails, the join below prints
        // them as "Verbose, Debug, Information, Warning, Error, Fatal".
        var validLevels = ConfigService.ValidLogLevels;
        // The check ignores case, so "debug" passes, and it is written to the file exactly as
        // typed.
        if (!validLevels.Contains(level, StringComparer.OrdinalIgnoreCase))
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] Invalid log level: '{Spectre.Console.Markup.Escape(level)}'");
            AnsiConsole.MarkupLine($"[grey]Valid levels:[/] {Spectre.Console.Markup.Escape(string.Join(", ", validLevels))}");
            return 1;
        }

        // The level goes into the status text unescaped; this is possible only because it has
        // already matched one of the six plain level names.
        await AnsiConsole.Status()
            .StartAsync($"Setting log level to {level}...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            // SetLogLevel repeats the validation. It throws when the file has no Serilog
            // MinimumLevel object, and that message reaches the catch.
            ConfigService.SetLogLevel(level);
            AnsiConsole.MarkupLine($"[green]OK[/] Log level set to [aqua]{Spectre.Console.Markup.Escape(level)}[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Restart the Taltedex service to apply changes: [cyan]taltedex restart[/][/]");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// The second argument is either a level or the word "--remove". A level is written under
    /// Serilog MinimumLevel Override, keyed by the namespace text.
    /// </summary>
    [CliCommand("log-override", "Set or remove a per-namespace log level override")]
    [CliArgument(0, "namespace", "Namespace to override (e.g., Taltedex.Agent.Communication, Grpc.Core)")]
    [CliArgument(1, "level", "Log level (or use --remove to remove the override)")]
    public async Task<int> LogOverrideAsync(string? ns, string? level)
    {
        // The namespace itself is not otherwise checked; any non-blank text becomes a property
        // name.
        if (string.IsNullOrWhiteSpace(ns))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Namespace is required.");
            AnsiConsole.MarkupLine("[grey]Example: taltedex config log-override Taltedex.Agent.Communication Debug[/]");
            return 1;
        }

        if (string.IsNullOrWhiteSpace(level))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Log level is required. Use --remove to remove an override.");
            return 1;
        }

        // "--remove" takes the place of the level argument; it is compared without regard to case.
        var remove = level.Equals("--remove", StringComparison.OrdinalIgnoreCase);

        // Validation is skipped for removal, because "--remove" is not a level name.
        if (!remove)
        {
            var validLevels = ConfigService.ValidLogLevels;
            if (!validLevels.Contains(level, StringComparer.OrdinalIgnoreCase))
            {
                AnsiConsole.MarkupLine($"[red]Error:[/] Invalid log level: '{Spectre.Console.Markup.Escape(level)}'");
                AnsiConsole.MarkupLine($"[grey]Valid levels:[/] {Spectre.Console.Markup.Escape(string.Join(", ", validLevels))}");
                return 1;
            }
        }

        // In the set branch, the level appears unescaped in the status text; it has been validated
        // above.
        await AnsiConsole.Status()
            .StartAsync(remove ? $"Removing override for {Spectre.Console.Markup.Escape(ns)}..." : $"Setting {Spectre.Console.Markup.Escape(ns)} override to {level}...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            if (remove)
            {
                // Removing a namespace that has no override does nothing and still reports
                // success.
                ConfigService.RemoveLogLevelOverride(ns);
                AnsiConsole.MarkupLine($"[green]OK[/] Removed override for namespace [cyan]{Spectre.Console.Markup.Escape(ns)}[/]");
            }
            else
            {
                // SetLogLevelOverride creates the Override object when needed, but it throws if
                // MinimumLevel itself is absent.
                ConfigService.SetLogLevelOverride(ns, level);
                AnsiConsole.MarkupLine($"[green]OK[/] Set [cyan]{Spectre.Console.Markup.Escape(ns)}[/] log level to [aqua]{Spectre.Console.Markup.Escape(level)}[/]");
            }
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Restart the Taltedex service to apply changes: [cyan]taltedex restart[/][/]");
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    [CliCommand("init", "Reset configuration to defaults")]
    [CliArgument(0, "reset", "Type 'reset' to confirm - this will overwrite your config!")]
    public async Task<int> InitAsync(string? reset)
    {
        // The confirmation word must match exactly, including case; a missing argument also fails.
        if (reset != "reset")
        {
            // The file is left untouched when confirmation fails, and the command returns 1.
            AnsiConsole.MarkupLine("[yellow]Type 'reset' to confirm - this will overwrite your config![/]");
            return 1;
        }

        await AnsiConsole.Status()
            .StartAsync("Reset configuration to defaults...", async ctx =>
            {
                await Task.Delay(100);
            });

        try
        {
            // In the default text, DataPath is an empty string, so "config list" shows it as blank
            // after a reset.
            string config = ConfigService.GetDefaultAppSettings();
            // With no resolvable path, the empty string makes WriteAllText throw, and the error
            // lands in the catch.
            string appSettingsPath = ConfigService.GetAppSettingsPath() ?? "";
            // The whole file is overwritten, including servers, tokens and log overrides, with no
            // backup.
            File.WriteAllText(appSettingsPath, config);
            // The path printed is the one just written, so a user can see which file was replaced.
            AnsiConsole.MarkupLine($"[green]OK[/] Configuration reset to defaults: {Spectre.Console.Markup.Escape(appSettingsPath)}");

            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Next steps:[/]");
            AnsiConsole.MarkupLine("  1. Set the server URL: [cyan]taltedex config set Agent:Servers[/] with your actual gRPC server address");
            AnsiConsole.MarkupLine("  2. Optionally set registration token: [cyan]taltedex config set[/] RegistrationToken <value>");
            AnsiConsole.MarkupLine("  3. Restart the service: [cyan]taltedex restart[/]");
            return 0;
        }
        catch (Exception ex)
        {
            // Errors here include failures to write the path, such as a missing directory or
            // denied access.
            AnsiConsole.MarkupLine($"[red]Error:[/] {Spectre.Console.Markup.Escape(ex.Message)}");
            return 1;
        }
    }
}
