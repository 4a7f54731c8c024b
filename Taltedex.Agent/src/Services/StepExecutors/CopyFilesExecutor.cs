using Taltedex.Agent.Models;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executes CopyFiles steps: copies FileName (a file or folder in the deployment path) into the
/// DestinationPath folder, overwriting files that are already there.
/// </summary>
public class CopyFilesExecutor : IStepExecutor
{
    private readonly ILogger<CopyFilesExecutor> _logger;

    public CopyFilesExecutor(ILogger<CopyFilesExecutor> logger)
    {
        _logger = logger;
    }

    public DeploymentStepType StepType => DeploymentStepType.CopyFiles;

    public async Task<(int exitCode, string output, string error)> ExecuteAsync(
        StepExecutionContext context,
        CancellationToken cancellationToken)
    {
        var step = context.Step;
        if (string.IsNullOrEmpty(step.FileName) || string.IsNullOrEmpty(step.DestinationPath))
        {
            return (1, string.Empty, "CopyFiles step requires FileName and DestinationPath");
        }

        var source = context.GetFilePath(step.FileName);
        var destination = step.DestinationPath;
        _logger.LogInformation("Copying {Source} to {Destination}", source, destination);

        // A file keeps its name in the destination; a folder's contents keep their relative paths.
        var files = Directory.Exists(source)
            ? Directory.GetFiles(source, "*", SearchOption.AllDirectories)
                .Select(f => (From: f, To: Path.Combine(destination, Path.GetRelativePath(source, f))))
                .ToList()
            : [(From: source, To: Path.Combine(destination, Path.GetFileName(source)))];

        foreach (var (from, to) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to, overwrite: true);
            await context.ProgressCallback($"Copied {to}", false);
        }

        return (0, $"Copied {files.Count} file(s) to {destination}", string.Empty);
    }
}
