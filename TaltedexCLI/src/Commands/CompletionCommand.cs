/*
 * Prints a tab-completion script for PowerShell, bash or zsh, or the steps to install one. Execute
 * lowers the shell name and sends --install to ShowInstallInstructions. Otherwise it picks one of
 * three generators, each of which builds the whole script in a StringBuilder and returns it as one
 * string. The generated scripts carry their own word lists for the command tree, and only
 * ConfigKeys is spliced in from this class. So a new setting key reaches all three shells, while a
 * new command has to be written into each script. Exit code 0 means a script or instructions were
 * printed; 1 means the shell was unknown.
 */
using System;
using System.ComponentModel;
using System.Text;
using Spectre.Console;
using Spectre.Console.Cli;

namespace TaltedexCLI.Commands;

/// <summary>
/// Generate shell completion scripts.
/// </summary>
public class CompletionCommand : Command<CompletionCommand.Settings>
{
    /// <summary>
    /// SHELL is optional and defaults to powershell through both the attribute and the initializer.
    /// --install switches the output from a script to human-readable steps.
    /// </summary>
    public class Settings : CommandSettings
    {
        [CommandArgument(0, "[SHELL]")]
        [Description("Shell type: powershell, bash, zsh")]
        [DefaultValue("powershell")]
        public string Shell { get; set; } = "powershell";

        [CommandOption("--install")]
        [Description("Show installation instructions")]
        public bool Install { get; set; }
    }

    /// <summary>
    /// Candidate next words, keyed by the words already typed after the tool name and joined by
    /// single spaces: "" is the top level, and "config server" is the list offered after those two
    /// words. The $commands table in the PowerShell script uses the same keys and lists.
    /// </summary>
    private static readonly Dictionary<string, string[]> Commands = new()
    {
        [""] = ["status", "config", "info", "debug", "service", "completion", "interactive", "--help", "--version"],
        ["config"] = ["show", "set", "reset", "init", "logging", "server", "--help"],
        ["config server"] = ["list", "add", "remove", "enable", "disable", "--help"],
        ["config logging"] = ["show", "set", "override", "remove", "--help"],
        ["info"] = ["agent", "cert", "state", "system", "--help"],
        ["debug"] = ["connection", "logs", "paths", "--help"],
        ["service"] = ["status", "start", "stop", "restart", "install", "uninstall", "--help"]
    };

    /// <summary>
    /// Setting names offered after "config set" in every shell. PowerShell and bash get each name
    /// between single quotes, and zsh gets it as a bare word. An entry must therefore hold no
    /// quotes, spaces or shell metacharacters, or the generated script would split or misparse it.
    /// </summary>
    private static readonly string[] ConfigKeys = [
        "HeartbeatIntervalSeconds", "StatusUpdateIntervalSeconds", "DataPath",
        "ValidateServerCertificate", "CertificateRenewalDays", "ConnectionTimeoutSeconds",
        "ReconnectDelaySeconds", "MaxReconnectAttempts"
    ];

    public override int Execute(CommandContext context, Settings settings)
    {
        // Lowered once so that "Bash" or "PWSH" match the lower-case cases below. The error
        // message still shows settings.Shell as typed.
        var shell = settings.Shell.ToLowerInvariant();

        // --install is checked before the shell name is validated. An unknown shell with --install
        // therefore prints the supported list from the default case and still exits 0.
        if (settings.Install)
        {
            ShowInstallInstructions(shell);
            return 0;
        }

        // pwsh is an alias for powershell. Null marks any other name and leads to the error
        // branch.
        var script = shell switch
        {
            "powershell" or "pwsh" => GeneratePowerShellCompletion(),
            "bash" => GenerateBashCompletion(),
            "zsh" => GenerateZshCompletion(),
            _ => null
        };

        if (script == null)
        {
            AnsiConsole.MarkupLine($"[red]Unknown shell:[/] {Markup.Escape(settings.Shell)}");
            AnsiConsole.MarkupLine("[dim]Supported shells: powershell, bash, zsh[/]");
            return 1;
        }

        // The script goes to the console's writer as it is: MarkupLine would parse its square
        // brackets (for example "[[ $CURRENT -eq 4 ]]") as markup, and WriteLine would wrap its long
        // lines at the console width, which is 80 columns when eval captures the output.
        AnsiConsole.Profile.Out.Writer.WriteLine(script);
        return 0;
    }

