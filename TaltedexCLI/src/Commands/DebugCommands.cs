/*
 * Three console commands for inspecting the agent: one reports a Windows service's state, one
 * lists, filters, follows or opens the newest log file, and one lists resolved file paths and
 * whether each exists. Each Execute reads its parsed Settings and gets its data from
 * DiagnosticsService or PathService. It then prints either indented JSON or Spectre tables and
 * markup, and returns 1 on its early-exit and error paths. The log command's one-shot listing and
 * its follow loop both use PassesFilter and DisplayLogLine, so filtering and colouring match in
 * the two modes.
 */
namespace TaltedexCLI.Commands;

using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Text.Json;
using TaltedexCLI.Services;
using Spectre.Console;
using Spectre.Console.Cli;

/// <summary>
/// Check Windows service status.
/// </summary>
public class DebugServiceCommand : Command<DebugServiceCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Output as JSON")]
        [CommandOption("--json")]
        public bool Json { get; set; }

        /// <summary>
        /// The initializer also sets TaltedexAgent, so the property holds that name even when the
        /// option is omitted.
        /// </summary>
        [Description("Service name (default: TaltedexAgent)")]
        [CommandOption("-n|--name <NAME>")]
        [DefaultValue("TaltedexAgent")]
        public string ServiceName { get; set; } = "TaltedexAgent";
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // The platform check comes before the service lookup, so on other platforms the user gets
        // a notice and exit code 1 and the service state is never queried.
        if (!OperatingSystem.IsWindows())
        {
            AnsiConsole.MarkupLine("[yellow]This command is only available on Windows.[/]");
            return 1;
        }

        var status = DiagnosticsService.GetServiceStatus(settings.ServiceName);

        if (settings.Json)
        {
            AnsiConsole.WriteLine(JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true }));
            // In JSON mode the exit code carries the result: 0 when the service exists and 1 when
            // it does not, so a script can test it without parsing the output.
            return status.Exists ? 0 : 1;
        }

        AnsiConsole.MarkupLine($"[bold]Service Status:[/] {Markup.Escape(settings.ServiceName)}");
        AnsiConsole.WriteLine();

        var table = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn("Property")
            .AddColumn("Value");

        table.AddRow("Exists", status.Exists ? "[green]Yes[/]" : "[red]No[/]");

        if (status.Exists)
        {
            // Running maps to green, Stopped to yellow and either pending state to cyan; any other
            // status string falls through to white.
            var statusColor = status.Status switch
            {
                "Running" => "green",
                "Stopped" => "yellow",
                "StartPending" or "StopPending" => "cyan",
                _ => "white"
            };
            table.AddRow("Status", $"[{statusColor}]{status.Status}[/]");

            if (status.StartType != null)
                table.AddRow("Start Type", status.StartType);
            if (status.ProcessId.HasValue)
                table.AddRow("Process ID", status.ProcessId.Value.ToString());
        }
        else
        {
            // For a missing service, whatever status text DiagnosticsService returned is still
            // shown, in yellow.
            table.AddRow("Status", $"[yellow]{status.Status}[/]");
        }

        AnsiConsole.Write(table);

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Useful commands:[/]");
        // The name is escaped once and reused in every hint line; a name containing '[' would
        // otherwise be parsed as markup.
        var serviceName = Markup.Escape(settings.ServiceName);
        AnsiConsole.MarkupLine($"[dim]  Start service:  sc start {serviceName}[/]");
        AnsiConsole.MarkupLine($"[dim]  Stop service:   sc stop {serviceName}[/]");
        AnsiConsole.MarkupLine($"[dim]  Restart:        sc stop {serviceName} && sc start {serviceName}[/]");

        // Unlike the JSON branch, the table view returns 0 even when the service does not exist.
        return 0;
    }
}

