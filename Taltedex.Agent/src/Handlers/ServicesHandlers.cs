using Athena.Shared.Grpc;
using Taltedex.Agent.Services;

namespace Taltedex.Agent.Handlers;

/// <summary>
/// ServicesGetList: answers with the Windows services, filtered by name when asked.
/// </summary>
public sealed class ServicesGetListHandler(IWindowsServicesService services, ILogger logger) : ResponseHandler(logger)
{
    /// <summary>
    /// Filter is passed as sent; an unset protobuf string arrives as empty, not null.
    /// </summary>
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message) =>
        Respond(message.MessageId, await services.GetServicesListAsync(message.ServicesGetList.Filter));

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new ServicesListResult { Error = error });

    /// <summary>
    /// Only the four list fields are sent; ServicesGetDetails is needed for the rest.
    /// </summary>
    private static AgentMessage Respond(string requestId, ServicesListResult result) => new()
    {
        ServicesList = new ServicesListResponse
        {
            RequestId = requestId,
            Success = result.Success,
            Error = result.Error ?? string.Empty,
            Services =
            {
                result.Services.Select(s => new ServiceInfo
                {
                    ServiceName = s.ServiceName,
                    DisplayName = s.DisplayName,
                    Status = s.Status,
                    StartupType = s.StartupType
                })
            }
        }
    };
}

/// <summary>
/// ServicesGetDetails: answers with everything known about one service.
/// </summary>
public sealed class ServicesGetDetailsHandler(IWindowsServicesService services, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message) =>
        Respond(message.MessageId, await services.GetServiceDetailsAsync(message.ServicesGetDetails.ServiceName));

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new ServiceDetailsResult { Error = error });

    /// <summary>
    /// A null Details leaves the message field unset; null ProcessId becomes 0 and null strings
    /// become empty, as protobuf cannot carry null there.
    /// </summary>
    private static AgentMessage Respond(string requestId, ServiceDetailsResult result) => new()
    {
        ServiceDetails = new ServiceDetailsResponse
        {
            RequestId = requestId,
            Success = result.Success,
            Error = result.Error ?? string.Empty,
            Details = result.Details is { } d ? new ServiceDetails
            {
                ServiceName = d.ServiceName,
                DisplayName = d.DisplayName,
                Status = d.Status,
                CanStop = d.CanStop,
                CanPauseAndContinue = d.CanPauseAndContinue,
                DependsOn = { d.DependsOn },
                DependentServices = { d.DependentServices },
                Description = d.Description ?? string.Empty,
                PathToExecutable = d.PathToExecutable ?? string.Empty,
                LogOnAs = d.LogOnAs ?? string.Empty,
                StartupType = d.StartupType,
                ProcessId = d.ProcessId ?? 0,
                ServiceType = d.ServiceType ?? string.Empty
            } : null
        }
    };
}

/// <summary>
/// ServicesControl: starts, stops, restarts, pauses or resumes a service and answers with its new status.
/// </summary>
public sealed class ServicesControlHandler(IWindowsServicesService services, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.ServicesControl;
        // A missing or non-positive TimeoutSeconds runs with 30: 0 or -5 become 30, while 10 stays
        // 10.
        var name = request.ServiceName;
        // IWindowsServicesService documents 0 as its default of 30 seconds, which the service itself does not apply.
        var timeout = request.TimeoutSeconds > 0 ? request.TimeoutSeconds : 30;
        // Action is lowercased first, so "Start" and "START" both match; an unknown action throws
        // before any service is touched.
        var result = await (request.Action.ToLowerInvariant() switch
        {
            "start" => services.StartServiceAsync(name, timeout),
            "stop" => services.StopServiceAsync(name, timeout),
            "restart" => services.RestartServiceAsync(name, timeout),
            "pause" => services.PauseServiceAsync(name, timeout),
            "resume" => services.ResumeServiceAsync(name, timeout),
            _ => throw new ArgumentException($"Unknown service action: {request.Action}")
        });
        return Respond(message.MessageId, result);
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new ServiceOperationResult { Error = error });

    private static AgentMessage Respond(string requestId, ServiceOperationResult result) =>
        new() { ServicesControlResult = ServicesMapping.ToResponse(requestId, result) };
}

