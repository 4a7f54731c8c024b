/*
 * Maps each deployment step type to an executor class and resolves that class from the
 * dependency-injection container on request. The mapping is fixed when the factory is built.
 * Resolution happens on every call, so each executor's registered lifetime decides whether
 * instances are shared between steps.
 */
using Taltedex.Agent.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Taltedex.Agent.Services.StepExecutors;

/// <summary>
/// Factory for getting the appropriate step executor based on step type
/// </summary>
public class StepExecutorFactory : IStepExecutorFactory
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Holds 13 entries; a step type missing from this table cannot run, even if an executor class
    /// for it exists.
    /// </summary>
    private readonly Dictionary<DeploymentStepType, Type> _executorTypes;

    public StepExecutorFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        
        // Define executor type mappings
        _executorTypes = new Dictionary<DeploymentStepType, Type>
        {
            { DeploymentStepType.RunCommand, typeof(RunCommandExecutor) },
            { DeploymentStepType.PowerShell, typeof(PowerShellExecutor) },
            { DeploymentStepType.Batch, typeof(BatchExecutor) },
            { DeploymentStepType.Shell, typeof(ShellExecutor) },
            { DeploymentStepType.StopService, typeof(StopServiceExecutor) },
            { DeploymentStepType.StartService, typeof(StartServiceExecutor) },
            { DeploymentStepType.RestartService, typeof(RestartServiceExecutor) },
            { DeploymentStepType.CopyFiles, typeof(CopyFilesExecutor) },
            { DeploymentStepType.InstallApplication, typeof(InstallApplicationExecutor) },
            { DeploymentStepType.Uninstall, typeof(UninstallExecutor) },
            { DeploymentStepType.Wait, typeof(WaitExecutor) },
            { DeploymentStepType.Reboot, typeof(RebootExecutor) },
            { DeploymentStepType.TriggerInventory, typeof(TriggerInventoryExecutor) }
        };
    }

    /// <summary>
    /// Gets the executor for the specified step type
    /// </summary>
    public IStepExecutor GetExecutor(DeploymentStepType stepType)
    {
        if (!_executorTypes.TryGetValue(stepType, out var executorType))
        {
            // An unmapped step type throws instead of returning null.
            throw new NotSupportedException($"No executor registered for step type: {stepType}");
        }

        // GetRequiredService throws InvalidOperationException if the mapped type is not registered
        // in the container; the cast relies on every mapped type implementing IStepExecutor.
        return (IStepExecutor)_serviceProvider.GetRequiredService(executorType);
    }
}