/// <summary>
/// View log files.
/// </summary>
public class DebugLogsCommand : Command<DebugLogsCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Filter log lines containing this text")]
        [CommandOption("--filter <FILTER>")]
        public string? Filter { get; set; }

        [Description("Show only error lines")]
        [CommandOption("--errors")]
        public bool ErrorsOnly { get; set; }

        /// <summary>
        /// The level flags combine with AND in PassesFilter, so with both --errors and --warnings
        /// set, only ERR and FTL lines pass.
        /// </summary>
        [Description("Show only warning and error lines")]
        [CommandOption("--warnings")]
        public bool WarningsOnly { get; set; }

        [Description("Follow log output in real-time (like tail -f)")]
        [CommandOption("-f|--follow")]
        public bool Follow { get; set; }

        [Description("Open log file in Notepad++ or Notepad")]
        [CommandOption("-o|--open")]
        public bool Open { get; set; }

        /// <summary>
        /// Lines caps the number of matching lines in the listing and sets the size of the tail
        /// shown before following. A value of 0 or less makes follow mode start at the end of the
        /// file, and makes the listing show nothing.
        /// </summary>
        [Description("Number of lines to show (default: 50)")]
        [CommandOption("-l|--lines <LINES>")]
        [DefaultValue(50)]
        public int Lines { get; set; } = 50;
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Only files named taltedex-*.log in this directory are considered.
        var logsPath = PathService.GetLogsPath(PathService.GetDataPath());

        if (!Directory.Exists(logsPath))
        {
            AnsiConsole.MarkupLine("[yellow]Logs directory not found.[/]");
            AnsiConsole.MarkupLine($"[dim]Expected at: {Markup.Escape(logsPath)}[/]");
            return 1;
        }

        // Get the most recent log file
        var logFiles = Directory.GetFiles(logsPath, "taltedex-*.log")
            .OrderByDescending(f => File.GetLastWriteTime(f))
            .ToList();

        if (logFiles.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No log files found.[/]");
            return 1;
        }

        // The list is sorted by newest write time first, so index 0 is the most recently written
        // log.
        var latestLog = logFiles[0];

        // --open is checked before --follow, so it wins when both are given, and the filter and
        // line options are then ignored.
        if (settings.Open)
        {
            return OpenInEditor(latestLog);
        }

        if (settings.Follow)
        {
            return FollowLog(latestLog, settings);
        }

        AnsiConsole.MarkupLine($"[bold]Recent Logs[/] [dim]({Markup.Escape(latestLog)})[/]");
        AnsiConsole.WriteLine();

        var lines = DiagnosticsService.GetRecentLogs(settings.Lines * 2); // Read more to allow filtering

        var displayed = 0;
        foreach (var line in lines)
        {
            // The cap is checked before filtering, so displayed never exceeds settings.Lines.
            if (displayed >= settings.Lines) break;

            if (!PassesFilter(line, settings)) continue;

            DisplayLogLine(line);
            displayed++;
        }

        if (displayed == 0)
        {
            AnsiConsole.MarkupLine("[dim]No matching log entries found.[/]");
        }

        return 0;
    }

    /// <summary>
    /// The three Notepad++ locations are tried in order and the first that exists is used;
    /// otherwise the bare notepad.exe is started. It returns 0 as soon as the process starts and
    /// does not wait for the editor to close.
    /// </summary>
    private static int OpenInEditor(string logFile)
    {
        // Try Notepad++ first
        var notepadPlusPlusPaths = new[]
        {
            @"C:\Program Files\Notepad++\notepad++.exe",
            @"C:\Program Files (x86)\Notepad++\notepad++.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Notepad++", "notepad++.exe")
        };

        string? editorExe = null;
        foreach (var path in notepadPlusPlusPaths)
        {
            if (File.Exists(path))
            {
                editorExe = path;
                break;
            }
        }

        // Fallback to Notepad
        if (editorExe == null)
        {
            editorExe = "notepad.exe";
        }

        try
        {
            // The editor name is worked out from the chosen path only for the status message.
            var editorName = editorExe.Contains("notepad++", StringComparison.OrdinalIgnoreCase) ? "Notepad++" : "Notepad";
            AnsiConsole.MarkupLine($"[dim]Opening in {editorName}...[/]");

            // The log path is wrapped in quotes so that a path with spaces reaches the editor as a
            // single argument.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = editorExe,
                Arguments = $"\"{logFile}\"",
                UseShellExecute = true
            };

            System.Diagnostics.Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Error:[/] Failed to open editor: {Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Prints the last Lines matching lines, then polls the reader for appended lines until Ctrl+C
    /// sets the cancelled flag.
    /// </summary>
    private static int FollowLog(string logFile, Settings settings)
    {
        AnsiConsole.MarkupLine($"[bold]Following Log[/] [dim]({Markup.Escape(logFile)})[/]");
        AnsiConsole.MarkupLine("[dim]Press Ctrl+C to stop...[/]");
        AnsiConsole.WriteLine();

        var cancelled = false;
        // Setting e.Cancel keeps Ctrl+C from ending the process. The handler only flips the
        // captured flag, so the loop exits normally, the finally block unsubscribes and the
        // closing message prints.
        var cancelHandler = new ConsoleCancelEventHandler((s, e) =>
        {
            e.Cancel = true;
            cancelled = true;
        });

        Console.CancelKeyPress += cancelHandler;

        try
        {
            // Open the log file with shared access to allow other processes to write
            using var fileStream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fileStream);

            // First, output the last few lines to provide context
            if (settings.Lines > 0)
            {
                var lastLines = new Queue<string>();
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (line != null)
                    {
                        lastLines.Enqueue(line);
                        if (lastLines.Count > settings.Lines)
                        {
                            lastLines.Dequeue();
                        }
                    }
                }

                foreach (var line in lastLines)
                {
                    if (PassesFilter(line, settings))
                    {
                        DisplayLogLine(line);
                    }
                }
            }
            else
            {
                // Start from the end
                fileStream.Seek(0, SeekOrigin.End);
            }

            // Now monitor for new lines
            while (!cancelled)
            {
                // ReadLine returns null at the current end of file, and a later call picks up data
                // appended since, which is what makes polling work.
                var line = reader.ReadLine();
                if (line != null)
                {
                    if (PassesFilter(line, settings))
                    {
                        DisplayLogLine(line);
                    }
                }
                else
                {
                    // No new data, sleep briefly
                    Thread.Sleep(100);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure opening or reading the file ends follow mode with exit code 1, and the
            // finally block still runs.
            AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
        finally
        {
            // Removing the handler restores the default Ctrl+C behaviour for the rest of the
            // process.
            Console.CancelKeyPress -= cancelHandler;
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Stopped following log.[/]");
        return 0;
    }

    /// <summary>
    /// Every condition must hold for a line to pass. Level tests are plain substring matches for
    /// the bracketed tags anywhere in the line, and the text filter ignores case; a null or empty
    /// filter is skipped. For example, "[WRN] Disk low" passes with --warnings --filter disk but
    /// fails with --errors.
    /// </summary>
    private static bool PassesFilter(string line, Settings settings)
    {
        if (settings.ErrorsOnly && !line.Contains("[ERR]") && !line.Contains("[FTL]"))
            return false;

        if (settings.WarningsOnly && !line.Contains("[WRN]") && !line.Contains("[ERR]") && !line.Contains("[FTL]"))
            return false;

        if (!string.IsNullOrEmpty(settings.Filter) && !line.Contains(settings.Filter, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// A line without a known level tag is printed escaped and uncoloured.
    /// </summary>
    private static void DisplayLogLine(string line)
    {
        // The line is escaped, so its tags read "[[ERR]]" and so on, and those tags are then wrapped
        // in colour markup; other square brackets in the message show as they are.
        var displayLine = Markup.Escape(line)
            .Replace("[[ERR]]", "[red][[ERR]][/]")
            .Replace("[[FTL]]", "[red][[FTL]][/]")
            .Replace("[[WRN]]", "[yellow][[WRN]][/]")
            .Replace("[[INF]]", "[green][[INF]][/]")
            .Replace("[[DBG]]", "[dim][[DBG]][/]");

        try
        {
            // Log text is rendered as markup; being escaped, its own brackets cannot break the
            // parse.
            AnsiConsole.MarkupLine(displayLine);
        }
        catch
        {
            // The raw line, without colour, is written as plain text so that a line which cannot
            // be rendered still appears.
            AnsiConsole.WriteLine(line);
        }
    }
}

/// <summary>
/// Show all resolved file paths.
/// </summary>
public class DebugPathsCommand : Command<DebugPathsCommand.Settings>
{
    public class Settings : CommandSettings
    {
        [Description("Output as JSON")]
        [CommandOption("--json")]
        public bool Json { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Each entry deconstructs into a name plus a (path, exists) pair.
        var paths = DiagnosticsService.GetAllPaths();

        if (settings.Json)
        {
            // IncludeFields lets public fields, such as a value tuple's elements, be serialised;
            // System.Text.Json skips fields by default.
            AnsiConsole.Profile.Out.Writer.WriteLine(JsonSerializer.Serialize(paths, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
            return 0;
        }

        AnsiConsole.MarkupLine("[bold]Agent File Paths[/]");
        AnsiConsole.WriteLine();

        var table = new Table()
            .Border(TableBorder.Rounded)
            .AddColumn("Name")
            .AddColumn("Path")
            .AddColumn("Exists");

        // Both the name and the path are escaped, because file paths can contain square brackets.
        foreach (var (name, (value, exists)) in paths)
        {
            table.AddRow(
                Markup.Escape(name),
                $"[dim]{Markup.Escape(value)}[/]",
                exists ? "[green]Yes[/]" : "[red]No[/]"
            );
        }

        AnsiConsole.Write(table);
        return 0;
    }
}
