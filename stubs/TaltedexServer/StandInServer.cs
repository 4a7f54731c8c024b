// A plain stand-in for the Taltedex server, for running and testing the agent here; not the real server.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Athena.Shared.Grpc;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace TaltedexServer;

/// <summary>
/// Stand-in Taltedex server: a CA made at start, Register and RenewCertificate signing the agent's
/// PKCS#10 request, and the Connect stream; received AgentMessages go as JSON lines to an optional writer.
/// </summary>
public sealed class StandInServer : IAsyncDisposable
{
    private const string ClientAuthOid = "1.3.6.1.5.5.7.3.2";
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";

    private readonly string _registrationToken;
    private readonly TextWriter? _output;
    private readonly object _outputLock = new();
    private readonly List<AgentMessage> _received = [];
    private readonly List<(Func<AgentMessage, bool> Predicate, TaskCompletionSource<AgentMessage> Result)> _waiters = [];
    private readonly ConcurrentDictionary<Guid, Connection> _connections = new();
    private readonly ConcurrentQueue<string> _registeredAgentIds = new();
    private readonly CancellationTokenSource _stopping = new();
    private WebApplication? _app;

    private StandInServer(string registrationToken, TextWriter? output)
    {
        _registrationToken = registrationToken;
        _output = output;
        CaCertificate = CreateCa();
        CaCertificatePem = CaCertificate.ExportCertificatePem();
    }

    /// <summary>Raised for every AgentMessage received on any connection.</summary>
    public event Action<AgentMessage>? MessageReceived;

    /// <summary>The CA with its RSA private key.</summary>
    public X509Certificate2 CaCertificate { get; }

    public string CaCertificatePem { get; }

    /// <summary>The bound address, e.g. https://127.0.0.1:54321 (the real port when started with port 0).</summary>
    public string Url { get; private set; } = "";

    public Uri Address => new(Url);

    public int ConnectedAgents => _connections.Count;

    public IReadOnlyList<string> RegisteredAgentIds => _registeredAgentIds.ToArray();

    public IReadOnlyList<AgentMessage> ReceivedMessages
    {
        get { lock (_received) return _received.ToArray(); }
    }

    /// <summary>Starts listening on a loopback https URL (port 0 picks a free port).</summary>
    public static async Task<StandInServer> StartAsync(string url, string registrationToken, TextWriter? output = null)
    {
        var uri = new Uri(url);
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("The stand-in server listens on https only.", nameof(url));
        var ip = uri.IsLoopback && uri.HostNameType == UriHostNameType.Dns ? IPAddress.Loopback : IPAddress.Parse(uri.DnsSafeHost);
        if (!IPAddress.IsLoopback(ip))
            throw new ArgumentException("The stand-in server listens on loopback addresses only.", nameof(url));

        var server = new StandInServer(registrationToken, output);
        var serverCertificate = server.CreateServerCertificate();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        // stdout carries only the JSON lines, so diagnostics go to stderr.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // No console lifetime: Ctrl+C belongs to the host program or test process, not to this server.
        builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
        builder.Services.AddSingleton(server);
        builder.Services.AddGrpc();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(ip, uri.Port, listen =>
        {
            listen.Protocols = HttpProtocols.Http2;
            listen.UseHttps(https =>
            {
                https.ServerCertificate = serverCertificate;
                https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                // The agent presents the certificate this CA signed; the stand-in trusts any.
                https.ClientCertificateValidation = (_, _, _) => true;
            });
        }));

