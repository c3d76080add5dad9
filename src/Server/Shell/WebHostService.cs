using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Server.Shell;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WebHostService : ServiceBase
{
    private readonly WebHostController _webHostController;
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    public WebHostService(WebHostController webHostController)
    {
        _webHostController = webHostController;
        ServiceName = WindowsServiceHelper.ServiceName;
    }

    protected override void OnStart(string[] args)
    {
        // Start runs on a pool thread so OnStart returns at once and the service control manager
        // does not time out waiting on a blocking host.
        Task.Run(() => 
        {
            try 
            {
                _webHostController.Start(_cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        });
    }

    protected override void OnStop()
    {
        try
        {
            // Cancel first so a Start still running on the pool thread sees the token before Stop
            // tears the host down.
            _cancellationTokenSource.Cancel();
            _webHostController.Stop();
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    private void LogError(Exception ex)
    {
        // Logging failures are swallowed so a broken log cannot turn a start or stop error into an
        // unhandled exception.
        try { ApplicationLog.WriteError(ex); } catch (Exception) { }
    }
}
