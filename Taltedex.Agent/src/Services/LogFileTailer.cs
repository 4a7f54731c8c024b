using Athena.Shared.Grpc;
using Microsoft.Extensions.Configuration;

namespace Taltedex.Agent.Services;

/// <summary>
/// Tails the Taltedex Serilog log file and sends new entries as AgentLogBatch messages.
/// Uses FileShare.ReadWrite so Serilog can keep writing.
/// </summary>
public class LogFileTailer : IDisposable
{
  private readonly IConfiguration _configuration;
  private IMessageSender? _messageSender;
  private volatile bool _enabled;
  private CancellationTokenSource? _tailCts;
  private Task? _tailTask;

  public LogFileTailer(IConfiguration configuration)
  {
    _configuration = configuration;
  }

  public void SetMessageSender(IMessageSender messageSender)
  {
    _messageSender = messageSender;
  }

  /// <summary>Returns true if Enable() has been called and not yet Disable()'d</summary>
  public bool IsEnabled => _enabled;

  public void Enable()
  {
    if (_enabled) return;
    _enabled = true;
    _tailCts = new CancellationTokenSource();
    _tailTask = Task.Run(() => TailLoopAsync(_tailCts.Token));
  }

  public void Disable()
  {
    // The flag is cleared before cancelling so the loop's exit does not schedule a restart.
    _enabled = false;
    _tailCts?.Cancel();
  }

  /// <summary>
  /// Extracts the raw log file path from Serilog configuration.
  /// Handles both direct File sinks and Async-wrapped file sinks.
  /// </summary>
  public static string? GetSerilogFilePath(IConfiguration configuration)
  {
    var writeToSection = configuration.GetSection("Serilog:WriteTo");
    foreach (var sink in writeToSection.GetChildren())
    {
      var name = sink["Name"];
      // The first File sink in configuration order wins.
      if (name == "File")
        return sink["Args:path"];

      if (name == "Async")
      {
        var innerSection = sink.GetSection("Args:configure");
        foreach (var innerSink in innerSection.GetChildren())
        {
          if (innerSink["Name"] == "File")
            return innerSink["Args:path"];
        }
      }
    }

    return null;
  }

  /// <summary>
  /// Resolves today's actual log file path from the Serilog date-stamped pattern.
  /// e.g. "...\Taltedex\taltedex.log" → "...\Taltedex\taltedex20260327.log"
  /// </summary>
  public static string GetTodaysLogPath(string basePath)
  {
    // This uses local time, like the rollover check in TailLoopAsync, so both agree on when the
    // day changes.
    var datePart = DateTime.Now.ToString("yyyyMMdd");
    var dir = Path.GetDirectoryName(basePath)!;
    var nameWithoutExt = Path.GetFileNameWithoutExtension(basePath); // "taltedex"
    var ext = Path.GetExtension(basePath); // ".log"
    return Path.Combine(dir, $"{nameWithoutExt}{datePart}{ext}");
  }

  /// <summary>
  /// Parses a Serilog plain-text log line into an AgentLogEntryMessage.
  /// Expected format: "2026-03-27 05:37:19.665 +00:00 [INF] TaltedexService: Message text"
  /// </summary>
  public static AgentLogEntryMessage? ParseLogLine(string line)
  {
    if (string.IsNullOrWhiteSpace(line)) return null;

    try
    {
      // Find [LVL] bracket
      var levelStart = line.IndexOf('[');
      // When there is no '[', levelStart is -1, so this search starts at index 0. The check below
      // rejects both missing brackets.
      var levelEnd = line.IndexOf(']', levelStart + 1);
      if (levelStart < 0 || levelEnd < 0) return null;

      var timestampPart = line[..levelStart].Trim();
      var level = line[(levelStart + 1)..levelEnd];
      // This skips "] ". If ']' is the last character, the range runs past the end and throws, and
      // the catch below keeps the raw line.
      var rest = line[(levelEnd + 2)..]; // skip "] "

      // Source: optional "Namespace.Type: " prefix before the message
      var sourceColonIdx = rest.IndexOf(':');
      string source;
      string message;
      // Only the first colon splits the text, and only when it is past position 0, so the source
      // never contains a colon.
      if (sourceColonIdx > 0)
      {
        source = rest[..sourceColonIdx].Trim();
        message = rest[(sourceColonIdx + 1)..].Trim();
      }
      else
      {
        source = "";
        message = rest.Trim();
      }

      // The timestamp stays 0 when the prefix does not parse as a date.
      long timestamp = 0;
      if (DateTimeOffset.TryParse(timestampPart, out var dto))
        timestamp = dto.ToUnixTimeMilliseconds();

      return new AgentLogEntryMessage
      {
        Timestamp = timestamp,
        Level = level,
        Source = source,
        Message = message,
        Exception = "",
      };
    }
    catch
    {
      // On any parse exception the whole line is kept as an INF entry, stamped with the current
      // time.
      return new AgentLogEntryMessage
      {
        Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
        Level = "INF",
        Source = "",
        Message = line,
        Exception = "",
      };
    }
  }

