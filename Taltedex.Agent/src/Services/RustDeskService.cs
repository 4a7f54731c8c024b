using CliWrap;
using CliWrap.Buffered;

namespace Taltedex.Agent.Services;

/// <summary>
/// Runs rustdesk.exe from RustDesk's install folder.
/// </summary>
public class RustDeskService : IRustDeskService
{
    /// <summary>
    /// RustDesk's install folder, which the inventory checks too. Program Files is empty on Linux,
    /// so there it is a RustDesk folder under the current directory.
    /// </summary>
    public static readonly string InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk");

    // RustDesk keeps its ID/relay server under this option; without it the client is unconfigured.
    private const string RendezvousServerOption = "custom-rendezvous-server";

    private readonly ILogger<RustDeskService> _logger;

    public RustDeskService(ILogger<RustDeskService> logger)
    {
        _logger = logger;
    }

    private static string ExePath => Path.GetFullPath(Path.Combine(InstallPath, "rustdesk.exe"));

    public bool IsInstalled() => File.Exists(ExePath);

    public async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default)
    {
        if (!IsInstalled())
            return false;
        var result = await RunAsync(["--option", RendezvousServerOption], cancellationToken);
        return result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.StandardOutput);
    }

    public async Task<RustDeskOperationResult> SetPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Setting RustDesk permanent password");
        return await ApplyAsync(["--password", password], cancellationToken);
    }

    public async Task<RustDeskOperationResult> ApplySettingsAsync(IDictionary<string, string> settings, CancellationToken cancellationToken = default)
    {
        if (!IsInstalled())
            return NotInstalled();
        foreach (var (key, value) in settings)
        {
            _logger.LogInformation("Setting RustDesk option {Key}", key);
            var result = await ApplyAsync(["--option", key, value], cancellationToken);
            if (!result.Success)
                return result;
        }
        return new RustDeskOperationResult { Success = true };
    }

    private async Task<RustDeskOperationResult> ApplyAsync(string[] arguments, CancellationToken cancellationToken)
    {
        if (!IsInstalled())
            return NotInstalled();

        try
        {
            var result = await RunAsync(arguments, cancellationToken);
            var output = (result.StandardOutput + result.StandardError).Trim();
            // RustDesk exits with 0 even when it refuses: a change succeeded only when it printed
            // nothing (--option) or "Done!" (--password); anything else is its error text.
            if (result.ExitCode == 0 && (output.Length == 0 || output == "Done!"))
                return new RustDeskOperationResult { Success = true };
            return new RustDeskOperationResult
            {
                Success = false,
                Error = output.Length > 0 ? output : $"rustdesk.exe exited with code {result.ExitCode}"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to run rustdesk.exe {Option}", arguments[0]);
            return new RustDeskOperationResult { Success = false, Error = ex.Message };
        }
    }

    private static RustDeskOperationResult NotInstalled() => new() { Success = false, Error = "RustDesk is not installed" };

    private static async Task<BufferedCommandResult> RunAsync(string[] arguments, CancellationToken cancellationToken)
        => await Cli.Wrap(ExePath)
            .WithArguments(arguments)
            .WithValidation(CommandResultValidation.None)
            .ExecuteBufferedAsync(cancellationToken);
}
