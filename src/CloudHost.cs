/*
 * Keeps this host reachable over the Internet through a relay and records what the owner decided.
 * CloudHostStore holds one JSON state file that CloudHostOperations (the owner's actions) and
 * CloudHostConnector (a background loop) read and rewrite under one shared lock. Relay opens a TCP
 * connection per request, sends one tab-separated line and checks the OK reply. Registered obtains
 * the host identity once, before any other request needs it. The connector's LISTEN connection
 * turns REQUEST lines into pending requests and TUNNEL lines for unrevoked grants into relayed
 * sessions on RemoteServer.
 */
namespace VelteTix.Server;

using System.Net.Sockets;
using System.Text;
using System.Text.Json;

/// <summary>
/// A Viewer's pending pairing request as the relay announced it. The connector fills it from the
/// fields of a REQUEST line, and ApproveAsync removes it.
/// </summary>
public sealed record CloudHostRequest(string RequestId, string Email, string Name, long ExpiresAt);

/// <summary>
/// A paired Viewer. GrantId is the value the relay returned on approval, and TUNNEL lines name it.
/// A revoked grant stays in the list, but the connector accepts no tunnel for it.
/// </summary>
public sealed record CloudHostGrant(string GrantId, string Email, string Name, bool Revoked);

/// <summary>Internet access as the relay and the owner left it; times are Unix milliseconds.</summary>
public sealed class CloudHostState
{
    /// <summary>
    /// The connector reads this every two seconds while idle and every second while connected, to
    /// decide whether to connect or to drop the connection.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Set by the connector. While it retries, this keeps the last error message.
    /// </summary>
    public string Status { get; set; } = "Not connected to the ZALDEREN relay.";
    public bool Online { get; set; }
    /// <summary>
    /// Filled from the CODE reply by CreateCodeAsync; it stays empty until a code has been made.
    /// </summary>
    public string PairingCode { get; set; } = "";
    public long PairingExpiresAt { get; set; }
    /// <summary>
    /// The connector adds entries without duplicating a RequestId. ApproveAsync removes an entry
    /// whether the decision was yes or no.
    /// </summary>
    public List<CloudHostRequest> Requests { get; set; } = [];
    public List<CloudHostGrant> Grants { get; set; } = [];
    /// <summary>This host's identity at the relay, given when it first registers.</summary>
    public string HostId { get; set; } = "";
    /// <summary>
    /// Sent together with HostId in every CODE, DECIDE, REVOKE, LISTEN and ACCEPT request.
    /// </summary>
    public string HostSecret { get; set; } = "";
}

/// <summary>The Internet access state as JSON beside the settings.</summary>
public sealed class CloudHostStore(bool machineScope)
{
    // The connector and the form change the file from different threads.
    private static readonly object gate = new();
    /// <summary>
    /// The folder depends on machineScope, so each scope has its own state file.
    /// </summary>
    private readonly string path = Path.Combine(ServerSettings.Folder(machineScope), "internet.json");

    public CloudHostState Load()
    {
        // A missing file yields a fresh default state, and nothing is written until Update runs.
        // The lock is re-entrant, so Update can call this while it already holds the lock.
        lock (gate) return File.Exists(path) ? JsonSerializer.Deserialize<CloudHostState>(File.ReadAllText(path))! : new CloudHostState();
    }

    /// <summary>
    /// Read, change and write all happen under one static lock. Concurrent changes from the
    /// connector and the form therefore apply one after the other, and one write does not drop the
    /// other's change.
    /// </summary>
    public void Update(Action<CloudHostState> action)
    {
        lock (gate)
        {
            var state = Load();
            action(state);
            // The folder may not exist yet on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(state));
        }
    }
}

/// <summary>Requests to the ZALDEREN relay: one tab-separated line each way, answered OK or ERROR.</summary>
internal static class Relay
{
    /// <summary>The connection stays open for what follows the answer: announcements or a tunnel.</summary>
    public static async Task<(TcpClient Client, string[] Reply)> Open(ServerSettings settings, CancellationToken token, params string[] request)
    {
        // Every failure path below closes the client. On success the caller owns it and must close
        // it.
        var client = new TcpClient();
        try
        {
            string[]? reply;
            // Cancelling closes the socket, which makes a pending connect, write or read fail.
            // That failure surfaces as the IOException below. The registration ends before the
            // client is returned, so a later cancellation no longer closes it.
            using (token.Register(client.Close))
            {
                // The setting has the form host:port, and the last colon separates the two:
                // "name:7000" gives host "name" and port 7000.
                var separator = settings.Relay.LastIndexOf(':');
                await client.ConnectAsync(settings.Relay[..separator], int.Parse(settings.Relay[(separator + 1)..]));
                var bytes = Encoding.UTF8.GetBytes(string.Join("\t", request) + "\n");
                await client.GetStream().WriteAsync(bytes, 0, bytes.Length);
                // A null line means the relay closed the connection before answering.
                reply = (await ReadLine(client.GetStream()))?.Split('\t');
            }
            if (reply is null) throw new IOException("The relay closed the connection.");
            // The last field of a refusal carries the reason: "ERROR\tbad code" gives "bad code".
            if (reply[0] != "OK") throw new InvalidOperationException("The ZALDEREN relay refused: " + reply[^1]);
            return (client, reply);
        }
        catch (Exception error) when (error is SocketException or IOException or ObjectDisposedException)
        {
            // Network failures, including those caused by cancellation, become one IOException
            // that names the relay address.
            client.Close();
            throw new IOException($"The ZALDEREN relay at {settings.Relay} can't be reached: {error.Message}", error);
        }
        catch
        {
            // Other failures, such as a refusal or a port that doesn't parse, close the client and
            // pass through unchanged.
            client.Close();
            throw;
        }
    }

