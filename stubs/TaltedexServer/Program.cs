// A plain stand-in for the Taltedex server, for running and testing the agent here; not the real server.
// Usage: TaltedexServer https://127.0.0.1:8444 <registration-token>
// stdout: one protobuf JSON line per AgentMessage; stdin: one ServerMessage JSON line per message to send.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Athena.Shared.Grpc;
using Google.Protobuf;
using TaltedexServer;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: TaltedexServer <https://127.0.0.1:port> <registration-token>");
    return 2;
}

await using var server = await StandInServer.StartAsync(args[0], args[1], Console.Out);
Console.Error.WriteLine($"[stand-in] listening on {server.Url}; type ServerMessage JSON lines, Ctrl+C stops");

var stop = new TaskCompletionSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } line)
    {
        if (string.IsNullOrWhiteSpace(line))
            continue;
        try
        {
            var message = JsonParser.Default.Parse<ServerMessage>(line);
            // An unsigned update is signed as the server signs it: PKCS#1 over the SHA-256 given, with the CA key.
            if (message.AgentUpdate is { Signature: "" } update)
            {
                using var rsa = server.CaCertificate.GetRSAPrivateKey()!;
                update.Signature = Convert.ToBase64String(rsa.SignHash(Convert.FromHexString(update.Sha256Hash), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            var sent = await server.SendAsync(message);
            Console.Error.WriteLine($"[stand-in] sent {message.PayloadCase} {message.MessageId} to {sent} agent(s)");
        }
        catch (Exception ex) when (ex is InvalidProtocolBufferException or IOException or FormatException or CryptographicException)
        {
            Console.Error.WriteLine($"[stand-in] skipped malformed line: {ex.Message}");
        }
    }
    Console.Error.WriteLine("[stand-in] standard input closed; still running");
});

await stop.Task;
return 0;

void OnSignal(PosixSignalContext context)
{
    context.Cancel = true;
    stop.TrySetResult();
}
