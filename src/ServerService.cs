namespace VelteTix.Server;

using System.ComponentModel;
using System.ServiceProcess;

/// <summary>
/// The Windows service VelteTix: a server on the machine settings. It has no window, so a
/// connection that needs approval is declined.
/// </summary>
internal sealed class ServerService : ServiceBase
{
    private RemoteServer? server;
    private CloudHostConnector? internet;

    public ServerService() => ServiceName = "VelteTix";

    protected override void OnStart(string[] args)
    {
        var settings = MachineSettings.LoadOrCreate();
        server = new RemoteServer(settings, null, null, null);
        server.Start();
        internet = new CloudHostConnector(server, settings);
    }

    protected override void OnStop()
    {
        internet?.DisposeAsync().AsTask().Wait();
        server?.DisposeAsync().AsTask().Wait();
    }
}

public static class ServiceRuntime
{
    /// <summary>The state of the service VelteTix as the forms show it.</summary>
    public static string State()
    {
        try
        {
            using var service = new ServiceController("VelteTix");
            return service.Status switch
            {
                ServiceControllerStatus.Running => "Running",
                ServiceControllerStatus.Stopped => "Stopped",
                ServiceControllerStatus.StartPending => "Start pending",
                ServiceControllerStatus.StopPending => "Stop pending",
                ServiceControllerStatus.Paused => "Paused",
                var other => other.ToString()
            };
        }
        // No such service, no service manager (Win32Exception), or Mono, which has none.
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotImplementedException)
        {
            return "Not installed";
        }
    }
}