    /// <summary>
    /// The shell name is escaped before it goes into markup, so a name with square brackets in it
    /// shows as typed.
    /// </summary>
    private void ShowInstallInstructions(string shell)
    {
        AnsiConsole.MarkupLine($"[bold]Installation instructions for {Markup.Escape(shell)}:[/]");
        AnsiConsole.WriteLine();

        // shell arrives lower-cased from Execute, so only lower-case case labels are needed.
        switch (shell)
        {
            // Appending to $PROFILE stores the script text as it is now, so a later change in this
            // command's output needs a new append. Piping to Invoke-Expression loads it into the
            // running session only.
            case "powershell" or "pwsh":
                AnsiConsole.MarkupLine("[cyan]Option 1: Add to your PowerShell profile (permanent)[/]");
                AnsiConsole.MarkupLine("[dim]Run this command:[/]");
                AnsiConsole.WriteLine();
                // The green lines are the exact commands to paste in; they depend on the tool
                // being reachable as TaltedexCLI on the PATH.
                AnsiConsole.MarkupLine("  [green]TaltedexCLI completion powershell >> $PROFILE[/]");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[cyan]Option 2: Load for current session only[/]");
                AnsiConsole.MarkupLine("[dim]Run this command:[/]");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("  [green]TaltedexCLI completion powershell | Invoke-Expression[/]");
                break;

            // For bash and zsh the step is an eval of the command's own output. Each new shell
            // that reads its rc file reruns the command and loads the current script.
            case "bash":
                AnsiConsole.MarkupLine("[cyan]Add to your ~/.bashrc:[/]");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("  [green]eval \"$(TaltedexCLI completion bash)\"[/]");
                break;

            case "zsh":
                AnsiConsole.MarkupLine("[cyan]Add to your ~/.zshrc:[/]");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("  [green]eval \"$(TaltedexCLI completion zsh)\"[/]");
                break;

            default:
                AnsiConsole.MarkupLine("[dim]Supported shells: powershell, bash, zsh[/]");
                break;
        }

        AnsiConsole.WriteLine();
        // Printed after every case, including the default case for an unknown shell.
        AnsiConsole.MarkupLine("[dim]After installation, restart your shell or source the profile.[/]");
    }

