namespace VelteTix.Server.Tests;

using System.Diagnostics;
using System.Net.Sockets;

/// <summary>The relay stand-in of stubs/relay, started as the README says.</summary>
public sealed class RelayProcess : IDisposable
{
    public readonly int Port = Folders.FreePort();
    private readonly Process process;

    public RelayProcess()
    {
        var relay = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "relay", "bin", "Debug", "net10.0", "relay.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{relay}\" {Port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        process.StandardOutput.ReadLine();
    }

    public void Dispose() => process.Kill();
}

public class InternetAccessTests : IClassFixture<RelayProcess>
{
    private readonly RelayProcess relay;
    private readonly ServerSettings settings;
    private readonly CloudHostStore store;

    public InternetAccessTests(RelayProcess relay)
    {
        Folders.Isolate();
        this.relay = relay;
        settings = ServerSettings.Load();
        settings.Relay = $"{System.Net.IPAddress.Loopback}:{relay.Port}";
        settings.Port = Folders.FreePort();
        settings.RequireApproval = true;
        store = new CloudHostStore(false);
        store.Update(s => { s.Enabled = true; s.HostId = ""; s.Requests = []; s.Grants = []; });
        var bob = new ZalderenAccount { Name = "bob", Rights = AccessRights.View };
        bob.SetPassword("bob's password");
        settings.Accounts = [bob];
    }

    /// <summary>A Viewer's request to the relay: the reply line, and the connection for a tunnel.</summary>
    private async Task<(TcpClient Client, string Reply)> Ask(string line)
    {
        var client = new TcpClient(System.Net.IPAddress.Loopback.ToString(), relay.Port);
        var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
        await client.GetStream().WriteAsync(bytes, 0, bytes.Length);
        return (client, (await Relay.ReadLine(client.GetStream()))!);
    }

    private async Task<string> Pair(CloudHostOperations operations)
    {
        await operations.CreateCodeAsync(settings);
        var (client, reply) = await Ask($"PAIR\t{store.Load().PairingCode}\tbob@example.com\tBob's laptop");
        client.Close();
        var requestId = reply.Split('\t')[1];
        await Folders.Eventually(() => store.Load().Requests.Exists(r => r.RequestId == requestId && r.Email == "bob@example.com"));
        return requestId;
    }

    [Fact]
    public async Task ApprovedViewerReachesTheLoginThroughTheRelayWithoutThePrompt()
    {
        using var operations = new CloudHostOperations(settings);
        await using var server = new RemoteServer(settings, (_, _) => Task.FromResult(false), null, null);
        server.Start();
        await using var connector = new CloudHostConnector(server, settings);
        var requestId = await Pair(operations);
        await operations.ApproveAsync(requestId, true);
        var grant = store.Load().Grants.Single();
        Assert.Equal(("bob@example.com", "Bob's laptop", false), (grant.Email, grant.Name, grant.Revoked));
        Assert.Empty(store.Load().Requests);
        Assert.Equal("OK\tAPPROVED\t" + grant.GrantId, (await Ask("STATUS\t" + requestId)).Reply);
        await Folders.Eventually(() => store.Load().Online);
        Assert.Equal("Connected to the ZALDEREN relay.", store.Load().Status);

        var (tunnel, opened) = await Ask("OPEN\t" + grant.GrantId);
        Assert.Equal("OK", opened);
        using var viewer = new Viewer(tunnel.GetStream(), settings.Fingerprint);
        Assert.Equal("OK\tView", await viewer.Login("View", "bob", "bob's password"));
    }

    [Fact]
    public async Task DeniedRevokedAndUsedCodesOpenNoTunnel()
    {
        using var operations = new CloudHostOperations(settings);
        await using var server = new RemoteServer(settings, null, null, null);
        server.Start();
        await using var connector = new CloudHostConnector(server, settings);

        var denied = await Pair(operations);
        await operations.ApproveAsync(denied, false);
        Assert.Equal("OK\tDENIED", (await Ask("STATUS\t" + denied)).Reply);
        Assert.Empty(store.Load().Requests);
        Assert.Empty(store.Load().Grants);
        Assert.StartsWith("ERROR", (await Ask($"PAIR\t{store.Load().PairingCode}\tbob@example.com\tBob's laptop")).Reply);

        await operations.ApproveAsync(await Pair(operations), true);
        var grantId = store.Load().Grants.Single().GrantId;
        await Folders.Eventually(() => store.Load().Online);
        var (tunnel, opened) = await Ask("OPEN\t" + grantId);
        Assert.Equal("OK", opened);
        using var viewer = new Viewer(tunnel.GetStream(), settings.Fingerprint);
        Assert.StartsWith("OK", await viewer.Login("View", "bob", "bob's password"));
        await operations.RevokeAsync(grantId);
        Assert.True(store.Load().Grants.Single().Revoked);
        Assert.Null(await viewer.Read());
        Assert.StartsWith("ERROR", (await Ask("OPEN\t" + grantId)).Reply);

        store.Update(s => s.Enabled = false);
        await Folders.Eventually(() => !store.Load().Online);
    }
}
