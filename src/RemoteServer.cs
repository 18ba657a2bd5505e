/*
 * Accepts Viewer connections on a TCP port, filters them by the IP rules, wraps each in TLS, and
 * runs a line-based login and session protocol; relayed streams enter the same path. Serve checks
 * the session limit and the licence gate, then authenticates against the owner account, the stored
 * accounts and, optionally, Windows logon. It asks for approval when required and then loops over
 * CHAT and CLIP lines. Two lists under one lock track every open stream, for shutdown, and every
 * logged-in session, for counting and chat. Callbacks and events carry approvals, clipboard work,
 * log lines, chat and the session count.
 */
namespace VelteTix.Server;

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using VelteTix.Shared.Localization;

/// <summary>Asked before each session's TLS handshake.</summary>
public interface IConnectionLicenceGate
{
    bool AllowsAnotherSession(int openSessions);
}

/// <summary>
/// Hosts Viewer sessions over TLS. The Viewer sends LOGIN\tmode\tuser\tpassword and gets OK\trights,
/// DENIED\treason or DECLINED; a session then exchanges CHAT and CLIP lines.
/// </summary>
public sealed class RemoteServer : IAsyncDisposable
{
    /// <summary>
    /// Send is serialised by a semaphore, so a chat broadcast and this session's own replies cannot
    /// interleave their bytes on the TLS stream.
    /// </summary>
    private sealed class Session(Stream stream)
    {
        private readonly SemaphoreSlim writing = new(1, 1);
        public string User = "";
        /// <summary>
        /// Set only after a successful login. Chat delivery and command checks read the flags here.
        /// </summary>
        public AccessRights Rights;

        public async Task Send(string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            await writing.WaitAsync();
            try { await stream.WriteAsync(bytes, 0, bytes.Length); }
            finally { writing.Release(); }
        }
    }

    private readonly ServerSettings settings;
    private readonly IConnectionLicenceGate? licenceGate;
    private readonly X509Certificate2 certificate;
    /// <summary>
    /// This list doubles as the lock for both lists.
    /// </summary>
    private readonly List<Session> sessions = [];
    /// <summary>
    /// Holds every accepted or relayed stream, logged in or not, so disposal can close them all.
    /// </summary>
    private readonly List<Stream> connections = [];
    private TcpListener? listener;

    /// <summary>
    /// Called with the peer and the mode name, and returns whether the owner accepts. When
    /// RequireApproval is set and this is null, every direct session is declined.
    /// </summary>
    public Func<string, string, Task<bool>>? Approve { get; set; }
    /// <summary>
    /// Receives "GET", or "SET " followed by the text, and returns the text to send back.
    /// </summary>
    public Func<string, Task<string>>? Clipboard { get; set; }
    public event Action<string>? Log;
    public event Action<string>? Chat;
    public event Action<int>? SessionCount;

    public RemoteServer(ServerSettings settings, Func<string, string, Task<bool>>? approve, Func<string, Task<string>>? clipboard, IConnectionLicenceGate? licenceGate)
    {
        this.settings = settings;
        this.licenceGate = licenceGate;
        Approve = approve;
        Clipboard = clipboard;
        certificate = settings.LoadCertificate();
    }

    /// <summary>Listens on the settings' port for IPv4 and IPv6 (one dual-mode socket).</summary>
    public void Start()
    {
        listener = TcpListener.Create(settings.Port);
        listener.Start();
        // The accept loop runs unawaited. It ends when Stop makes AcceptTcpClientAsync throw.
        _ = Accept(listener);
        Log?.Invoke($"Listening on TCP port {settings.Port}.");
    }

    /// <summary>A stream that the Internet connector relays: it skips the IP rules and the approval prompt.</summary>
    public Task ServeRelayed(Stream stream, string peer) => Serve(stream, peer, true);

    public async Task BroadcastChat(string text)
    {
        Chat?.Invoke(text);
        await SendChat(text, null);
    }

