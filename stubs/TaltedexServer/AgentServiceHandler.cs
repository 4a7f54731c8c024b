// A plain stand-in for the Taltedex server, for running and testing the agent here; not the real server.
using Athena.Shared.Grpc;
using Grpc.Core;

namespace TaltedexServer;

/// <summary>The gRPC AgentService of the stand-in server; the work is done by <see cref="StandInServer"/>.</summary>
internal sealed class AgentServiceHandler(StandInServer server) : AgentService.AgentServiceBase
{
    public override Task<CertificateResponse> Register(RegisterRequest request, ServerCallContext context) =>
        Task.FromResult(server.Register(request));

    public override Task<CertificateResponse> RenewCertificate(RenewCertificateRequest request, ServerCallContext context) =>
        Task.FromResult(server.Renew(request));

    public override Task Connect(IAsyncStreamReader<AgentMessage> requestStream, IServerStreamWriter<ServerMessage> responseStream, ServerCallContext context) =>
        server.RunConnectionAsync(requestStream, responseStream, context);
}
