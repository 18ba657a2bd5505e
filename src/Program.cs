/*
 * Runs as a Windows service when given --service. Otherwise it opens the main window, passing
 * --machine-settings to MainForm as its machine flag.
 */
namespace VelteTix.Server;

using System.ServiceProcess;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            ServiceBase.Run(new ServerService());
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(machine: args.Contains("--machine-settings")));
    }
}
