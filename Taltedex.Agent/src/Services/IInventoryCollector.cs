using Athena.Shared.DTOs;

namespace Taltedex.Agent.Services;

/// <summary>
/// Collects the machine's inventory, module by module.
/// </summary>
public interface IInventoryCollector
{
    /// <summary>
    /// Yields each inventory module as it is collected; a module that fails is skipped.
    /// </summary>
    IAsyncEnumerable<(string moduleName, object data)> CollectInventoryStreamingAsync(InventoryContext? context = null, CancellationToken cancellationToken = default);

    Task<InventoryDto> CollectFullInventoryAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The machine's current resource use.
/// </summary>
public interface IResourceMetricsCollector
{
    ResourceMetricsDto GetCurrentMetrics();
}
