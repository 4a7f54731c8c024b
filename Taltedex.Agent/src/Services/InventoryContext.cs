/*
 * Pairs a cab file URL with its hash; records compare by value.
 */
namespace Taltedex.Agent.Services;

public record InventoryContext(
    string CabFileUrl,
    string CabFileHash);
