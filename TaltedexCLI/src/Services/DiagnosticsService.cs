using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace TaltedexCLI.Services;

/// <summary>
/// Gathers what the status, info and debug commands report about the machine, the agent's
/// service and process, its logs and its paths.
/// </summary>
public static class DiagnosticsService
{
    private const string AgentProcessName = "Taltedex.Agent";

    /// <summary>
    /// A Windows service's state; Status is "Not Installed" when the service does not exist.
    /// </summary>
    public sealed class ServiceStatus
    {
        public bool Exists { get; init; }
        public string Status { get; init; } = "Not Installed";
        public string? StartType { get; init; }
        public int? ProcessId { get; init; }
    }

    public static Dictionary<string, string> GetSystemInfo() => new()
    {
        ["Machine Name"] = Environment.MachineName,
        ["OS"] = RuntimeInformation.OSDescription,
        ["Architecture"] = RuntimeInformation.OSArchitecture.ToString(),
        ["Processor Count"] = Environment.ProcessorCount.ToString(),
        [".NET Runtime"] = RuntimeInformation.FrameworkDescription,
        ["User"] = Environment.UserName,
        ["Uptime"] = TimeSpan.FromMilliseconds(Environment.TickCount64).ToString(@"d\.hh\:mm\:ss"),
    };

    [SupportedOSPlatform("windows")]
    public static ServiceStatus GetServiceStatus(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            // Reading Status throws InvalidOperationException when no such service exists.
            var status = service.Status;
            return new ServiceStatus
            {
                Exists = true,
                Status = status.ToString(),
                StartType = service.StartType.ToString(),
                ProcessId = status == ServiceControllerStatus.Running ? QueryProcessId(service) : null,
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException)
        {
            return new ServiceStatus();
        }
    }

    /// <summary>
    /// The running agent process's rows; null when no agent process runs.
    /// </summary>
    public static Dictionary<string, string>? GetAgentProcessInfo()
    {
        var processes = Process.GetProcessesByName(AgentProcessName);
        if (processes.Length == 0)
        {
            return null;
        }

        using var process = processes[0];
        string startTime;
        try
        {
            startTime = process.StartTime.ToString("yyyy/MM/dd HH:mm:ss");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A service running as another account may refuse this to a user without admin rights.
            startTime = "Unknown";
        }

        return new Dictionary<string, string>
        {
            ["Process ID"] = process.Id.ToString(),
            ["Start Time"] = startTime,
            ["Memory"] = $"{process.WorkingSet64 / (1024 * 1024)} MB",
            ["Threads"] = process.Threads.Count.ToString(),
        };
    }

    /// <summary>
    /// The last <paramref name="count"/> lines of the newest taltedex-*.log; empty when there is none.
    /// </summary>
    public static List<string> GetRecentLogs(int count)
    {
        var logsPath = PathService.GetLogsPath(PathService.GetDataPath());
        var newest = Directory.Exists(logsPath)
            ? Directory.GetFiles(logsPath, "taltedex-*.log").OrderByDescending(File.GetLastWriteTime).FirstOrDefault()
            : null;
        if (newest is null)
        {
            return [];
        }

        // The agent's Serilog sink keeps today's file open for writing.
        using var stream = new FileStream(newest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var lines = new Queue<string>();
        while (reader.ReadLine() is { } line)
        {
            lines.Enqueue(line);
            if (lines.Count > count)
            {
                lines.Dequeue();
            }
        }

        return [.. lines];
    }

    /// <summary>
    /// Every file and folder the CLI reads, with whether it exists.
    /// </summary>
    public static Dictionary<string, (string Path, bool Exists)> GetAllPaths()
    {
        var dataPath = PathService.GetDataPath();
        var logsPath = PathService.GetLogsPath(dataPath);
        var appSettings = PathService.GetAppSettingsPath();
        var statePath = StateService.GetStatePath();
        var paths = new Dictionary<string, (string Path, bool Exists)>
        {
            ["App Settings"] = (appSettings ?? "(not found)", appSettings is not null),
            ["Install Directory"] = (PathService.DefaultInstallPath, Directory.Exists(PathService.DefaultInstallPath)),
            ["Data Directory"] = (dataPath, Directory.Exists(dataPath)),
            ["Logs Directory"] = (logsPath, Directory.Exists(logsPath)),
            ["State File"] = (statePath ?? "(no server configured)", File.Exists(statePath)),
            ["Agent Certificate (legacy)"] = (CertificateService.GetCertificatePath(), File.Exists(CertificateService.GetCertificatePath())),
            ["CA Certificate (legacy)"] = (CertificateService.GetCaCertificatePath(), File.Exists(CertificateService.GetCaCertificatePath())),
        };

        foreach (var server in ConfigService.ReadServers())
        {
            var serverPath = PathService.GetServerPath(server.Name);
            paths[$"Server Directory: {server.Name}"] = (serverPath, Directory.Exists(serverPath));
        }

        return paths;
    }

    [SupportedOSPlatform("windows")]
    private static int? QueryProcessId(ServiceController service)
    {
        // ServiceController does not expose the process id; QueryServiceStatusEx does.
        return QueryServiceStatusEx(service.ServiceHandle, ScStatusProcessInfo, out var status,
            Marshal.SizeOf<ServiceStatusProcess>(), out _) ? status.ProcessId : null;
    }

    private const int ScStatusProcessInfo = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public int ServiceType;
        public int CurrentState;
        public int ControlsAccepted;
        public int Win32ExitCode;
        public int ServiceSpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
        public int ProcessId;
        public int ServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(SafeHandle service, int infoLevel,
        out ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded);
}