    /// <summary>
    /// For one-shot requests only the reply matters, so the connection is closed at once.
    /// </summary>
    public static async Task<string[]> Ask(ServerSettings settings, CancellationToken token, params string[] request)
    {
        var (client, reply) = await Open(settings, token, request);
        client.Close();
        return reply;
    }

    /// <summary>Reads byte by byte, so that nothing after the line (a tunnel's TLS) is taken.</summary>
    public static async Task<string?> ReadLine(Stream stream)
    {
        var line = new List<byte>();
        var one = new byte[1];
        // Reading one byte at a time leaves the stream positioned just after the newline.
        while (await stream.ReadAsync(one, 0, 1) == 1)
        {
            if (one[0] == '\n') return Encoding.UTF8.GetString([.. line]);
            line.Add(one[0]);
        }
        // A final line without a newline is still returned. A stream that has already ended yields
        // null.
        return line.Count > 0 ? Encoding.UTF8.GetString([.. line]) : null;
    }

    // The connector and the form may both ask first; one identity must come of it.
    private static readonly SemaphoreSlim registering = new(1, 1);

    /// <summary>Registers this host with the relay the first time it needs an identity.</summary>
    public static async Task<CloudHostState> Registered(ServerSettings settings, CloudHostStore store, CancellationToken token)
    {
        // Callers wait here instead of checking first, so a second caller sees the identity the
        // first one stored and does not register again.
        await registering.WaitAsync(token);
        try
        {
            // A non-empty HostId means this host is already registered, and the stored state is
            // returned as it is.
            if (store.Load() is { HostId.Length: > 0 } state) return state;
            // The machine name is sent as the host's label. Fields 1 and 2 of the reply are the id
            // and the secret.
            var reply = await Ask(settings, token, "REGISTER", Environment.MachineName);
            store.Update(s => { s.HostId = reply[1]; s.HostSecret = reply[2]; });
            return store.Load();
        }
        finally { registering.Release(); }
    }
}

/// <summary>What the owner does in Internet access: share codes, decisions on requests, revoking.</summary>
public sealed class CloudHostOperations(ServerSettings settings) : IDisposable
{
    // Closing the form abandons a relay request in flight.
    private readonly CancellationTokenSource closing = new();

    /// <summary>
    /// This is the same file the connector uses, since both take the scope from the settings.
    /// </summary>
    public CloudHostStore Store { get; } = new(settings.MachineScope);

    /// <summary>
    /// Registers first if needed, then asks for a code. Fields 1 and 2 of the reply are the code
    /// and its expiry.
    /// </summary>
    public async Task CreateCodeAsync(ServerSettings settings)
    {
        var host = await Relay.Registered(settings, Store, closing.Token);
        var reply = await Relay.Ask(settings, closing.Token, "CODE", host.HostId, host.HostSecret);
        Store.Update(s => { s.PairingCode = reply[1]; s.PairingExpiresAt = long.Parse(reply[2]); });
    }

    /// <summary>
    /// The relay is told first, and the store changes only after an OK. A refused decision throws,
    /// which leaves the request pending.
    /// </summary>
    public async Task ApproveAsync(string requestId, bool approve)
    {
        var host = Store.Load();
        var reply = await Relay.Ask(settings, closing.Token, "DECIDE", host.HostId, host.HostSecret, requestId, approve ? "yes" : "no");
        Store.Update(s =>
        {
            // On approval, field 1 of the relay's reply becomes the grant id. The email and name
            // come from the stored request.
            var request = s.Requests.Find(r => r.RequestId == requestId);
            s.Requests.Remove(request!);
            if (approve && request is not null) s.Grants.Add(new(reply[1], request.Email, request.Name, false));
        });
    }

    /// <summary>
    /// The grant stays in the list but is marked revoked, so the connector ignores later TUNNEL
    /// lines that name it.
    /// </summary>
    public async Task RevokeAsync(string grantId)
    {
        var host = Store.Load();
        await Relay.Ask(settings, closing.Token, "REVOKE", host.HostId, host.HostSecret, grantId);
        Store.Update(s => s.Grants = [.. s.Grants.Select(g => g.GrantId == grantId ? g with { Revoked = true } : g)]);
    }

