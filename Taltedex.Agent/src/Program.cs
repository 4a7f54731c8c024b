using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Settings.Configuration;
using Taltedex.Agent.Configuration;
using Taltedex.Agent.Services;
using Taltedex.Agent.Services.StepExecutors;

namespace Taltedex.Agent;

/// <summary>
/// The agent's start: the host, its logging and every service the Worker needs.
/// </summary>
public partial class Program
{
    /// <summary>
    /// The running minimum log level, which the server's SetLogLevel changes.
    /// </summary>
    public static LoggingLevelSwitch LevelSwitch { get; } = new();

    public static async Task<int> Main(string[] args)
    {
        using var host = CreateHost(args);
        await host.RunAsync();
        // Whatever exit code was set while the host ran becomes the process exit code.
        return Environment.ExitCode;
    }

    /// <summary>
    /// Builds the agent's host; appsettings.json is read from the agent's own folder.
    /// </summary>
    public static IHost CreateHost(string[] args, IDictionary<string, string?>? overrides = null)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        // Added after the default sources, so these values win over appsettings.json, environment
        // variables and arguments.
        if (overrides != null)
            builder.Configuration.AddInMemoryCollection(overrides);

        builder.Services.AddWindowsService(options => options.ServiceName = "TaltedexAgent");

        // The switch is seeded from the configured level; a missing or unparsable value leaves its
        // default of Information.
        if (Enum.TryParse<LogEventLevel>(builder.Configuration["Serilog:MinimumLevel:Default"], true, out var level))
            LevelSwitch.MinimumLevel = level;
        // The sink assemblies are named here, so a sink that appsettings.json names but this
        // build lacks (EventLog) is skipped instead of failing the start.
        var readerOptions = new ConfigurationReaderOptions(
            typeof(ConsoleLoggerConfigurationExtensions).Assembly,
            typeof(FileLoggerConfigurationExtensions).Assembly,
            typeof(LoggerConfigurationAsyncExtensions).Assembly,
            typeof(EnvironmentLoggerConfigurationExtensions).Assembly);
        // ControlledBy comes after ReadFrom, so LevelSwitch, not the configured minimum, decides
        // what is logged.
        builder.Services.AddSerilog(logger => logger
            .ReadFrom.Configuration(builder.Configuration, readerOptions)
            .MinimumLevel.ControlledBy(LevelSwitch));

        var services = builder.Services;
        services.Configure<AgentSettings>(builder.Configuration.GetSection("Agent"));
        services.AddHttpClient("UpdateClient");
        services.AddSingleton<HttpClient>();

        services.AddSingleton<GrpcAgentClient>();
        // IMessageSender resolves to the same GrpcAgentClient singleton, not a second instance.
        services.AddSingleton<IMessageSender>(sp => sp.GetRequiredService<GrpcAgentClient>());
        services.AddSingleton<ServerConfigValidator>();
        services.AddSingleton<ServerIdentityManager>();
        services.AddSingleton<LogFileTailer>();
        services.AddSingleton<IResourceMetricsCollector, ResourceMetricsCollector>();
        services.AddSingleton<IUpdateScanner, UpdateScanner>();
        services.AddSingleton<IInventoryCollector, InventoryCollector>();
        services.AddSingleton<ICommandExecutor, CommandExecutor>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IRegistryService, RegistryService>();
        services.AddSingleton<IWindowsServicesService, WindowsServicesService>();
        services.AddSingleton<IFileSystemService, FileSystemService>();
        services.AddSingleton<IRustDeskService, RustDeskService>();
        services.AddSingleton<IScanExecutor, ScanExecutor>();

        services.AddSingleton<IDeploymentExecutor, DeploymentExecutor>();
        services.AddSingleton<IStepExecutorFactory, StepExecutorFactory>();
        // Step executors are transient, so each resolution gets a fresh instance with no state
        // from an earlier step.
        services.AddTransient<RunCommandExecutor>();
        services.AddTransient<PowerShellExecutor>();
        services.AddTransient<BatchExecutor>();
        services.AddTransient<ShellExecutor>();
        services.AddTransient<StopServiceExecutor>();
        services.AddTransient<StartServiceExecutor>();
        services.AddTransient<RestartServiceExecutor>();
        services.AddTransient<CopyFilesExecutor>();
        services.AddTransient<InstallApplicationExecutor>();
        services.AddTransient<UninstallExecutor>();
        services.AddTransient<WaitExecutor>();
        services.AddTransient<RebootExecutor>();
        services.AddTransient<TriggerInventoryExecutor>();

        services.AddHostedService<Worker>();
        return builder.Build();
    }
}
