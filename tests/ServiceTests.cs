namespace VelteTix.Server.Tests;

using System.Net;
using System.Net.Sockets;
using System.Reflection;

public class ServiceTests
{
    /// <summary>
    /// OnStart and OnStop are non-public, so they are invoked through reflection.
    /// </summary>
    private static void Call(ServerService service, string method, params object[] args) =>
        typeof(ServerService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, args);

    [Fact]
    public void StartOpensTheMachineSettingsPortAndStopClosesIt()
    {
        var settings = MachineSettings.LoadOrCreate();
        settings.Port = Folders.FreePort();
        // Saving is needed because the service reads the port from the stored machine settings.
        settings.Save();
        using var service = new ServerService();
        Call(service, "OnStart", new object[] { new string[0] });
        new TcpClient(IPAddress.Loopback.ToString(), settings.Port).Close();
        Call(service, "OnStop");
        // After OnStop the listener is gone, so connecting fails.
        Assert.Throws<SocketException>(() => new TcpClient(IPAddress.Loopback.ToString(), settings.Port));
    }
}
