using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Athena.Shared.Grpc;
using Grpc.Core;
using Grpc.Net.Client;
using Taltedex.Agent.Configuration;
using Microsoft.Extensions.Options;

namespace Taltedex.Agent.Services;

/// <summary>
/// Makes the gRPC calls to one server with the agent's client certificate. The shared instance
/// from the container serves instead as the IMessageSender for every connected server.
/// </summary>
public class GrpcAgentClient : IMessageSender, IDisposable
{
    private readonly ILogger<GrpcAgentClient> _logger;
    private readonly IOptionsMonitor<AgentSettings> _settingsMonitor;
    private readonly IResourceMetricsCollector _metricsCollector;
    private ServerEntry? _serverEntry;
    private CertificateManager? _certificateManager;
    private ServerConnectionManager? _connectionManager;
    private GrpcChannel? _channel;

    public GrpcAgentClient(
        ILogger<GrpcAgentClient> logger,
        IOptionsMonitor<AgentSettings> settingsMonitor,
        IResourceMetricsCollector metricsCollector)
    {
        _logger = logger;
        _settingsMonitor = settingsMonitor;
        _metricsCollector = metricsCollector;
    }

    private AgentSettings Settings => _settingsMonitor.CurrentValue;

    public void SetServerEntry(ServerEntry serverEntry) => _serverEntry = serverEntry;

    public void SetCertificateManager(CertificateManager certificateManager) => _certificateManager = certificateManager;

    public void SetConnectionManager(ServerConnectionManager connectionManager) => _connectionManager = connectionManager;

    /// <summary>
    /// True if any server connection is up; false when no connection manager has been set.
    /// </summary>
    public bool IsConnected => _connectionManager?.Connections.Any(c => c.State == ServerConnectionState.Connected) ?? false;

    /// <summary>
    /// Broadcasts to every connection; with no connection manager it throws at once instead of
    /// returning a faulted task.
    /// </summary>
    public Task SendMessageAsync(AgentMessage message)
        => _connectionManager?.BroadcastMessageAsync(message)
           ?? throw new InvalidOperationException("Not connected to any server");

    /// <summary>
    /// Computed on each access, so every call gets a fresh deadline from the current timeout
    /// setting.
    /// </summary>
    private DateTime Deadline => DateTime.UtcNow.AddSeconds(Settings.ConnectionTimeoutSeconds);

    private CertificateManager CertificateManager
        => _certificateManager ?? throw new InvalidOperationException("No certificate manager set");

    private AgentService.AgentServiceClient CreateClient()
    {
        // The channel is built once and reused; it keeps the URL and certificate it was built with
        // until ResetChannel.
        _channel ??= CreateChannel();
        return new AgentService.AgentServiceClient(_channel);
    }

    private GrpcChannel CreateChannel()
    {
        var url = _serverEntry?.Url ?? throw new InvalidOperationException("No server entry set");
        var handler = new SocketsHttpHandler
        {
            EnableMultipleHttp2Connections = true,
            ConnectTimeout = TimeSpan.FromSeconds(Settings.ConnectionTimeoutSeconds)
        };
        var certificate = CertificateManager.LoadCertificate();
        // Before registration there is no certificate, so the channel connects without one and
        // Register can still run.
        if (certificate != null)
            handler.SslOptions.ClientCertificates = new X509CertificateCollection { certificate };
        handler.SslOptions.RemoteCertificateValidationCallback = ValidateServerCertificate;
        // A null MaxReceiveMessageSize lifts the default 4 MB limit on incoming messages.
        return GrpcChannel.ForAddress(url, new GrpcChannelOptions { HttpHandler = handler, MaxReceiveMessageSize = null });
    }

    /// <summary>
    /// With ValidateServerCertificate the server's certificate must chain to the CA it returned at
    /// registration; before registration there is no CA yet to check against.
    /// </summary>
    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Order matters: a disabled check or an error-free handshake accepts; with no CA stored
        // any certificate is accepted; with a CA but no certificate it is refused.
        if (!Settings.ValidateServerCertificate || errors == SslPolicyErrors.None)
            return true;
        var caPem = CertificateManager.LoadCaCertificatePem();
        if (caPem == null || certificate == null)
            return caPem == null;

        using var ca = X509Certificate2.CreateFromPem(caPem);
        using var customChain = new X509Chain();
        // CustomRootTrust makes the registered CA the only root, ignoring the machine store;
        // revocation is not checked.
        customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        customChain.ChainPolicy.CustomTrustStore.Add(ca);
        customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        var valid = customChain.Build(new X509Certificate2(certificate));
        if (!valid)
            _logger.LogWarning("Server certificate {Subject} does not chain to the registered CA", certificate.Subject);
        return valid;
    }

    /// <summary>
    /// Drops the channel so the next call uses the current certificate.
    /// </summary>
    public void ResetChannel()
    {
        _channel?.Dispose();
        _channel = null;
    }

    public async Task<CertificateResponse> RegisterAsync(CancellationToken cancellationToken)
    {
        var request = new RegisterRequest
        {
            RegistrationToken = _serverEntry?.RegistrationToken ?? string.Empty,
            Hostname = Environment.MachineName,
            CertificateRequestPem = CertificateManager.CreateCertificateRequest()
        };
        var response = await CreateClient().RegisterAsync(request, deadline: Deadline, cancellationToken: cancellationToken);
        if (response.Success)
        {
            // The certificate is saved before the channel is dropped, so the rebuilt channel loads
            // the new one.
            CertificateManager.SaveCertificate(response, renewal: false);
            ResetChannel();
        }
        return response;
    }

    public async Task<CertificateResponse> RenewCertificateAsync(CancellationToken cancellationToken)
    {
        var request = new RenewCertificateRequest
        {
            AgentId = CertificateManager.LoadState().AgentId?.ToString() ?? string.Empty,
            CertificateRequestPem = CertificateManager.CreateCertificateRequest()
        };
        var response = await CreateClient().RenewCertificateAsync(request, deadline: Deadline, cancellationToken: cancellationToken);
        if (response.Success)
        {
            CertificateManager.SaveCertificate(response, renewal: true);
            ResetChannel();
        }
        return response;
    }

    public AsyncDuplexStreamingCall<AgentMessage, ServerMessage> Connect(CancellationToken cancellationToken)
        => CreateClient().Connect(cancellationToken: cancellationToken);

    /// <summary>
    /// A heartbeat carrying the agent's identity and current resource metrics.
    /// </summary>
    public AgentMessage CreateHeartbeat()
    {
        var metrics = _metricsCollector.GetCurrentMetrics();
        return new AgentMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            Heartbeat = new HeartbeatMessage
            {
                AgentId = CertificateManager.LoadState().AgentId?.ToString() ?? string.Empty,
                Hostname = Environment.MachineName,
                AgentVersion = typeof(GrpcAgentClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                MetricsJson = JsonSerializer.Serialize(metrics, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
            }
        };
    }

    /// <summary>
    /// Only the channel is released; the certificate and connection managers are left as they are.
    /// </summary>
    public void Dispose() => _channel?.Dispose();
}
