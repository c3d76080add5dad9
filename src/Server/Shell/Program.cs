using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server.Host.WindowsService;

namespace Server.Shell;

public class Program
{
    public static void Main(string[] args)
    {
        var webHostController = new WebHostController(args);
        // Under the service manager the service drives start and stop, so the console handling
        // below does not run.
        if (OperatingSystem.IsWindows() && WindowsServiceHelper.IsRunningAsService())
        {
            ServiceBase.Run(new WebHostService(webHostController));
            return;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default keeps the process from ending at once, on Ctrl+C as on
            // SIGTERM, so Stop runs after the wait.
            e.Cancel = true;
            stop.Cancel();
        };
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stop.Cancel();
        });
        webHostController.Start(stop.Token);
        stop.Token.WaitHandle.WaitOne();
        webHostController.Stop();
    }
}
