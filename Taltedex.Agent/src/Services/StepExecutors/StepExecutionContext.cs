using Taltedex.Agent.Models;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Context information passed to step executors during step execution
/// </summary>
public class StepExecutionContext
{
    public string DeploymentId { get; set; } = string.Empty;
    public string DeploymentPath { get; set; } = string.Empty;
    /// <summary>
    /// Set by whoever builds the context; executors read it without a null check.
    /// </summary>
    public DeploymentManifestStep Step { get; set; } = null!;
    
    /// <summary>
    /// Callback to send progress updates during step execution.
    /// Parameters: (message, isError)
    /// Executors can use this to send incremental output to Core during long-running operations.
    /// </summary>
    public Func<string, bool, Task> ProgressCallback { get; set; } = (_, _) => Task.CompletedTask;

    /// <summary>
    /// Gets the full path to a file within the deployment directory
    /// </summary>
    public string GetFilePath(string fileName) => Path.Combine(DeploymentPath, fileName);
}