    public ValueTask DisposeAsync()
    {
        // Stops new connections. Closing the streams makes each Serve's pending read fail and run
        // its cleanup.
        listener?.Stop();
        Stream[] open;
        // A copy is taken under the lock because each Serve removes its own stream from the list
        // in its finally block.
        lock (sessions) open = [.. connections];
        foreach (var stream in open) stream.Dispose();
        return default;
    }

    private async Task Accept(TcpListener listening)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listening.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            // Mapped IPv4 addresses are unwrapped, so IPv4 rules match clients that arrive on the
            // dual-mode socket.
            var peer = AccessPolicy.Plain(((IPEndPoint)client.Client.RemoteEndPoint).Address);
            if (AccessPolicy.Allows(settings.IpRules, peer)) _ = Serve(client.GetStream(), peer.ToString(), false);
            else
            {
                Log?.Invoke($"Refused {peer}: the IP filter does not allow this address.");
                client.Close();
            }
        }
    }

    private async Task Serve(Stream stream, string peer, bool relayed)
    {
        Session? session = null;
        int open;
        // open counts logged-in sessions only, not connections that are still in the handshake or
        // login.
        lock (sessions) { connections.Add(stream); open = sessions.Count; }
        try
        {
            // Refusals before TLS just close the stream in finally, and the Viewer gets no reason.
            if (open >= settings.MaxConnections)
            {
                Log?.Invoke($"Refused {peer}: the server already has the most sessions it allows ({settings.MaxConnections}).");
                return;
            }
            if (licenceGate?.AllowsAnotherSession(open) == false)
            {
                Log?.Invoke($"Refused {peer}: the licence allows no further session.");
                return;
            }
            using var tls = new SslStream(stream);
            // No client certificate, TLS 1.2 only, and no revocation check.
            await tls.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
            var reader = new StreamReader(tls, new UTF8Encoding(false));
            session = new Session(tls);
            // A connection that closes before any line gives an empty array, which counts as
            // malformed.
            var login = (await reader.ReadLineAsync())?.Split('\t') ?? [];
            var mode = AccessRights.None;
            // Numeric or combined values may parse, but they pass only if they equal a named
            // member other than None.
            var valid = login.Length == 4 && login[0] == "LOGIN" && Enum.TryParse(login[1], out mode)
                && Enum.IsDefined(typeof(AccessRights), mode) && mode != AccessRights.None;
            var user = valid ? login[2] : "";
            var rights = valid ? Authenticate(user, login[3]) : null;
            // The checks run in order, and the first one that fails gives the reason: format, then
            // credentials, then the user's right to the mode, then the server switches for Control
            // and Files.
            var reason = !valid ? "The login request is malformed."
                : rights is null ? "Wrong user name or password."
                : (rights & mode) == 0 ? $"{user} has no right to {mode} on this server."
                : mode == AccessRights.Control && !settings.AllowControl || mode == AccessRights.Files && !settings.AllowFiles
                    ? $"{mode} sessions are switched off on this server." : null;
            if (reason is not null)
            {
                await session.Send("DENIED\t" + reason);
                Log?.Invoke($"Refused {peer}: {reason}");
                return;
            }
            // Relayed sessions skip approval. A missing Approve callback counts as a refusal.
            if (!relayed && settings.RequireApproval && !(Approve is { } approve && await approve(peer, mode.ToString())))
            {
                await session.Send("DECLINED");
                Log?.Invoke($"Declined {UiText.SessionName(mode.ToString())} for {user} from {peer}.");
                return;
            }
            session.User = user;
            // rights cannot be null here, since a null would have produced a reason above.
            session.Rights = rights!.Value;
            // Added only now, so chat and the session limit never count connections that have not
            // logged in.
            lock (sessions) { sessions.Add(session); open = sessions.Count; }
            SessionCount?.Invoke(open);
            // The reply names all of the user's rights, not only the requested mode.
            await session.Send("OK\t" + session.Rights);
            Log?.Invoke($"{user} started a {UiText.SessionName(mode.ToString())} session from {peer}.");
            while (await reader.ReadLineAsync() is { } line) await Handle(session, line);
        }
        catch (Exception error)
        {
            // Any failure, including a stream closed by disposal, ends up here as a log line.
            Log?.Invoke($"The connection from {peer} ended: {error.Message}");
        }
        finally
        {
            stream.Dispose();
            bool ended;
            // ended is true only for sessions that were logged in, so a refused connection changes
            // no count.
            lock (sessions) { connections.Remove(stream); ended = session is not null && sessions.Remove(session); open = sessions.Count; }
            if (ended)
            {
                SessionCount?.Invoke(open);
                Log?.Invoke($"{session!.User}'s session from {peer} ended.");
            }
        }
    }

    private async Task Handle(Session session, string line)
    {
        var part = line.Split('\t');
        // Unknown commands are ignored without a reply.
        var right = part[0] switch { "CHAT" => AccessRights.Chat, "CLIP" => AccessRights.Clipboard, _ => AccessRights.None };
        if (right == AccessRights.None) return;
        // Clipboard use also needs the server switch and a callback.
        if ((session.Rights & right) == 0 || right == AccessRights.Clipboard && (!settings.AllowClipboard || Clipboard is null))
        {
            await session.Send($"DENIED\t{session.User} may not use {right} on this server.");
            return;
        }
        // CHAT needs exactly two fields. Text that contains a tab makes more fields, matches
        // nothing, and gets no reply.
        if (part is ["CHAT", var text])
        {
            // The owner sees the message too, and the sender is left out of the broadcast.
            Chat?.Invoke($"{session.User}: {text}");
            await SendChat($"{session.User}: {text}", session);
        }
        else if (part is ["CLIP", "GET"] or ["CLIP", "SET", _])
        {
            // SET carries base64 of UTF-8 text. Invalid base64 throws, which ends the session
            // through Serve's catch.
            var result = await Clipboard!(part.Length == 2 ? "GET" : "SET " + Encoding.UTF8.GetString(Convert.FromBase64String(part[2])));
            await session.Send("CLIP\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(result)));
        }
    }

    private Task SendChat(string text, Session? from)
    {
        Session[] targets;
        // The targets are taken under the lock, and the sends happen outside it. from is null for
        // the owner's messages, so every chat session gets those.
        lock (sessions) targets = [.. sessions.Where(s => s != from && (s.Rights & AccessRights.Chat) != 0)];
        return Task.WhenAll(targets.Select(s => s.Send("CHAT\t" + text)));
    }

    private AccessRights? Authenticate(string user, string password)
    {
        // Checked in order: the owner account, then the stored accounts (names compared
        // case-insensitively), then Windows if enabled. An owner name with a wrong password still
        // falls through to the later checks.
        if (Same(user, settings.Username) && ZalderenAccount.Matches(password, settings.Salt, settings.PasswordHash)) return settings.OwnerRights;
        if (settings.Accounts.Find(a => Same(a.Name, user)) is { } account && ZalderenAccount.Matches(password, account.Salt, account.Hash)) return account.Rights;
        return settings.WindowsAuthentication ? WindowsRights(user, password) : null;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out IntPtr token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>Windows checks the password; the rules that name the user's or a group's SID add up to the rights.</summary>
    private AccessRights? WindowsRights(string user, string password)
    {
        var name = user.Split('\\');
        IntPtr token;
        // LOGON32_LOGON_NETWORK with the default provider; without Windows there is no such logon.
        try { if (!LogonUser(name[^1], name.Length > 1 ? name[0] : ".", password, 3, 0, out token)) return null; }
        catch (DllNotFoundException) { return null; }
        try
        {
            using var identity = new WindowsIdentity(token);
            var sids = identity.Groups!.Select(group => group.Value).Append(identity.User!.Value).ToList();
            // The rights of every matching rule are combined with OR. A valid Windows user with no
            // matching rule gets None, which Serve turns into a no-right refusal.
            return settings.WindowsAccounts.Where(rule => sids.Contains(rule.Sid)).Aggregate(AccessRights.None, (all, rule) => all | rule.Rights);
        }
        finally { CloseHandle(token); }
    }
}
