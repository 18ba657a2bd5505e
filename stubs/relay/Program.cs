// Stand-in for the ZALDEREN relay, an outside server that can't be had here. It keeps hosts,
// share codes, pairing requests, grants and tunnels in memory and answers one tab-separated line
// per connection; LISTEN, ACCEPT and OPEN keep their connection for announcements or a tunnel.
// Usage: dotnet relay.dll PORT   (listens on 127.0.0.1)
using System.Net;
using System.Net.Sockets;
using System.Text;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Relay listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
var relay = new Relay();
while (true) _ = relay.Serve(await listener.AcceptTcpClientAsync());

sealed class Host(string id, string secret)
{
    public readonly string Id = id, Secret = secret;
    public Stream? Listener;

    public void Announce(string line)
    {
        lock (this)
            try { Listener?.Write(Encoding.UTF8.GetBytes(line + "\n")); }
            catch (IOException) { Listener = null; }
    }
}

sealed class Request(string id, Host host, string email, string name, long expiresAt)
{
    public readonly string Id = id, Email = email, Name = name;
    public readonly Host Host = host;
    public readonly long ExpiresAt = expiresAt;
    public string State = "PENDING";
}

sealed class Grant(string id, Host host)
{
    public readonly string Id = id;
    public readonly Host Host = host;
    public bool Revoked;
    public readonly List<Stream> Open = [];
}

sealed class Tunnel(Grant grant)
{
    public readonly Grant Grant = grant;
    public readonly TaskCompletionSource<Stream> Host = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

sealed class Relay
{
    private const long Lifetime = 10 * 60_000;
    private readonly Dictionary<string, Host> hosts = [];
    private readonly Dictionary<string, (Host Host, long ExpiresAt)> codes = [];
    private readonly Dictionary<string, Request> requests = [];
    private readonly Dictionary<string, Grant> grants = [];
    private readonly Dictionary<string, Tunnel> tunnels = [];

