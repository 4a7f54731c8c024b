namespace Taltedex.Agent.Services;

/// <summary>
/// Drives the installed RustDesk program through its own command-line options.
/// </summary>
public interface IRustDeskService
{
    /// <summary>
    /// Whether rustdesk.exe is in RustDesk's install folder.
    /// </summary>
    bool IsInstalled();

    /// <summary>
    /// Whether RustDesk already has a rendezvous server set.
    /// </summary>
    Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets RustDesk's permanent password.
    /// </summary>
    Task<RustDeskOperationResult> SetPasswordAsync(string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets each RustDesk option named in settings to its value.
    /// </summary>
    Task<RustDeskOperationResult> ApplySettingsAsync(IDictionary<string, string> settings, CancellationToken cancellationToken = default);
}

/// <summary>
/// The outcome of a RustDesk change.
/// </summary>
public class RustDeskOperationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
