using System.Collections.Concurrent;

namespace Taltedex.Agent.Services;

/// <summary>
/// The receivers of streamed deployment packages, by deployment id, so the chunk handlers find
/// the receiver a running deployment waits on.
/// </summary>
public static class PackageFileReceiverRegistry
{
    private static readonly ConcurrentDictionary<string, PackageFileReceiver> Receivers = new();

    public static void Register(string deploymentId, PackageFileReceiver receiver) => Receivers[deploymentId] = receiver;

    public static void Remove(string deploymentId) => Receivers.TryRemove(deploymentId, out _);

    public static PackageFileReceiver? Find(string deploymentId) => Receivers.GetValueOrDefault(deploymentId);
}
