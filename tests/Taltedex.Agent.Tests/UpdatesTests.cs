using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Tests;

public class UpdatesTests
{
    /// <summary>
    /// This is set far above the running version so the update is never skipped for being old.
    /// </summary>
    private const string Newer = "99.0.0";

    // The binary is UTF-8 text so the stand-in CA can sign it: its signature covers SHA-256(text).
    private static (byte[] Binary, string Hash, string Text) MakeBinary()
    {
        // The Guid gives each test its own binary and hash, so no staged file or cached result can
        // match.
        var text = $"agent build {Guid.NewGuid()}";
        var binary = Encoding.UTF8.GetBytes(text);
        return (binary, Convert.ToHexString(SHA256.HashData(binary)), text);
    }

    private static AgentUpdateNotificationRequest Notification(string hash, string signature, long size, string version = Newer, string url = "")
        => new() { UpdateId = Guid.NewGuid().ToString(), TargetVersion = version, DownloadUrl = url, Sha256Hash = hash, Size = size, Signature = signature };

    private static async Task SendByChunksAsync(AgentHarness h, AgentUpdateNotificationRequest update, byte[] binary)
    {
        // "agent build " is 12 bytes plus a 36-character Guid, which makes 48 bytes. That splits
        // into three chunks of 16.
        var chunks = binary.Chunk(16).ToArray();
        await h.Server.SendAsync(new ServerMessage { AgentUpdate = update });
        await h.Server.SendAsync(new ServerMessage { AgentBinaryTransferStart = new AgentBinaryTransferStart
        {
            UpdateId = update.UpdateId, Version = update.TargetVersion, TotalSize = binary.Length,
            TotalChunks = chunks.Length, Sha256Hash = update.Sha256Hash, Signature = update.Signature
        } });
        // Only the final chunk has IsLast set.
        for (var i = 0; i < chunks.Length; i++)
            await h.Server.SendAsync(new ServerMessage { AgentBinaryDataChunk = new AgentBinaryDataChunk
            {
                UpdateId = update.UpdateId, ChunkIndex = i, Data = Google.Protobuf.ByteString.CopyFrom(chunks[i]), IsLast = i == chunks.Length - 1
            } });
    }

    // Waits for the final report (Failed or Skipped) and returns every status of the update in order.
    private static async Task<List<AgentUpdateStatusMessage>> StatusesAsync(AgentHarness h, string updateId)
    {
        await h.WaitForAsync(m => m.PayloadCase == AgentMessage.PayloadOneofCase.AgentUpdateStatus
            && m.AgentUpdateStatus.UpdateId == updateId && m.AgentUpdateStatus.Status is "Failed" or "Skipped");
        return h.Server.ReceivedMessages.Where(m => m.PayloadCase == AgentMessage.PayloadOneofCase.AgentUpdateStatus
            && m.AgentUpdateStatus.UpdateId == updateId).Select(m => m.AgentUpdateStatus).ToList();
    }

    /// <summary>
    /// A binary that fails verification must not remain at this path.
    /// </summary>
    private static string StagedBinary(AgentHarness h) => Path.Combine(h.DataPath, "updates", "pending", "Taltedex.Agent.exe");

    [Fact]
    public async Task Binary_sent_in_chunks_is_verified_and_reaches_the_apply_step()
    {
        await using var h = await AgentHarness.StartAsync();
        var (binary, hash, text) = MakeBinary();
        var update = Notification(hash, h.Server.SignWithCa(text), binary.Length);

        await SendByChunksAsync(h, update, binary);

        var statuses = await StatusesAsync(h, update.UpdateId);
        // The run ends in Failed only because the apply step cannot run here.
        Assert.Equal(new[] { "Downloading", "Downloading", "Verified", "Applying", "Failed" }, statuses.Select(s => s.Status));
        // Applying runs schtasks, which this platform lacks.
        Assert.Contains("schtasks", statuses[^1].Message);
        Assert.All(statuses, s => Assert.Equal(Newer, s.TargetVersion));
    }

    [Fact]
    public async Task Update_by_url_is_downloaded_with_progress_verified_and_reaches_the_apply_step()
    {
        await using var h = await AgentHarness.StartAsync();
        var (binary, hash, text) = MakeBinary();
        // Binding port 0 picks a free port. The probe is stopped so HttpListener can take that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        http.Start();
        // This serves exactly one request, the agent's download.
        _ = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            // Content-Length gives the agent a total to work out PercentComplete against, which
            // reaches 100.
            context.Response.ContentLength64 = binary.Length;
            await context.Response.OutputStream.WriteAsync(binary);
            context.Response.Close();
        });
        var update = Notification(hash, h.Server.SignWithCa(text), binary.Length, url: $"http://127.0.0.1:{port}/agent.exe");

        await h.Server.SendAsync(new ServerMessage { AgentUpdate = update });

        var statuses = await StatusesAsync(h, update.UpdateId);
        Assert.Contains(statuses, s => s.Status == "Downloading" && s.PercentComplete == 100);
        // How many Downloading reports arrive can vary, so they are left out of the ordered check.
        Assert.Equal(new[] { "Verified", "Applying", "Failed" }, statuses.Select(s => s.Status).Where(s => s != "Downloading"));
    }

    [Theory]
    [InlineData(true, "SHA-256 hash verification failed")]
    [InlineData(false, "Signature verification failed")]
    [InlineData(null, "Signature verification failed")]
    public async Task Tampered_binary_or_bad_or_missing_signature_is_refused_reported_and_removed(bool? tamper, string reason)
    {
        await using var h = await AgentHarness.StartAsync();
        var (binary, hash, text) = MakeBinary();
        // null: the binary is intact but comes with no signature at all.
        var update = Notification(hash, tamper is null ? "" : h.Server.SignWithCa(tamper == true ? text : text + " forged"), binary.Length);
        if (tamper == true)
            binary[0] ^= 0xFF;

        await SendByChunksAsync(h, update, binary);

        var statuses = await StatusesAsync(h, update.UpdateId);
        // Both refusals come before Verified, so nothing reaches the apply step.
        Assert.Equal(new[] { "Downloading", "Downloading", "Failed" }, statuses.Select(s => s.Status));
        Assert.Equal(reason, statuses[^1].Message);
        Assert.False(File.Exists(StagedBinary(h)));
    }

    [Fact]
    public async Task Version_not_newer_is_skipped_and_a_transfer_without_its_notification_refused()
    {
        await using var h = await AgentHarness.StartAsync();
        // The running version is used as the target, so it is not newer.
        var current = h.Host.Services.GetRequiredService<IUpdateService>().CurrentVersion;
        var (binary, hash, text) = MakeBinary();
        var update = Notification(hash, h.Server.SignWithCa(text), binary.Length, version: current);

        await SendByChunksAsync(h, update, binary);

        // The transfer that followed had no pending update to belong to.
        var refused = await h.WaitForAsync(m => m.AgentUpdateStatus?.UpdateId == update.UpdateId && m.AgentUpdateStatus.Status == "Failed");
        Assert.Contains("No update notification", refused.AgentUpdateStatus.Message);
        var statuses = await StatusesAsync(h, update.UpdateId);
        // Failed and Skipped may arrive in either order, so they are sorted before comparing.
        Assert.Equal(new[] { "Failed", "Skipped" }, statuses.Select(s => s.Status).Order());
        Assert.Contains(current, statuses.Single(s => s.Status == "Skipped").Message);
    }
}
