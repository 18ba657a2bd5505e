/*
 * Runs a RemoteServer on a loopback port and talks to it through the TLS Viewer helper. The
 * constructor builds one in-memory settings object: a single account, no IP rules, eight
 * connections and approval required. The second test changes fields of that same object while the
 * server runs, and each later login sees the change. The first test walks one full session from
 * approval through chat, clipboard and broadcast to disposal. The second tries each refusal in
 * turn.
 */
namespace VelteTix.Server.Tests;

using System.Collections.Concurrent;
using System.Text;

public class RemoteServerTests
{
    /// <summary>
    /// Lets a test flip the licence decision through Allow, whatever the number of open sessions.
    /// </summary>
    private sealed class Gate : IConnectionLicenceGate
    {
        public bool Allow = true;
        public bool AllowsAnotherSession(int openSessions) => Allow;
    }

    private readonly ServerSettings settings;

    public RemoteServerTests()
    {
        Folders.Isolate();
        settings = ServerSettings.Load();
        settings.Port = Folders.FreePort();
        var alice = new ZalderenAccount { Name = "alice", Rights = AccessRights.View | AccessRights.Chat | AccessRights.Clipboard };
        alice.SetPassword("alice password");
        settings.Accounts = [alice];
        settings.IpRules = [];
        settings.MaxConnections = 8;
        settings.RequireApproval = true;
    }

    /// <summary>
    /// Clipboard text travels as base64 of its UTF-8 bytes.
    /// </summary>
    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task SessionLogsInAfterApprovalAndExchangesChatAndClipboard()
    {
        var asked = new ConcurrentQueue<string>();
        var chats = new ConcurrentQueue<string>();
        var counts = new ConcurrentQueue<int>();
        var clipboard = "host text";
        await using var server = new RemoteServer(settings, null, null, null);
        // The approver is set through the property here instead of the constructor, and records
        // the peer address and requested mode.
        server.Approve = (peer, mode) => { asked.Enqueue($"{peer} {mode}"); return Task.FromResult(true); };
        server.Clipboard = command =>
        {
            if (command.StartsWith("SET ")) clipboard = command.Substring(4);
            return Task.FromResult(command == "GET" ? clipboard : "");
        };
        server.Chat += chats.Enqueue;
        server.SessionCount += counts.Enqueue;
        server.Start();

        using var viewer = Viewer.Direct(settings);
        // The name is typed as "Alice" for the account "alice" and still logs in. The reply lists
        // all the account's rights, not only the requested mode.
        Assert.Equal("OK\tView, Chat, Clipboard", await viewer.Login("View", "Alice", "alice password"));
        Assert.Equal(["127.0.0.1 View"], asked);
        await viewer.Send("CHAT\thello");
        // CHAT gets no reply, so the next line read is the answer to GET.
        await viewer.Send("CLIP\tGET");
        Assert.Equal("CLIP\t" + Base64("host text"), await viewer.Read());
        // The Chat event carries the user name as typed at login.
        Assert.Equal(["Alice: hello"], chats);
        await server.BroadcastChat("from the host");
        Assert.Equal("CHAT\tfrom the host", await viewer.Read());
        await viewer.Send("CLIP\tSET\t" + Base64("viewer text"));
        // SET answers with an empty payload because the clipboard callback returns "" for it.
        Assert.Equal("CLIP\t", await viewer.Read());
        Assert.Equal("viewer text", clipboard);
        Assert.Equal([1], counts);

        // Disposing closes the viewer's connection, so Read returns null instead of timing out.
        // The drop to zero sessions arrives from another thread, hence Eventually.
        await server.DisposeAsync();
        Assert.Null(await viewer.Read());
        await Folders.Eventually(() => counts.SequenceEqual([1, 0]));
    }

    [Fact]
    public async Task RefusalsAnswerOrCloseBeforeAnySession()
    {
        var gate = new Gate();
        var approve = true;
        var log = new ConcurrentQueue<string>();
        // The lambda reads approve on every login, so flipping the local changes the next answer.
        await using var server = new RemoteServer(settings, (_, _) => Task.FromResult(approve), null, gate);
        server.Log += log.Enqueue;
        server.Start();

        // Each call opens a fresh connection and disposes it on return.
        async Task<string?> Login(string mode = "View", string password = "alice password")
        {
            using var viewer = Viewer.Direct(settings);
            return await viewer.Login(mode, "alice", password);
        }

        // A wrong password gets the same text as a wrong name.
        Assert.Equal("DENIED\tWrong user name or password.", await Login(password: "wrong password"));
        Assert.StartsWith("DENIED\talice has no right to Files", await Login("Files"));
        approve = false;
        Assert.Equal("DECLINED", await Login());
        approve = true;
        settings.IpRules = [new("127.0.0.0/8", false)];
        Assert.Null(await Login());
        settings.IpRules = [new("10.0.0.0/8", true)];
        Assert.Null(await Login());
        settings.IpRules = [];
        gate.Allow = false;
        Assert.Null(await Login());
        gate.Allow = true;
        // The first session holds the only slot, so the next login is closed.
        settings.MaxConnections = 1;
        using var first = Viewer.Direct(settings);
        Assert.StartsWith("OK", await first.Login("Chat", "alice", "alice password"));
        Assert.Null(await Login());
        Assert.Contains(log, line => line.Contains("IP filter"));
        Assert.Contains(log, line => line.Contains("licence"));
    }
}
