using Spectre.Console.Cli;
using TaltedexCLI.Commands;
using TaltedexCLI.Commands.Framework;

namespace TaltedexCLI;

/// <summary>
/// Starts TaltedexCLI; tests run the app that <see cref="CreateApp"/> builds.
/// </summary>
public static class Program
{
    /// <summary>
    /// The process exit code is whatever the command returns.
    /// </summary>
    public static int Main(string[] args) => CreateApp().Run(args);

    /// <summary>
    /// Main and tests both build the app here, so they share one configuration.
    /// </summary>
    public static CommandApp CreateApp()
    {
        var app = new CommandApp();
        app.Configure(Configure);
        return app;
    }

    public static void Configure(IConfigurator config)
    {
        // This name appears in the generated help and usage text.
        config.SetApplicationName("TaltedexCLI");

        config.AddCommand<StatusCommand>("status").WithDescription("Show the agent's connection status per server");
        config.AddCommand<CompletionCommand>("completion").WithDescription("Generate a shell completion script (powershell, bash, zsh)");

        // "set" and "init" are also ConfigCommands methods; the fuller command classes serve them.
        config.AddCliGroup<ConfigCommands>(branch =>
        {
            branch.AddCommand<ConfigShowCommand>("show").WithDescription("Show the current configuration");
            branch.AddCommand<ConfigSetCommand>("set").WithDescription("Set a configuration value");
            branch.AddCommand<ConfigResetCommand>("reset").WithDescription("Reset configuration values to their defaults");
            branch.AddCommand<ConfigInitCommand>("init").WithDescription("Create appsettings.json with defaults");
        }, "set", "init");

        config.AddBranch("info", info =>
        {
            info.SetDescription("Show agent information");
            // Each info subcommand is reached as "info <name>", for example "info agent --json".
            info.AddCommand<InfoAgentCommand>("agent").WithDescription("Show agent version, servers and process");
            info.AddCommand<InfoCertificateCommand>("cert").WithDescription("Show the agent and CA certificates");
            info.AddCommand<InfoStateCommand>("state").WithDescription("Show the saved agent state");
            info.AddCommand<InfoSystemCommand>("system").WithDescription("Show system information");
        });

        config.AddBranch("debug", debug =>
        {
            debug.SetDescription("Diagnose the agent");
            debug.AddCommand<DebugServiceCommand>("service").WithDescription("Check the Windows service status");
            debug.AddCommand<DebugLogsCommand>("logs").WithDescription("View the agent's log files");
            debug.AddCommand<DebugPathsCommand>("paths").WithDescription("Show all resolved file paths");
        });
    }
}
