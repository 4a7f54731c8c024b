using System.Runtime.Versioning;

namespace Taltedex.Agent.Helpers;

/// <summary>
/// One-time Windows setup at start: the agent's folder on the machine PATH (so TaltedexCLI can be
/// run from anywhere) and an Event Viewer view of the agent's events. Nothing elsewhere.
/// </summary>
public static class StartupHelper
{
    public static void EnsureAgentInSystemPath(ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
            return;
        // The trailing separator is trimmed so "C:\Agent\" is stored and compared as "C:\Agent".
        AddToMachinePath(logger, AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    }

    [SupportedOSPlatform("windows")]
    private static void AddToMachinePath(ILogger logger, string folder)
    {
        var path = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? string.Empty;
        // Case-insensitive, ignoring trailing backslashes, so an existing entry is found and PATH
        // does not grow on every start.
        if (path.Split(';').Any(p => string.Equals(p.TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase)))
            return;
        // Trailing semicolons are trimmed first to avoid an empty entry: "C:\A;" plus the folder
        // becomes "C:\A;C:\Agent".
        Environment.SetEnvironmentVariable("PATH", path.TrimEnd(';') + ";" + folder, EnvironmentVariableTarget.Machine);
        logger.LogInformation("Added {Folder} to the system PATH", folder);
    }

    public static void EnsureEventViewerCustomView(ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
            return;
        var viewsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Event Viewer", "Views");
        var viewPath = Path.Combine(viewsFolder, "TaltedexAgent.xml");
        // An existing view file is never overwritten, so changes to the XML below reach only
        // machines without one.
        if (File.Exists(viewPath))
            return;
        Directory.CreateDirectory(viewsFolder);
        // The query matches both provider names, so events written under either appear in one
        // view.
        File.WriteAllText(viewPath, """
            <ViewerConfig>
              <QueryConfig>
                <QueryParams><Simple><Channel>Application</Channel><Source>Taltedex.Agent,Taltedex Agent</Source></Simple></QueryParams>
                <QueryNode>
                  <Name>Taltedex Agent</Name>
                  <QueryList><Query Id="0" Path="Application"><Select Path="Application">*[System[Provider[@Name='Taltedex.Agent' or @Name='Taltedex Agent']]]</Select></Query></QueryList>
                </QueryNode>
              </QueryConfig>
            </ViewerConfig>
            """);
        logger.LogInformation("Created Event Viewer view {Path}", viewPath);
    }
}
