using Google.Protobuf;

namespace Taltedex.Agent.Tests;

/// <summary>
/// Reads the request_id, success and error every request's response carries, whatever its case.
/// </summary>
internal static class Responses
{
    public static (string RequestId, bool Success, string Error) Of(AgentMessage message)
    {
        var payload = (IMessage)AgentMessage.Descriptor.Oneofs[0].Accessor.GetCaseFieldDescriptor(message).Accessor.GetValue(message);
        object Field(string name) => payload.Descriptor.FindFieldByName(name).Accessor.GetValue(payload);
        return ((string)Field("request_id"), (bool)Field("success"), (string)Field("error"));
    }

    /// <summary>Sends each request and returns its response, matched by case and request id.</summary>
    public static async Task<List<(string RequestId, bool Success, string Error)>> SendAllAsync(
        AgentHarness h, params (ServerMessage Request, AgentMessage.PayloadOneofCase ResponseCase)[] requests)
    {
        var responses = new List<(string, bool, string)>();
        foreach (var (request, responseCase) in requests)
        {
            var response = await h.SendAndWaitAsync(request, m => m.PayloadCase == responseCase && Of(m).RequestId == request.MessageId);
            responses.Add(Of(response));
        }
        return responses;
    }
}
