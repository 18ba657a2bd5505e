// The tests share the settings files and the UI, so they run one at a time, on settings in a
// folder of their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelteTix.Server.Tests;

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

internal static class Folders
{
    /// <summary>Points the user's application data at a new folder; call before any settings load.</summary>
    public static void Isolate()
    {
        if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")?.Contains("veltetix-tests") == true) return;
        var folder = Path.Combine(Path.GetTempPath(), "veltetix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }

    /// <summary>Waits up to ten seconds for what another thread does.</summary>
    public static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

internal static class Ui
{
    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>Runs a button's Click handlers as a click would, without showing the form.</summary>
    public static void Click(Control root, string text) =>
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(All(root).OfType<Button>().First(b => b.Text == text), [EventArgs.Empty]);
}

/// <summary>The Viewer's side of a session: TLS that checks the server's fingerprint, then lines.</summary>
internal sealed class Viewer(Stream stream, string fingerprint) : IDisposable
{
    private readonly SslStream tls = new(stream, false, (_, certificate, _, _) =>
        BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(certificate!.GetRawCertData())).Replace('-', ':') == fingerprint);
    private StreamReader? reader;

    public static Viewer Direct(ServerSettings settings) =>
        new(new TcpClient(IPAddress.Loopback.ToString(), settings.Port).GetStream(), settings.Fingerprint);

    /// <summary>The server's answer, or null when it closed the connection without one.</summary>
    public async Task<string?> Login(string mode, string user, string password)
    {
        try
        {
            await tls.AuthenticateAsClientAsync("VelteTix Server");
            reader = new StreamReader(tls, Encoding.UTF8);
            await Send($"LOGIN\t{mode}\t{user}\t{password}");
            return await Read();
        }
        catch (IOException) { return null; }
        catch (System.Security.Authentication.AuthenticationException) { return null; }
    }

    public async Task Send(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        await tls.WriteAsync(bytes, 0, bytes.Length);
    }

    public async Task<string?> Read()
    {
        var line = reader!.ReadLineAsync();
        return await Task.WhenAny(line, Task.Delay(10_000)) == line ? await line : throw new TimeoutException("The server did not answer.");
    }

    public void Dispose() => tls.Dispose();
}
