/*
 * Answers a FetchAgentLogs request with the last TailLines lines of today's Serilog file. The
 * lines are parsed into entries and sent as one historical batch carrying the request's MessageId.
 * Only after that send succeeds is the shared LogFileTailer enabled. Any failure, including a
 * failed send, is only logged as a warning, so no answer goes back and the tailer stays as it was.
 */
using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// Sends the last lines of today's agent log as one historical batch, then turns on live tailing.
/// </summary>
public class FetchAgentLogsHandler
{
    private readonly IConfiguration _configuration;
    private readonly LogFileTailer _logFileTailer;
    private readonly ILogger _logger;

    public FetchAgentLogsHandler(IConfiguration configuration, LogFileTailer logFileTailer, ILogger logger)
    {
        _configuration = configuration;
        _logFileTailer = logFileTailer;
        _logger = logger;
    }

    public async Task HandleAsync(ServerConnection connection, ServerMessage message)
    {
        try
        {
            var batch = new AgentLogBatchMessage { RequestId = message.MessageId, IsHistorical = true };
            var basePath = LogFileTailer.GetSerilogFilePath(_configuration);
            // An empty base path also gets an empty batch instead of an error.
            if (!string.IsNullOrEmpty(basePath))
            {
                var logPath = LogFileTailer.GetTodaysLogPath(basePath);
                // A missing file (nothing logged yet today) answers with an empty batch.
                if (File.Exists(logPath))
                {
                    var lines = await ReadLastLinesAsync(logPath, message.FetchAgentLogs.TailLines);
                    // OfType drops every line for which ParseLogLine returns null, so the batch
                    // can hold fewer entries than lines were read.
                    batch.Entries.AddRange(lines.Select(LogFileTailer.ParseLogLine).OfType<AgentLogEntryMessage>());
                }
            }

            await connection.SendMessageAsync(new AgentMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                AgentLogBatch = batch
            });
            // Enabled only once the history is sent, so live tailing begins after the historical
            // batch.
            _logFileTailer.Enable();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{ServerName}] Failed to fetch agent logs", connection.ServerName);
        }
    }

    private static async Task<IEnumerable<string>> ReadLastLinesAsync(string path, int count)
    {
        // Serilog keeps the file open for writing, so it is read with shared access.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var lines = new Queue<string>();
        while (await reader.ReadLineAsync() is { } line)
        {
            lines.Enqueue(line);
            if (lines.Count > count)
                lines.Dequeue();
        }
        return lines;
    }
}