        var app = builder.Build();
        app.MapGrpcService<AgentServiceHandler>();
        await app.StartAsync();
        server._app = app;
        server.Url = app.Urls.First().TrimEnd('/');
        return server;
    }

    /// <summary>Returns the first received message matching the predicate, earlier ones included.</summary>
    public async Task<AgentMessage> WaitForAsync(Func<AgentMessage, bool> predicate, TimeSpan timeout)
    {
        var waiter = (predicate, new TaskCompletionSource<AgentMessage>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_received)
        {
            var found = _received.FirstOrDefault(predicate);
            if (found != null)
                return found;
            _waiters.Add(waiter);
        }
        try
        {
            return await waiter.Item2.Task.WaitAsync(timeout);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException($"No matching AgentMessage within {timeout}.");
        }
        finally
        {
            lock (_received) _waiters.Remove(waiter);
        }
    }

    /// <summary>Sends to every connected agent, filling a missing message id and timestamp; returns how many got it.</summary>
    public async Task<int> SendAsync(ServerMessage message)
    {
        if (string.IsNullOrEmpty(message.MessageId))
            message.MessageId = Guid.NewGuid().ToString();
        if (message.Timestamp == 0)
            message.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var sent = 0;
        foreach (var connection in _connections.Values)
        {
            // A gRPC stream takes one write at a time.
            await connection.Gate.WaitAsync();
            try
            {
                await connection.Writer.WriteAsync(message);
                sent++;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[stand-in] send to {connection.Peer} failed: {ex.Message}");
            }
            finally
            {
                connection.Gate.Release();
            }
        }
        return sent;
    }

    /// <summary>Base64 RSA-SHA256 PKCS#1 signature of the UTF-8 text with the CA key, as update signatures are made.</summary>
    public string SignWithCa(string text)
    {
        using var rsa = CaCertificate.GetRSAPrivateKey()!;
        return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
        _stopping.Dispose();
    }

    internal CertificateResponse Register(RegisterRequest request)
    {
        if (request.RegistrationToken != _registrationToken)
        {
            Console.Error.WriteLine($"[stand-in] registration refused for '{request.Hostname}': invalid token");
            return new CertificateResponse { Success = false, Error = "Invalid registration token" };
        }
        var agentId = Guid.NewGuid().ToString();
        var response = SignAgentRequest(agentId, request.CertificateRequestPem);
        if (response.Success)
        {
            _registeredAgentIds.Enqueue(agentId);
            Console.Error.WriteLine($"[stand-in] registered '{request.Hostname}' as {agentId}");
        }
        return response;
    }

    internal CertificateResponse Renew(RenewCertificateRequest request)
    {
        if (string.IsNullOrEmpty(request.AgentId))
            return new CertificateResponse { Success = false, Error = "Missing agent id" };
        var response = SignAgentRequest(request.AgentId, request.CertificateRequestPem);
        Console.Error.WriteLine($"[stand-in] renewal for {request.AgentId}: {(response.Success ? "signed" : response.Error)}");
        return response;
    }

    internal async Task RunConnectionAsync(IAsyncStreamReader<AgentMessage> requests, IServerStreamWriter<ServerMessage> responses, ServerCallContext context)
    {
        var id = Guid.NewGuid();
        var peer = context.GetHttpContext().Connection.ClientCertificate?.Subject ?? context.Peer;
        _connections[id] = new Connection(responses, new SemaphoreSlim(1, 1), peer);
        Console.Error.WriteLine($"[stand-in] agent connected: {peer}");
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _stopping.Token);
        try
        {
            await foreach (var message in requests.ReadAllAsync(cancel.Token))
                OnReceived(message);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // The agent went away or the server is stopping.
        }
        finally
        {
            _connections.TryRemove(id, out _);
            Console.Error.WriteLine($"[stand-in] agent disconnected: {peer}");
        }
    }

    private void OnReceived(AgentMessage message)
    {
        lock (_received)
        {
            _received.Add(message);
            foreach (var waiter in _waiters.Where(w => w.Predicate(message)).ToList())
            {
                waiter.Result.TrySetResult(message);
                _waiters.Remove(waiter);
            }
        }
        if (_output != null)
        {
            var line = JsonFormatter.Default.Format(message);
            lock (_outputLock)
            {
                _output.WriteLine(line);
                _output.Flush();
            }
        }
        MessageReceived?.Invoke(message);
    }

    private CertificateResponse SignAgentRequest(string agentId, string csrPem)
    {
        try
        {
            var csr = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1);
            var request = new CertificateRequest(new X500DistinguishedName($"CN={agentId}"), csr.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = Issue(request, days: 90, ClientAuthOid, san: null);
            return new CertificateResponse
            {
                Success = true,
                AgentId = agentId,
                CertificatePem = certificate.ExportCertificatePem(),
                CaCertificatePem = CaCertificatePem,
            };
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return new CertificateResponse { Success = false, Error = $"Invalid certificate request: {ex.Message}" };
        }
    }

    private static X509Certificate2 CreateCa()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Taltedex Stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
    }

    private X509Certificate2 CreateServerCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        using var certificate = Issue(request, days: 365, ServerAuthOid, san);
        using var withKey = certificate.CopyWithPrivateKey(key);
        // A PKCS#12 round trip gives a key that TLS can use on every platform (Windows refuses ephemeral keys).
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }

    private X509Certificate2 Issue(CertificateRequest request, int days, string usageOid, SubjectAlternativeNameBuilder? san)
    {
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usageOid)], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(CaCertificate, true, false));
        if (san != null)
            request.CertificateExtensions.Add(san.Build());
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var now = DateTimeOffset.UtcNow;
        return request.Create(CaCertificate, now.AddMinutes(-5), now.AddDays(days), serial);
    }

    private sealed record Connection(IServerStreamWriter<ServerMessage> Writer, SemaphoreSlim Gate, string Peer);

    private sealed class NoLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