    public async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            var line = await ReadLine(stream);
            var reply = line is null ? null : await Handle(line.Split('\t'), stream);
            if (reply is not null) await Write(stream, reply);
        }
        catch (InvalidOperationException error) { await Write(stream, "ERROR\t" + error.Message); }
        catch (IOException) { }
    }

    /// <summary>The answer line; null when the request already answered and kept its connection.</summary>
    private async Task<string?> Handle(string[] part, Stream stream)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        switch (part)
        {
            case ["REGISTER", _]:
                var host = new Host(NewId(), NewId());
                lock (this) hosts[host.Id] = host;
                return $"OK\t{host.Id}\t{host.Secret}";
            case ["CODE", var id, var secret]:
                var shareCode = Random.Shared.Next(100_000_000, 1_000_000_000).ToString();
                lock (this) codes[shareCode] = (Find(id, secret), now + Lifetime);
                return $"OK\t{shareCode}\t{now + Lifetime}";
            case ["LISTEN", var id, var secret]:
                var listening = Find(id, secret);
                await Write(stream, "OK");
                lock (listening) listening.Listener = stream;
                lock (this)
                    foreach (var waiting in requests.Values.Where(r => r.Host == listening && r.State == "PENDING" && r.ExpiresAt > now))
                        listening.Announce($"REQUEST\t{waiting.Id}\t{waiting.Email}\t{waiting.Name}\t{waiting.ExpiresAt}");
                while (await ReadLine(stream) is not null) { }
                lock (listening) if (listening.Listener == stream) listening.Listener = null;
                return null;
            case ["DECIDE", var id, var secret, var requestId, var answer]:
                lock (this)
                {
                    var deciding = Find(id, secret);
                    if (!requests.TryGetValue(requestId, out var request) || request.Host != deciding || request.State != "PENDING")
                        throw new InvalidOperationException("There is no such pending request.");
                    if (answer != "yes") { request.State = "DENIED"; return "OK"; }
                    var grant = new Grant(NewId(), deciding);
                    grants[grant.Id] = grant;
                    request.State = "APPROVED\t" + grant.Id;
                    return "OK\t" + grant.Id;
                }
            case ["REVOKE", var id, var secret, var grantId]:
                Stream[] open;
                lock (this)
                {
                    if (!grants.TryGetValue(grantId, out var grant) || grant.Host != Find(id, secret))
                        throw new InvalidOperationException("There is no such paired Viewer.");
                    grant.Revoked = true;
                    open = [.. grant.Open];
                }
                foreach (var tunnelEnd in open) tunnelEnd.Dispose();
                return "OK";
            case ["ACCEPT", var id, var secret, var tunnelId]:
                Tunnel tunnel;
                lock (this)
                {
                    if (!tunnels.Remove(tunnelId, out tunnel!) || tunnel.Grant.Host != Find(id, secret))
                        throw new InvalidOperationException("There is no such tunnel.");
                }
                await Write(stream, "OK");
                tunnel.Host.SetResult(stream);
                await tunnel.Done.Task;
                return null;
            case ["PAIR", string code, string email, string name]:
                Request pairing;
                lock (this)
                {
                    if (!codes.Remove(code, out var entry) || entry.ExpiresAt <= now)
                        throw new InvalidOperationException("The share code is wrong, used or expired.");
                    pairing = new Request(NewId(), entry.Host, email, name, now + Lifetime);
                    requests[pairing.Id] = pairing;
                }
                pairing.Host.Announce($"REQUEST\t{pairing.Id}\t{email}\t{name}\t{pairing.ExpiresAt}");
                return "OK\t" + pairing.Id;
            case ["STATUS", var requestId]:
                lock (this)
                    return requests.TryGetValue(requestId, out var asked) ? "OK\t" + asked.State : throw new InvalidOperationException("There is no such request.");
            case ["OPEN", var grantId]:
                return await Open(grantId, stream);
            default:
                throw new InvalidOperationException("Unknown request.");
        }
    }

    /// <summary>Asks the Viewer's host to accept a tunnel, then pipes bytes both ways until one side ends.</summary>
    private async Task<string?> Open(string grantId, Stream viewer)
    {
        var tunnelId = NewId();
        Tunnel tunnel;
        lock (this)
        {
            if (!grants.TryGetValue(grantId, out var grant) || grant.Revoked)
                throw new InvalidOperationException("This Viewer's access was revoked.");
            if (grant.Host.Listener is null) throw new InvalidOperationException("The host is offline.");
            tunnels[tunnelId] = tunnel = new Tunnel(grant);
        }
        tunnel.Grant.Host.Announce($"TUNNEL\t{tunnelId}\t{grantId}");
        if (await Task.WhenAny(tunnel.Host.Task, Task.Delay(15_000)) != tunnel.Host.Task)
        {
            lock (this) tunnels.Remove(tunnelId);
            throw new InvalidOperationException("The host did not accept the tunnel.");
        }
        var host = tunnel.Host.Task.Result;
        lock (this)
        {
            if (tunnel.Grant.Revoked) { tunnel.Done.SetResult(); throw new InvalidOperationException("This Viewer's access was revoked."); }
            tunnel.Grant.Open.AddRange([viewer, host]);
        }
        await Write(viewer, "OK");
        await Task.WhenAny(viewer.CopyToAsync(host), host.CopyToAsync(viewer));
        lock (this) { tunnel.Grant.Open.Remove(viewer); tunnel.Grant.Open.Remove(host); }
        host.Dispose();
        tunnel.Done.SetResult();
        return null;
    }

    private Host Find(string id, string secret) =>
        hosts.TryGetValue(id, out var host) && host.Secret == secret ? host : throw new InvalidOperationException("Unknown host; register again.");

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static async Task<string?> ReadLine(Stream stream)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1)
        {
            if (one[0] == '\n') return Encoding.UTF8.GetString([.. line]);
            line.Add(one[0]);
        }
        return null;
    }

    private static Task Write(Stream stream, string line) => stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n")).AsTask();
}