/// <summary>
/// ServicesSetStartupType: changes a service's startup type and answers with the outcome.
/// </summary>
public sealed class ServicesSetStartupTypeHandler(IWindowsServicesService services, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.ServicesSetStartupType;
        return Respond(message.MessageId, await services.SetStartupTypeAsync(request.ServiceName, request.StartupType));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new ServiceOperationResult { Error = error });

    private static AgentMessage Respond(string requestId, ServiceOperationResult result) =>
        new() { ServicesSetStartupTypeResult = ServicesMapping.ToResponse(requestId, result) };
}

/// <summary>
/// ServicesGetRecovery: answers with what the service manager does when the service fails.
/// </summary>
public sealed class ServicesGetRecoveryHandler(IWindowsServicesService services, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message) =>
        Respond(message.MessageId, await services.GetRecoveryOptionsAsync(message.ServicesGetRecovery.ServiceName));

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new ServiceRecoveryResult { Error = error });

    /// <summary>
    /// Action types go out as enum names, the same names ServicesSetRecoveryHandler parses back, so
    /// a read-then-write round trip keeps them.
    /// </summary>
    private static AgentMessage Respond(string requestId, ServiceRecoveryResult result) => new()
    {
        ServiceRecovery = new ServiceRecoveryResponse
        {
            RequestId = requestId,
            Success = result.Success,
            Error = result.Error ?? string.Empty,
            Options = result.Options is { } o ? new ServiceRecoveryOptions
            {
                FirstFailure = o.FirstFailure.ToString(),
                SecondFailure = o.SecondFailure.ToString(),
                SubsequentFailures = o.SubsequentFailures.ToString(),
                ResetFailCountDays = o.ResetFailCountDays,
                RestartServiceDelayMs = o.RestartServiceDelayMs,
                RebootMessage = o.RebootMessage ?? string.Empty,
                Command = o.Command ?? string.Empty
            } : null
        }
    };
}

/// <summary>
/// ServicesSetRecovery: sets what the service manager does when the service fails and answers with the outcome.
/// </summary>
public sealed class ServicesSetRecoveryHandler(IWindowsServicesService services, ILogger logger) : ResponseHandler(logger)
{
    protected override async Task<AgentMessage> RespondAsync(ServerMessage message)
    {
        var request = message.ServicesSetRecovery;
        // An unset Options arrives as null from protobuf, so the first access below throws before
        // the service is called.
        var o = request.Options;
        // All three actions are parsed before the service is called, so one bad name leaves the
        // recovery settings untouched.
        var options = new ServiceRecoveryOptionsDto
        {
            // Action names are the enum's (None, Restart, Reboot, RunCommand); another name is refused.
            FirstFailure = Enum.Parse<ServiceFailureActionType>(o.FirstFailure, ignoreCase: true),
            SecondFailure = Enum.Parse<ServiceFailureActionType>(o.SecondFailure, ignoreCase: true),
            SubsequentFailures = Enum.Parse<ServiceFailureActionType>(o.SubsequentFailures, ignoreCase: true),
            ResetFailCountDays = o.ResetFailCountDays,
            RestartServiceDelayMs = o.RestartServiceDelayMs,
            RebootMessage = o.RebootMessage,
            Command = o.Command
        };
        return Respond(message.MessageId, await services.SetRecoveryOptionsAsync(request.ServiceName, options));
    }

    protected override AgentMessage Fail(ServerMessage message, string error) => Respond(message.MessageId, new ServiceOperationResult { Error = error });

    private static AgentMessage Respond(string requestId, ServiceOperationResult result) =>
        new() { ServicesSetRecoveryResult = ServicesMapping.ToResponse(requestId, result) };
}

/// <summary>
/// Shared by the control, startup-type and recovery handlers; a null NewStatus or Error becomes an
/// empty string.
/// </summary>
internal static class ServicesMapping
{
    public static ServiceOperationResponse ToResponse(string requestId, ServiceOperationResult result) => new()
    {
        RequestId = requestId,
        Success = result.Success,
        Error = result.Error ?? string.Empty,
        NewStatus = result.NewStatus ?? string.Empty
    };
}