  private async Task TailLoopAsync(CancellationToken ct, bool fromStart = false)
  {
    var rolledOver = false;
    try
    {
      var basePath = GetSerilogFilePath(_configuration);
      // With no File sink configured, the method returns here and no restart is scheduled.
      if (string.IsNullOrEmpty(basePath)) return;

      var currentDate = DateTime.Now.Date;
      var logPath = GetTodaysLogPath(basePath);

      // Wait for file to exist (Serilog may not have created it yet)
      while (!File.Exists(logPath) && !ct.IsCancellationRequested)
        await Task.Delay(1000, ct);

      if (ct.IsCancellationRequested) return;

      using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      using var reader = new StreamReader(stream);

      // Seek to end — skip historical content; a new day's file is read from its start
      if (!fromStart)
        stream.Seek(0, SeekOrigin.End);

      var batch = new List<AgentLogEntryMessage>(50);

      while (!ct.IsCancellationRequested)
      {
        var line = reader.ReadLine();

        if (line != null)
        {
          var entry = ParseLogLine(line);
          if (entry != null)
            batch.Add(entry);

          // Send batch when full
          if (batch.Count >= 50)
          {
            await SendBatchAsync(batch);
            batch.Clear();
          }
        }
        else
        {
          // Send any accumulated entries before sleeping
          if (batch.Count > 0)
          {
            await SendBatchAsync(batch);
            batch.Clear();
          }

          // Check for midnight rollover — if the date changed, stop reading so the
          // tailer restarts below and follows Serilog onto the new day's file.
          if (DateTime.Now.Date != currentDate)
          {
            rolledOver = true;
            break;
          }

          await Task.Delay(200, ct);
        }
      }
    }
    catch (OperationCanceledException)
    {
      // Expected on cancellation
    }
    catch (Exception)
    {
      // Non-fatal — log file tailer failure shouldn't affect agent operation; the pause keeps a
      // file that cannot be opened from restarting the loop without end.
      await Task.Delay(1000, CancellationToken.None);
    }

    // Midnight rollover — if still enabled, restart for the new day's file
    if (_enabled && !ct.IsCancellationRequested)
      _ = Task.Run(() => TailLoopAsync(ct, rolledOver), ct);
  }

  private async Task SendBatchAsync(List<AgentLogEntryMessage> entries)
  {
    // Entries are dropped, not queued, while no sender is set or it is disconnected.
    var sender = _messageSender;
    if (sender == null || !sender.IsConnected || entries.Count == 0) return;

    try
    {
      var message = new AgentMessage
      {
        MessageId = Guid.NewGuid().ToString(),
        Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
        AgentLogBatch = new AgentLogBatchMessage
        {
          RequestId = "",
          IsHistorical = false,
        },
      };
      // The entries are copied into the message, so the caller can clear its list afterwards.
      message.AgentLogBatch.Entries.AddRange(entries);
      await _messageSender.SendMessageAsync(message);
    }
    catch
    {
      // Silently ignore send failures for live tailing
    }
  }

  public void Dispose()
  {
    _tailCts?.Cancel();
    try
    {
      // The wait is capped at two seconds, and any failure of the task is ignored during disposal.
      _tailTask?.Wait(TimeSpan.FromSeconds(2));
    }
    catch
    {
    }
    _tailCts?.Dispose();
  }
}