    /// <summary>
    /// The script registers a native completer for the command name TaltedexCLI only. $elements[0] is
    /// the command itself, so $elements[1] is the top-level command and $elements[2] is the
    /// subcommand.
    /// </summary>
    private string GeneratePowerShellCompletion()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# TaltedexCLI PowerShell completion");
        sb.AppendLine("# Generated by: TaltedexCLI completion powershell");
        sb.AppendLine();
        sb.AppendLine("Register-ArgumentCompleter -Native -CommandName TaltedexCLI -ScriptBlock {");
        sb.AppendLine("    param($wordToComplete, $commandAst, $cursorPosition)");
        sb.AppendLine();
        // Keys are the first word after the tool name, or the first and second words joined by one
        // space. This matches the $contextKey built further down.
        sb.AppendLine("    $commands = @{");
        sb.AppendLine("        '' = @('status', 'config', 'info', 'debug', 'service', 'completion', 'interactive', '--help', '--version')");
        sb.AppendLine("        'config' = @('show', 'set', 'reset', 'init', 'logging', 'server', '--help')");
        sb.AppendLine("        'config server' = @('list', 'add', 'remove', 'enable', 'disable', '--help')");
        sb.AppendLine("        'config logging' = @('show', 'set', 'override', 'remove', '--help')");
        sb.AppendLine("        'info' = @('agent', 'cert', 'state', 'system', '--help')");
        sb.AppendLine("        'debug' = @('connection', 'logs', 'paths', '--help')");
        sb.AppendLine("        'service' = @('status', 'start', 'stop', 'restart', 'install', 'uninstall', '--help')");
        sb.AppendLine("    }");
        sb.AppendLine();
        // Joining with "', '" inside the outer quotes yields @('HeartbeatIntervalSeconds',
        // 'StatusUpdateIntervalSeconds', ...), with every key single-quoted.
        sb.AppendLine($"    $configKeys = @('{string.Join("', '", ConfigKeys)}')");
        sb.AppendLine();
        sb.AppendLine("    $elements = $commandAst.CommandElements");
        sb.AppendLine("    $command = ''");
        sb.AppendLine("    $subcommand = ''");
        sb.AppendLine();
        sb.AppendLine("    # Determine the current command context");
        // $elements[0] is the tool name, so a Count of 2 means one word follows it and a Count of
        // 3 means two words follow it.
        sb.AppendLine("    if ($elements.Count -ge 2) {");
        sb.AppendLine("        $command = $elements[1].ToString()");
        sb.AppendLine("    }");
        sb.AppendLine("    if ($elements.Count -ge 3) {");
        sb.AppendLine("        $subcommand = $elements[2].ToString()");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine("    # Special handling for 'config set' - complete config keys");
        // Example: "TaltedexCLI config set <tab>" is handled as three elements with an empty
        // $wordToComplete, so every key is offered. "TaltedexCLI config set Heart<tab>" is four
        // elements with "Heart" as the word, and offers HeartbeatIntervalSeconds. Any other count
        // falls through to the general lookup below.
        sb.AppendLine("    if ($command -eq 'config' -and $subcommand -eq 'set') {");
        sb.AppendLine("        if ($elements.Count -eq 3 -or ($elements.Count -eq 4 -and $wordToComplete)) {");
        sb.AppendLine("            $configKeys | Where-Object { $_ -like \"$wordToComplete*\" } | ForEach-Object {");
        sb.AppendLine("                [System.Management.Automation.CompletionResult]::new($_, $_, 'ParameterValue', $_)");
        sb.AppendLine("            }");
        sb.AppendLine("            return");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine("    # Handle nested commands (e.g., 'config server', 'config logging')");
        // Trim drops the trailing space when $subcommand is empty, so "TaltedexCLI config <tab>"
        // looks up 'config' rather than 'config '.
        sb.AppendLine("    $contextKey = \"$command $subcommand\".Trim()");
        // Example: "TaltedexCLI config server <tab>" finds 'config server' and offers list, add,
        // remove, enable, disable. "TaltedexCLI config se<tab>" builds 'config se', misses, and
        // the else branch offers the 'config' list, which the filter below narrows to set and
        // server.
        sb.AppendLine("    if ($commands.ContainsKey($contextKey) -and $elements.Count -ge 3) {");
        sb.AppendLine("        $completions = $commands[$contextKey]");
        sb.AppendLine("    } else {");
        sb.AppendLine("        $completions = $commands[$command]");
        // An unknown or empty first word falls back to the top-level list, so "TaltedexCLI <tab>"
        // offers every command.
        sb.AppendLine("        if (-not $completions) {");
        sb.AppendLine("            $completions = $commands['']");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine();
        // -like with a trailing * is a case-insensitive prefix match, and an empty $wordToComplete
        // matches every candidate. Each result uses the word as completion text, list text and
        // tooltip.
        sb.AppendLine("    $completions | Where-Object { $_ -like \"$wordToComplete*\" } | ForEach-Object {");
        sb.AppendLine("        [System.Management.Automation.CompletionResult]::new($_, $_, 'ParameterValue', $_)");
        sb.AppendLine("    }");
        sb.AppendLine("}");

