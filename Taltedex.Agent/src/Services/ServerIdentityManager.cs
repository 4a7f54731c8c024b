using Serilog;

namespace Taltedex.Agent.Services;

/// <summary>
/// Lays out each server's own folder under the data path and its connection log.
/// </summary>
public class ServerIdentityManager
{
    /// <summary>
    /// Creates {dataPath}/Servers/{serverName} and returns it.
    /// </summary>
    public string EnsureServerDirectory(string dataPath, string serverName)
    {
        var serverDataPath = Path.Combine(dataPath, "Servers", serverName);
        Directory.CreateDirectory(serverDataPath);
        return serverDataPath;
    }

    /// <summary>
    /// A logger that writes one server's connection events to connection.log in its folder.
    /// </summary>
    public Microsoft.Extensions.Logging.ILogger CreateServerConnectionLogger(string serverDataPath, string serverName)
    {
        var logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(serverDataPath, "connection.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                shared: true)
            .CreateLogger();
        return new Serilog.Extensions.Logging.SerilogLoggerFactory(logger, dispose: true).CreateLogger(serverName);
    }
}
