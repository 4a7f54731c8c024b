using Taltedex.Agent.Models;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Executes a single deployment step.
/// </summary>
public interface IStepExecutor
{
  /// <summary>
  /// The step type this executor handles.
  /// </summary>
  DeploymentStepType StepType { get; }

  /// <summary>
  /// Executes a step with the given parameters.
  /// </summary>
  Task<(int exitCode, string output, string error)> ExecuteAsync(
      StepExecutionContext context,
      CancellationToken cancellationToken);
}

/// <summary>
/// Factory for creating step executors.
/// </summary>
public interface IStepExecutorFactory
{
  /// <summary>
  /// Returns the executor whose StepType equals stepType. There should be exactly one executor
  /// registered per step type.
  /// </summary>
  IStepExecutor GetExecutor(DeploymentStepType stepType);
}
