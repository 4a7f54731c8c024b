using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Google.Protobuf;
using Athena.Shared.Contracts.OsRequirement;
using Taltedex.Agent.Models;
using TaskStatus = Athena.Shared.Grpc.TaskStatus;

namespace Taltedex.Agent.Tests;

public class DeploymentsTests
{
    /// <summary>
    /// Id and Name are the command text, so a StepResult's StepName is the command itself.
    /// </summary>
    private static DeploymentManifestStep Shell(string command, bool continueOnError = false) =>
        new() { Id = command, Name = command, StepType = DeploymentStepType.Shell, Command = command, ContinueOnError = continueOnError };

    /// <summary>
    /// The manifest is written as the last entry, after the given files.
    /// </summary>
    private static byte[] Bundle(DeploymentManifestStep[] steps, params (string Name, string Content)[] files)
    {
        using var stream = new MemoryStream();
        // The inner using closes the archive, which writes the zip's central directory before
        // ToArray reads the stream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in files.Append(("manifest.json", JsonSerializer.Serialize(new DeploymentManifest { Steps = steps.ToList() }))))
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// With no URL the bundle has to come by stream, which is what StreamAsync sends.
    /// </summary>
    private static ServerMessage Deployment(string url = "", string hash = "") => new()
    {
        ExecuteDeployment = new ExecuteDeploymentRequest { DeploymentId = Guid.NewGuid().ToString(), PackageName = "test", PackageUrl = url, PackageHash = hash }
    };

    /// <summary>
    /// Sends the deployment, then its bundle in PackageTransferStart and 1000-byte chunks; only the
    /// transfer carries the hash, so the receiver alone checks it.
    /// </summary>
    private static async Task<string> StreamAsync(AgentHarness h, byte[] bundle, string? hash = null)
    {
        // The default is the lowercase hex SHA-256 of the bundle, 64 characters long.
        hash ??= Convert.ToHexStringLower(SHA256.HashData(bundle));
        var message = Deployment();
        var id = message.ExecuteDeployment.DeploymentId;
        await h.Server.SendAsync(message);
        // The agent acknowledges before it registers the receiver, and it drops chunks that come
        // before; the receiver creates the bundle file just before registering.
        var bundlePath = Path.GetFullPath(Path.Combine(@"C:\ProgramData\Taltedex\Deployments", id, "bundle.zip"));
        // Waits for up to 1000 × 10 ms = 10 s; after that the transfer is sent regardless.
        for (var i = 0; i < 1000 && !File.Exists(bundlePath); i++)
            await Task.Delay(10);
        // A 2500-byte bundle becomes chunks of 1000, 1000 and 500 bytes, indices 0 to 2, with
        // IsLast on index 2.
        var chunks = bundle.Chunk(1000).ToList();
        await h.Server.SendAsync(new ServerMessage { PackageTransferStart = new PackageTransferStart { DeploymentId = id, TotalSize = bundle.Length, TotalChunks = chunks.Count, PackageHash = hash } });
        for (var i = 0; i < chunks.Count; i++)
            await h.Server.SendAsync(new ServerMessage { PackageDataChunk = new PackageDataChunk { DeploymentId = id, ChunkIndex = i, Data = ByteString.CopyFrom(chunks[i]), IsLast = i == chunks.Count - 1 } });
        return id;
    }

    private static async Task<DeploymentResultMessage> ResultAsync(AgentHarness h, string id) =>
        (await h.WaitForAsync(m => m.PayloadCase == AgentMessage.PayloadOneofCase.DeploymentResult && m.DeploymentResult.DeploymentId == id)).DeploymentResult;

    private static List<StepResultMessage> StepResults(AgentHarness h, string id) => h.Server.ReceivedMessages
        .Where(m => m.PayloadCase == AgentMessage.PayloadOneofCase.StepResult && m.StepResult.DeploymentId == id).Select(m => m.StepResult).ToList();

    private static List<DeploymentProgressMessage> Progress(AgentHarness h, string id) => h.Server.ReceivedMessages
        .Where(m => m.PayloadCase == AgentMessage.PayloadOneofCase.DeploymentProgress && m.DeploymentProgress.DeploymentId == id).Select(m => m.DeploymentProgress).ToList();

    [Fact]
    public async Task BundleByUrlAndByStream_RunShellAndCopyFilesSteps_WithProgressStepResultsAndCompleted()
    {
        await using var h = await AgentHarness.StartAsync();
        var target = Path.Combine(h.DataPath, "copied");
        var bundle = Bundle(
            [
                new() { Id = "1", Name = "script", StepOrder = 1, StepType = DeploymentStepType.Shell, FileName = "install.sh" },
                new() { Id = "2", Name = "copy", StepOrder = 2, StepType = DeploymentStepType.CopyFiles, FileName = "payload", DestinationPath = target }
            ],
            ("install.sh", "#!/bin/bash\necho installed\n"), ("payload/a.txt", "A"));
        using var http = new HttpListener();
        // FreePort's listener is closed on return, so the port it read is free for HttpListener to
        // take.
        http.Prefixes.Add($"http://127.0.0.1:{FreePort()}/");
        http.Start();
        // Every request gets the same bundle, whatever its path.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(bundle);
                context.Response.Close();
            }
        });

        // By URL, the hash travels in ExecuteDeployment itself.
        var byUrl = Deployment(http.Prefixes.First() + "bundle.zip", Convert.ToHexStringLower(SHA256.HashData(bundle)));
        await h.Server.SendAsync(byUrl);
        var urlId = byUrl.ExecuteDeployment.DeploymentId;
        var urlResult = await ResultAsync(h, urlId);
        // The URL deployment has already finished here, so the streamed one is not refused as
        // busy.
        var streamedResult = await ResultAsync(h, await StreamAsync(h, bundle));

        foreach (var result in new[] { urlResult, streamedResult })
        {
            Assert.Equal(TaskStatus.Completed, result.Status);
            Assert.Contains("installed", result.Output);
            Assert.Equal(2, StepResults(h, result.DeploymentId).Count(s => s.Status == TaskStatus.Completed));
        }
        // CopyFiles copies the contents of "payload", so a.txt lands directly in the target.
        Assert.Equal("A", File.ReadAllText(Path.Combine(target, "a.txt")));
        var phases = Progress(h, urlId).Select(p => p.Phase).ToList();
        Assert.Contains("Downloading", phases);
        // Cleanup phases may come after Completed, so they are skipped in this check.
        Assert.Equal("Completed", phases.Last(p => p != "Cleanup"));
    }

    [Fact]
    public async Task StreamedBundleWithAWrongHash_Fails_WithTheMismatch_AndAnEntryOutsideItsFolder_IsNotWritten()
    {
        await using var h = await AgentHarness.StartAsync();

        // All zeros, the same length as a SHA-256 hex digest.
        var result = await ResultAsync(h, await StreamAsync(h, Bundle([Shell("true")]), hash: new string('0', 64)));
        // "../outside.txt" resolves to the Deployments folder, one level above this deployment's
        // own folder.
        var outside = await ResultAsync(h, await StreamAsync(h, Bundle([Shell("true")], ("../outside.txt", "A"))));

        Assert.Equal(TaskStatus.Failed, result.Status);
        Assert.Contains("hash mismatch", result.Error);
        Assert.Equal(TaskStatus.Failed, outside.Status);
        Assert.Contains("outside the deployment folder", outside.Error);
        // Checked where the entry would have landed.
        Assert.False(File.Exists(Path.GetFullPath(Path.Combine(@"C:\ProgramData\Taltedex\Deployments", "outside.txt"))));
    }

    [Fact]
    public async Task ShellStep_QuotesInItsCommandOrArguments_ReachBashWhole()
    {
        await using var h = await AgentHarness.StartAsync();
        // Quoted arguments must reach the script as one argument, so $1 is "one two".
        var script = new DeploymentManifestStep { Id = "s", Name = "s", StepType = DeploymentStepType.Shell, FileName = "echo.sh", Arguments = "\"one two\"" };

        // Unquoted, echo would print "a b"; the two spaces survive only if the quotes reach bash.
        var id = await StreamAsync(h, Bundle([Shell("echo \"a  b\""), script], ("echo.sh", "#!/bin/bash\necho \"[$1]\"\n")));
        var result = await ResultAsync(h, id);

        Assert.Equal(TaskStatus.Completed, result.Status);
        Assert.Contains("a  b", result.Output);
        Assert.Contains("[one two]", result.Output);
    }

    /// <summary>
    /// Either way the deployment fails; ContinueOnError only decides whether the second step still
    /// runs, giving 1 or 2 step results.
    /// </summary>
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    public async Task FailingStep_StopsTheRest_UnlessContinueOnError(bool continueOnError, int stepsRun)
    {
        await using var h = await AgentHarness.StartAsync();

        var id = await StreamAsync(h, Bundle([Shell("exit 3", continueOnError), Shell("echo after")]));
        var result = await ResultAsync(h, id);

        Assert.Equal(TaskStatus.Failed, result.Status);
        Assert.Equal(stepsRun, StepResults(h, id).Count);
        Assert.Equal((TaskStatus.Failed, 3), (StepResults(h, id)[0].Status, StepResults(h, id)[0].ExitCode));
    }

    [Fact]
    public async Task StepForAnotherOs_IsSkipped_AndAStepPastItsTimeout_IsTimeout()
    {
        await using var h = await AgentHarness.StartAsync();
        var windowsOnly = Shell("echo windows");
        // A Win11-only step produces no StepResult on this host, only a skip line in the progress.
        windowsOnly.OsCondition = (int)OsRequirement.Win11;
        var slow = Shell("sleep 30");
        // The one-second timeout gives the step Timeout and the deployment Failed.
        slow.TimeoutSeconds = 1;

        var id = await StreamAsync(h, Bundle([windowsOnly, slow]));
        var result = await ResultAsync(h, id);

        var step = Assert.Single(StepResults(h, id));
        Assert.Equal(("sleep 30", TaskStatus.Timeout), (step.StepName, step.Status));
        Assert.Contains(Progress(h, id), p => p.OutputLine == "Step skipped: OS condition not met");
        Assert.Equal(TaskStatus.Failed, result.Status);
    }

    [Fact]
    public async Task DeploymentWhileOneRuns_IsRejectedAsBusy_AndCancelTaskCancelsTheFirst()
    {
        await using var h = await AgentHarness.StartAsync();
        var id = await StreamAsync(h, Bundle([Shell("sleep 30")]));
        // Waiting for "Running step" means the first deployment is executing before the second is
        // sent.
        await h.WaitForAsync(m => m.PayloadCase == AgentMessage.PayloadOneofCase.DeploymentProgress
            && m.DeploymentProgress.DeploymentId == id && m.DeploymentProgress.StatusMessage.StartsWith("Running step"));

        // No bundle is ever sent for this one; it is refused as busy without needing one.
        var second = Deployment();
        await h.Server.SendAsync(second);
        var busy = await ResultAsync(h, second.ExecuteDeployment.DeploymentId);
        await h.Server.SendAsync(new ServerMessage { CancelTask = new CancelTaskRequest { TaskId = id } });
        var cancelled = await ResultAsync(h, id);

        Assert.Equal(TaskStatus.Failed, busy.Status);
        Assert.Contains("busy", busy.Error);
        Assert.Equal(TaskStatus.Cancelled, cancelled.Status);
    }

    /// <summary>
    /// Port 0 lets the system pick a free port; the listener is released on return, so the port can
    /// be reused.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