    /// <summary>
    /// Cancels any relay request in flight. A later request fails because its token is already
    /// cancelled.
    /// </summary>
    public void Dispose() => closing.Cancel();
}

/// <summary>
/// While the server runs and Internet access is enabled, keeps this host listening at the relay:
/// requests go into the store, tunnels of paired Viewers go to the server.
/// </summary>
public sealed class CloudHostConnector : IAsyncDisposable
{
    /// <summary>
    /// Cancelled only by DisposeAsync. It ends the loop and, through the linked source in Listen,
    /// the current relay connection.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly CloudHostStore store;
    /// <summary>
    /// The background loop. DisposeAsync awaits it, so the loop has finished when disposal returns.
    /// </summary>
    private readonly Task running;

    public CloudHostConnector(RemoteServer server, ServerSettings settings)
    {
        store = new CloudHostStore(settings.MachineScope);
        // The loop starts with construction; no separate start call exists.
        running = Task.Run(() => Run(server, settings));
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        await running;
    }

    private async Task Run(RemoteServer server, ServerSettings settings)
    {
        while (!stop.IsCancellationRequested)
        {
            // While Internet access is disabled, the loop only polls the store.
            if (store.Load().Enabled)
            {
                try { await Listen(server, settings); }
                catch (Exception error)
                {
                    // A failure caused by stopping or by disabling is not reported as an error, so
                    // the status stays plain in that case.
                    var left = stop.IsCancellationRequested || !store.Load().Enabled;
                    store.Update(s =>
                    {
                        s.Online = false;
                        s.Status = left ? "Not connected to the ZALDEREN relay." : $"Not connected to the ZALDEREN relay: {error.Message} Retrying.";
                    });
                }
            }
            // Waits two seconds between attempts. Cancellation cuts the wait short, so disposal
            // does not wait for it.
            try { await Task.Delay(2000, stop.Token); }
            catch (OperationCanceledException) { }
        }
    }

    private async Task Listen(RemoteServer server, ServerSettings settings)
    {
        // Linked to stop, so either disposal or LeaveWhenDisabled can end this connection.
        using var leave = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // Started before registering and connecting, so disabling also aborts those steps.
        var watching = LeaveWhenDisabled(leave);
        try
        {
            var host = await Relay.Registered(settings, store, leave.Token);
            var (client, _) = await Relay.Open(settings, leave.Token, "LISTEN", host.HostId, host.HostSecret);
            // Closing the client on cancellation ends the pending ReadLine below.
            using (client)
            using (leave.Token.Register(client.Close))
            {
                store.Update(s => { s.Online = true; s.Status = "Connected to the ZALDEREN relay."; });
                // Each tunnel runs on its own unawaited task, so this loop keeps reading
                // announcements while sessions run.
                while (await Relay.ReadLine(client.GetStream()) is { } line)
                {
                    var part = line.Split('\t');
                    // Only five-field REQUEST lines and three-field TUNNEL lines act; any other
                    // line is ignored. A tunnel for an unknown or revoked grant is also ignored.
                    if (part is ["REQUEST", var id, var email, var name, var expires])
                        store.Update(s => { if (!s.Requests.Exists(r => r.RequestId == id)) s.Requests.Add(new(id, email, name, long.Parse(expires))); });
                    else if (part is ["TUNNEL", var tunnel, var grant] && store.Load().Grants.Find(g => g.GrantId == grant) is { Revoked: false } paired)
                        _ = Tunnel(server, settings, host, tunnel, paired.Email);
                }
            }
            // Reaching this point means the relay ended the stream. Throwing sends Run to its
            // retry path with this message as the status.
            throw new IOException("The relay closed the connection.");
        }
        finally
        {
            // Cancelling stops the watcher's delay, and awaiting it ensures no watcher outlives
            // this connection.
            leave.Cancel();
            await watching;
        }
    }

    /// <summary>
    /// Polls the store every second. Once Enabled is false, or leave is cancelled, it cancels
    /// leave, which closes the relay connection.
    /// </summary>
    private async Task LeaveWhenDisabled(CancellationTokenSource leave)
    {
        try { while (store.Load().Enabled) await Task.Delay(1000, leave.Token); }
        catch (OperationCanceledException) { }
        leave.Cancel();
    }

    /// <summary>
    /// Opens a second relay connection with ACCEPT and the tunnel id. After the OK, the same stream
    /// carries the Viewer's TLS, which ServeRelayed handles. The stop token only covers the opening
    /// step; once served, the stream is among the server's connections and closes with the server.
    /// </summary>
    private async Task Tunnel(RemoteServer server, ServerSettings settings, CloudHostState host, string tunnel, string peer)
    {
        try
        {
            var (client, _) = await Relay.Open(settings, stop.Token, "ACCEPT", host.HostId, host.HostSecret, tunnel);
            // The grant's email labels the session in the server's log.
            using (client) await server.ServeRelayed(client.GetStream(), peer + " (Internet)");
        }
        // The Viewer gave up on the tunnel before it opened; it may ask for another.
        catch (Exception) { }
    }
}