        return sb.ToString();
    }

    /// <summary>
    /// Builds a bash script whose function chooses candidates by the index of the word under the
    /// cursor. It then hands them to compgen, which filters them by the typed prefix.
    /// </summary>
    private string GenerateBashCompletion()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# TaltedexCLI Bash completion");
        sb.AppendLine("# Generated by: TaltedexCLI completion bash");
        sb.AppendLine();
        sb.AppendLine("_hermescli_completions() {");
        sb.AppendLine("    local cur prev words cword");
        // _init_completion comes from the bash-completion package and fills cur, prev, words and
        // cword. If it fails, the function returns without offering anything.
        sb.AppendLine("    _init_completion || return");
        sb.AppendLine();
        sb.AppendLine("    local commands='status config info debug service completion interactive --help --version'");
        sb.AppendLine("    local config_cmds='show set reset init logging server --help'");
        sb.AppendLine("    local config_server_cmds='list add remove enable disable --help'");
        sb.AppendLine("    local config_logging_cmds='show set override remove --help'");
        sb.AppendLine("    local info_cmds='agent cert state system --help'");
        sb.AppendLine("    local debug_cmds='connection logs paths --help'");
        sb.AppendLine("    local service_cmds='status start stop restart install uninstall --help'");
        // The space-joined keys inside single quotes form one word list for compgen -W.
        sb.AppendLine($"    local config_keys='{string.Join(" ", ConfigKeys)}'");
        sb.AppendLine();
        // cword is the index of the word being completed, with the tool name at 0. Example:
        // "TaltedexCLI config ser<tab>" has cword 2 and words[1] config, so compgen filters
        // config_cmds by "ser" and returns server.
        sb.AppendLine("    case $cword in");
        sb.AppendLine("        1)");
        sb.AppendLine("            COMPREPLY=($(compgen -W \"$commands\" -- \"$cur\"))");
        sb.AppendLine("            ;;");
        sb.AppendLine("        2)");
        // First words without a case here, such as status, completion or interactive, get no
        // candidates at position 2.
        sb.AppendLine("            case ${words[1]} in");
        sb.AppendLine("                config) COMPREPLY=($(compgen -W \"$config_cmds\" -- \"$cur\")) ;;");
        sb.AppendLine("                info) COMPREPLY=($(compgen -W \"$info_cmds\" -- \"$cur\")) ;;");
        sb.AppendLine("                debug) COMPREPLY=($(compgen -W \"$debug_cmds\" -- \"$cur\")) ;;");
        sb.AppendLine("                service) COMPREPLY=($(compgen -W \"$service_cmds\" -- \"$cur\")) ;;");
        sb.AppendLine("            esac");
        sb.AppendLine("            ;;");
        // Only config has a third level. After set it offers the setting keys; any other path, or
        // any deeper position, leaves COMPREPLY unset by this function.
        sb.AppendLine("        3)");
        sb.AppendLine("            if [[ ${words[1]} == 'config' ]]; then");
        sb.AppendLine("                case ${words[2]} in");
        sb.AppendLine("                    set) COMPREPLY=($(compgen -W \"$config_keys\" -- \"$cur\")) ;;");
        sb.AppendLine("                    server) COMPREPLY=($(compgen -W \"$config_server_cmds\" -- \"$cur\")) ;;");
        sb.AppendLine("                    logging) COMPREPLY=($(compgen -W \"$config_logging_cmds\" -- \"$cur\")) ;;");
        sb.AppendLine("                esac");
        sb.AppendLine("            fi");
        sb.AppendLine("            ;;");
        sb.AppendLine("    esac");
        sb.AppendLine("}");
        sb.AppendLine();
        // The same function is bound to both command names, so completion works under either name.
        sb.AppendLine("complete -F _hermescli_completions TaltedexCLI");
        sb.AppendLine("complete -F _hermescli_completions hermescli");

        return sb.ToString();
    }

    /// <summary>
    /// zsh arrays start at 1, so $words[2] is the top-level command and $CURRENT 4 is the word
    /// after "config set". The trailing compdef binds the function to both command names when the
    /// script is loaded through eval after compinit.
    /// </summary>
    private string GenerateZshCompletion()
    {
        var sb = new StringBuilder();
        // The #compdef tag lets compinit autoload this text as a completion function when it is
        // saved as a file on fpath. When the text is run through eval, the tag is only a comment.
        sb.AppendLine("#compdef TaltedexCLI hermescli");
        sb.AppendLine("# TaltedexCLI Zsh completion");
        sb.AppendLine("# Generated by: TaltedexCLI completion zsh");
        sb.AppendLine();
        sb.AppendLine("_hermescli() {");
        sb.AppendLine("    local -a commands config_cmds config_server_cmds config_logging_cmds info_cmds debug_cmds service_cmds config_keys");
        sb.AppendLine();
        // Each entry is "word:description". _describe offers the word and shows the text after the
        // first colon beside it.
        sb.AppendLine("    commands=(");
        sb.AppendLine("        'status:Show quick status overview'");
        sb.AppendLine("        'config:View and modify agent configuration'");
        sb.AppendLine("        'info:View agent information'");
        sb.AppendLine("        'debug:Diagnostic and debugging tools'");
        sb.AppendLine("        'service:Manage the Taltedex Agent service'");
        sb.AppendLine("        'completion:Generate shell completion scripts'");
        sb.AppendLine("        'interactive:Interactive menu-driven mode'");
        sb.AppendLine("    )");
        sb.AppendLine();
        sb.AppendLine("    config_cmds=(");
        sb.AppendLine("        'show:Show current configuration'");
        sb.AppendLine("        'set:Set a configuration value'");
        sb.AppendLine("        'reset:Reset configuration to defaults'");
        sb.AppendLine("        'init:Create/recreate appsettings.json'");
        sb.AppendLine("        'logging:Manage logging configuration'");
        sb.AppendLine("        'server:Manage server connections'");
        sb.AppendLine("    )");
        sb.AppendLine();
        sb.AppendLine("    config_server_cmds=(");
        sb.AppendLine("        'list:List configured servers'");
        sb.AppendLine("        'add:Add a new server connection'");
        sb.AppendLine("        'remove:Remove a server connection'");
        sb.AppendLine("        'enable:Enable a disabled server'");
        sb.AppendLine("        'disable:Disable a server'");
        sb.AppendLine("    )");
        sb.AppendLine();
        sb.AppendLine("    config_logging_cmds=(");
        sb.AppendLine("        'show:Show logging configuration'");
        sb.AppendLine("        'set:Set default log level'");
        sb.AppendLine("        'override:Set namespace log level override'");
        sb.AppendLine("        'remove:Remove namespace override'");
        sb.AppendLine("    )");
        sb.AppendLine();
        sb.AppendLine("    info_cmds=(");
        sb.AppendLine("        'agent:Show agent information'");
        sb.AppendLine("        'cert:Show certificate information'");
        sb.AppendLine("        'state:Show agent state'");
        sb.AppendLine("        'system:Show system information'");
        sb.AppendLine("    )");
        sb.AppendLine();
        sb.AppendLine("    debug_cmds=(");
        sb.AppendLine("        'connection:Test TCP connection to server'");
        sb.AppendLine("        'logs:View recent agent logs'");
        sb.AppendLine("        'paths:Show all relevant file paths'");
        sb.AppendLine("    )");
        sb.AppendLine();
        sb.AppendLine("    service_cmds=(");
        sb.AppendLine("        'status:Show service status'");
        sb.AppendLine("        'start:Start the service'");
        sb.AppendLine("        'stop:Stop the service'");
        sb.AppendLine("        'restart:Restart the service'");
        sb.AppendLine("        'install:Install the service'");
        sb.AppendLine("        'uninstall:Uninstall the service'");
        sb.AppendLine("    )");
        sb.AppendLine();
        // Plain words without descriptions, which _describe lists bare.
        sb.AppendLine($"    config_keys=({string.Join(" ", ConfigKeys)})");
        sb.AppendLine();
        // The branch is chosen from the words already on the line, not from $CURRENT. Only the
        // config set branch checks the cursor position.
        sb.AppendLine("    case $words[2] in");
        sb.AppendLine("        config)");
        sb.AppendLine("            case $words[3] in");
        sb.AppendLine("                set)");
        // Example: in "TaltedexCLI config set <tab>" the cursor is on word 4, so the keys are
        // offered. Once a key is typed and the cursor moves to word 5, this branch offers nothing.
        sb.AppendLine("                    if [[ $CURRENT -eq 4 ]]; then");
        sb.AppendLine("                        _describe 'config key' config_keys");
        sb.AppendLine("                    fi");
        sb.AppendLine("                    ;;");
        sb.AppendLine("                server)");
        sb.AppendLine("                    _describe 'server command' config_server_cmds");
        sb.AppendLine("                    ;;");
        sb.AppendLine("                logging)");
        sb.AppendLine("                    _describe 'logging command' config_logging_cmds");
        sb.AppendLine("                    ;;");
        // Covers "TaltedexCLI config <tab>" and a partly typed second word, since $words[3] is
        // then empty or unfinished.
        sb.AppendLine("                *)");
        sb.AppendLine("                    _describe 'config command' config_cmds");
        sb.AppendLine("                    ;;");
        sb.AppendLine("            esac");
        sb.AppendLine("            ;;");
        sb.AppendLine("        info)");
        sb.AppendLine("            _describe 'info command' info_cmds");
        sb.AppendLine("            ;;");
        sb.AppendLine("        debug)");
        sb.AppendLine("            _describe 'debug command' debug_cmds");
        sb.AppendLine("            ;;");
        sb.AppendLine("        service)");
        sb.AppendLine("            _describe 'service command' service_cmds");
        sb.AppendLine("            ;;");
        // Reached while the first word itself is being completed, and for first words with no
        // further level, such as status.
        sb.AppendLine("        *)");
        sb.AppendLine("            _describe 'command' commands");
        sb.AppendLine("            ;;");
        sb.AppendLine("    esac");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("compdef _hermescli TaltedexCLI hermescli");

        return sb.ToString();
    }
}
