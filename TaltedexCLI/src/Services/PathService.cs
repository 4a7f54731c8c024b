namespace TaltedexCLI.Services;

/// <summary>
/// Resolves where the agent's settings, data and logs live.
/// </summary>
public static class PathService
{
    /// <summary>
    /// Program Files\Taltedex.
    /// </summary>
    public static string DefaultInstallPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Taltedex");

    /// <summary>
    /// The first appsettings.json found in the current directory, Program Files\Taltedex or
    /// Program Files (x86)\Taltedex; null when none holds one.
    /// </summary>
    public static string? GetAppSettingsPath()
    {
        string[] folders =
        [
            Directory.GetCurrentDirectory(),
            DefaultInstallPath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Taltedex")
        ];
        return folders.Select(folder => Path.Combine(folder, "appsettings.json")).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Agent:DataPath with environment variables expanded; empty means the folder the agent's
    /// Worker falls back to.
    /// </summary>
    public static string GetDataPath()
    {
        var configured = Environment.ExpandEnvironmentVariables(ConfigService.ReadValue("DataPath") as string ?? "");
        return configured.Length > 0
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Taltedex");
    }

    /// <summary>
    /// The folder of the agent's daily taltedex-YYYYMMDD.log files.
    /// </summary>
    public static string GetLogsPath(string dataPath) => Path.Combine(dataPath, "Logs");

    /// <summary>
    /// The folder the agent keeps for one server: its state.json, agent.pfx and ca.crt.
    /// </summary>
    public static string GetServerPath(string serverName) => Path.Combine(GetDataPath(), "Servers", serverName);
}
