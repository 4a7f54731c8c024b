using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// RegistryGetSubkeys: answers with the key's subkeys.
/// </summary>
public sealed class RegistryGetSubKeysHandler(IRegistryService registry, ILogger logger) : ResponseHandler(logger)
{
    /// <summary>
    /// Hive name and key path go to the registry service as sent; splitting and checking them is
    /// the service's job.
    /// </summary>
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.RegistryGetSubkeys;
        return Respond(message.MessageId, await registry.GetSubKeysAsync(request.HiveName, request.KeyPath));
    }

    /// <summary>
    /// Failure reuses Respond, so success and error answers have the same shape; only Error is set
    /// on the result.
    /// </summary>
    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new RegistrySubKeysResult { Error = error });

    /// <summary>
    /// Error is mapped to an empty string because Google.Protobuf string setters reject null.
    /// </summary>
    private static AgentMessage Respond(string requestId, RegistrySubKeysResult result) => new()
    {
        RegistrySubkeys = new RegistrySubkeysResponse
        {
            RequestId = requestId,
            Success = result.Success,
            Error = result.Error ?? string.Empty,
            SubKeys = { result.SubKeys.Select(RegistryMapping.ToMessage) }
        }
    };
}

/// <summary>
/// RegistryGetValues: answers with the key's values.
/// </summary>
public sealed class RegistryGetValuesHandler(IRegistryService registry, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.RegistryGetValues;
        return Respond(message.MessageId, await registry.GetValuesAsync(request.HiveName, request.KeyPath));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new RegistryValuesResult { Error = error });

    /// <summary>
    /// Values are copied field by field; Name, Type and Data keep the registry service's form.
    /// </summary>
    private static AgentMessage Respond(string requestId, RegistryValuesResult result) => new()
    {
        RegistryValues = new RegistryValuesResponse
        {
            RequestId = requestId,
            Success = result.Success,
            Error = result.Error ?? string.Empty,
            Values = { result.Values.Select(v => new RegistryValue { Name = v.Name, Type = v.Type, Data = v.Data }) }
        }
    };
}

/// <summary>
/// RegistrySetValue: sets a value and answers with the outcome.
/// </summary>
public sealed class RegistrySetValueHandler(IRegistryService registry, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.RegistrySetValue;
        return Respond(message.MessageId, await registry.SetValueAsync(
            request.HiveName, request.KeyPath, request.ValueName, request.ValueType, request.ValueData));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new RegistryOperationResult { Error = error });

    /// <summary>
    /// Set, delete value, create key and delete key share RegistryMapping.ToResponse and differ
    /// only in the AgentMessage slot they fill.
    /// </summary>
    private static AgentMessage Respond(string requestId, RegistryOperationResult result) =>
        new() { RegistrySetValueResult = RegistryMapping.ToResponse(requestId, result) };
}

/// <summary>
/// RegistryDeleteValue: deletes a value and answers with the outcome.
/// </summary>
public sealed class RegistryDeleteValueHandler(IRegistryService registry, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.RegistryDeleteValue;
        return Respond(message.MessageId, await registry.DeleteValueAsync(request.HiveName, request.KeyPath, request.ValueName));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new RegistryOperationResult { Error = error });

    private static AgentMessage Respond(string requestId, RegistryOperationResult result) =>
        new() { RegistryDeleteValueResult = RegistryMapping.ToResponse(requestId, result) };
}

/// <summary>
/// RegistryCreateKey: creates a key and answers with the outcome.
/// </summary>
public sealed class RegistryCreateKeyHandler(IRegistryService registry, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.RegistryCreateKey;
        return Respond(message.MessageId, await registry.CreateKeyAsync(request.HiveName, request.KeyPath));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new RegistryOperationResult { Error = error });

    private static AgentMessage Respond(string requestId, RegistryOperationResult result) =>
        new() { RegistryCreateKeyResult = RegistryMapping.ToResponse(requestId, result) };
}

/// <summary>
/// RegistryDeleteKey: deletes a key, with its subkeys when asked, and answers with the outcome.
/// </summary>
public sealed class RegistryDeleteKeyHandler(IRegistryService registry, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.RegistryDeleteKey;
        // Recursive is passed through; whether a key with subkeys can be deleted without it is
        // decided by the registry service.
        return Respond(message.MessageId, await registry.DeleteKeyAsync(request.HiveName, request.KeyPath, request.Recursive));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new RegistryOperationResult { Error = error });

    private static AgentMessage Respond(string requestId, RegistryOperationResult result) =>
        new() { RegistryDeleteKeyResult = RegistryMapping.ToResponse(requestId, result) };
}

/// <summary>
/// RegistryExportKey: answers with the key in .reg file format.
/// </summary>
public sealed class RegistryExportKeyHandler(IRegistryService registry, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.RegistryExportKey;
        // IncludeSubkeys decides whether the exported content covers only this key or its whole
        // subtree.
        return Respond(message.MessageId, await registry.ExportKeyAsync(request.HiveName, request.KeyPath, request.IncludeSubkeys));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new RegistryExportResult { Error = error });

    private static AgentMessage Respond(string requestId, RegistryExportResult result) => new()
    {
        RegistryExport = new RegistryExportResponse
        {
            RequestId = requestId,
            Success = result.Success,
            Error = result.Error ?? string.Empty,
            RegFileContent = result.RegFileContent
        }
    };
}

/// <summary>
/// RegistrySearch: answers with the keys under the start key whose names match the term.
/// </summary>
public sealed class RegistrySearchHandler(IRegistryService registry, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.RegistrySearch;
        // A max_results of 0 is left to RegistryService, which takes it as its default limit.
        return Respond(message.MessageId, await registry.SearchAsync(
            request.HiveName, request.StartKeyPath, request.SearchTerm, request.MaxResults));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new RegistrySearchResult { Error = error });

    private static AgentMessage Respond(string requestId, RegistrySearchResult result) => new()
    {
        RegistrySearchResult = new RegistrySearchResponse
        {
            RequestId = requestId,
            Success = result.Success,
            Error = result.Error ?? string.Empty,
            MatchingKeys = { result.MatchingKeys.Select(RegistryMapping.ToMessage) }
        }
    };
}

/// <summary>
/// Conversions shared by the registry handlers, so every answer maps a null error to an empty
/// string the same way.
/// </summary>
internal static class RegistryMapping
{
    public static RegistryKey ToMessage(RegistryKeyDto key) =>
        new() { Name = key.Name, FullPath = key.FullPath, HasSubKeys = key.HasSubKeys };

    public static RegistryOperationResponse ToResponse(string requestId, RegistryOperationResult result) =>
        new() { RequestId = requestId, Success = result.Success, Error = result.Error ?? string.Empty };
}
