using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Tests;

public class AgentLogsTests
{
    private static string[] ReadLines(string path)
    {
        // FileShare.ReadWrite is needed because the agent's logger still has the file open for
        // writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        // RemoveEmptyEntries drops the empty piece after the final newline.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public async Task FetchAgentLogs_sends_the_last_lines_as_history_then_new_lines_live()
    {
        await using var h = await AgentHarness.StartAsync();
        var logger = h.Host.Services.GetRequiredService<ILogger<AgentLogsTests>>();
        var logPath = LogFileTailer.GetTodaysLogPath(Path.Combine(h.DataPath, "Logs", "taltedex-.log"));
        logger.LogWarning("history marker");
        // Polls for up to 100 × 100 ms = 10 s until the marker has reached the file.
        for (var i = 0; i < 100 && !(File.Exists(logPath) && ReadLines(logPath).Any(l => l.Contains("history marker"))); i++)
            await Task.Delay(100);

        var fetch = new ServerMessage { FetchAgentLogs = new FetchAgentLogsRequest { TailLines = 5 } };
        var batch = (await h.SendAndWaitAsync(fetch, m => m.AgentLogBatch?.RequestId == fetch.MessageId)).AgentLogBatch;

        // The agent keeps logging and the file only grows: the batch must be its last five lines
        // as they stood at some moment after the marker was written.
        Assert.True(batch.IsHistorical);
        var lines = ReadLines(logPath);
        var marker = Array.FindIndex(lines, l => l.Contains("history marker"));
        // Candidate ends run from marker + 1 to lines.Length; with the marker at index 10 of 20
        // lines, that is 11 to 20. Lines that don't parse drop out before the comparison.
        Assert.Contains(Enumerable.Range(marker + 1, lines.Length - marker), end =>
            lines[Math.Max(0, end - 5)..end].Select(LogFileTailer.ParseLogLine).OfType<AgentLogEntryMessage>().SequenceEqual(batch.Entries));

        // Tailing starts in the background at the end of the file, so the line is written until it arrives.
        using var stop = new CancellationTokenSource();
        var writer = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                logger.LogWarning("live marker");
                await Task.Delay(200);
            }
        });
        var live = await h.WaitForAsync(m => m.AgentLogBatch is { IsHistorical: false } b && b.Entries.Any(e => e.Message == "live marker"));
        stop.Cancel();
        await writer;
        // LogWarning reaches the batch as level "WRN".
        Assert.Equal("WRN", live.AgentLogBatch.Entries.First(e => e.Message == "live marker").Level);
    }

    [Fact]
    public void ParseLogLine_splits_timestamp_level_source_and_message_at_the_first_colon()
    {
        var entry = LogFileTailer.ParseLogLine("2026-03-27 05:37:19.665 +00:00 [INF] Taltedex.Agent.Worker: Sent: 3 modules")!;

        // The +00:00 offset makes the timestamp UTC, sent as Unix milliseconds.
        Assert.Equal(DateTimeOffset.Parse("2026-03-27T05:37:19.665Z").ToUnixTimeMilliseconds(), entry.Timestamp);
        // Only the first colon after the source splits, so "Sent: 3 modules" keeps its own colon.
        Assert.Equal(("INF", "Taltedex.Agent.Worker", "Sent: 3 modules"), (entry.Level, entry.Source, entry.Message));
    }

    [Fact]
    public void ParseLogLine_skips_a_line_without_a_level_and_keeps_one_ending_at_the_bracket_whole()
    {
        Assert.Null(LogFileTailer.ParseLogLine("   at Taltedex.Agent.Worker.ExecuteAsync()"));

        var entry = LogFileTailer.ParseLogLine("2026-03-27 05:37:19.665 +00:00 [ERR]")!;
        // With nothing after the bracket, the level falls back to INF, the source is empty and the
        // whole line is the message.
        Assert.Equal(("INF", "", "2026-03-27 05:37:19.665 +00:00 [ERR]"), (entry.Level, entry.Source, entry.Message));
    }
}
