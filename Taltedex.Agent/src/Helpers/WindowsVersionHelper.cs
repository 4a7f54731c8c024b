using Microsoft.Win32;

namespace Taltedex.Agent.Helpers;

/// <summary>
/// Reads the Windows version key of the registry; every value is null where it cannot be read.
/// </summary>
public static class WindowsVersionHelper
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    private static object? Read(string valueName)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            return key?.GetValue(valueName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string? GetProductName() => Read("ProductName") as string;

    public static string? GetDisplayVersion() => Read("DisplayVersion") as string ?? Read("ReleaseId") as string;

    /// <summary>
    /// The build with its update revision, e.g. 22631.4460.
    /// </summary>
    public static string? GetFullBuild()
    {
        var build = Read("CurrentBuild") as string;
        return build == null ? null : Read("UBR") is int ubr ? $"{build}.{ubr}" : build;
    }

    public static string? GetRegisteredOwner() => Read("RegisteredOwner") as string;

    public static DateTime? GetInstallDate()
        => Read("InstallDate") is int seconds ? DateTimeOffset.FromUnixTimeSeconds((uint)seconds).LocalDateTime : null;
}
