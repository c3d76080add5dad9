using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

/// <summary>
/// Builds, starts and stops the web server.
/// </summary>
public class WebHostController(string[] args)
{
    private WebApplication? _app;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The Autofac factory has to be set before ConfigureContainer can take a ContainerBuilder.
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        builder.Host.ConfigureContainer<ContainerBuilder>(container =>
        {
            container.RegisterModule<LicensingModule>();
            container.RegisterModule<SettingsModule>();
            container.RegisterModule<ServerModule>();
        });
        // The filter is global, so it covers every controller.
        builder.Services.AddControllers(options => options.Filters.Add<ErrorStatusFilter>()).AddNewtonsoftJson();
        builder.Services.AddAuthentication(HeaderAuthenticationHandler.SchemeName)
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, HeaderAuthenticationHandler>(HeaderAuthenticationHandler.SchemeName, null);
        builder.Services.AddAuthorization();

        var app = builder.Build();
        // Order matters: authentication comes after routing, the UI and user context need an
        // authenticated user, and authorization comes before MapControllers.
        app.UseRouting();
        app.UseAuthentication();
        app.UseUi();
        app.UseMiddleware<UserContextMiddleware>();
        app.UseAuthorization();
        app.MapControllers();
        return app;
    }

    public void Start(CancellationToken cancellationToken)
    {
        _app = Build(args);
        // This blocks until the server has started or the token cancels.
        _app.StartAsync(cancellationToken).GetAwaiter().GetResult();
    }

    public void Stop()
    {
        // Calling Stop before Start does nothing.
        _app?.StopAsync().GetAwaiter().GetResult();
    }
}

/// <summary>
/// On systems other than Windows this never reports a service.
/// </summary>
public static class WindowsServiceHelper
{
    public const string ServiceName = "Server";

    /// <summary>
    /// A Windows service runs with no interactive session.
    /// </summary>
    public static bool IsRunningAsService() => OperatingSystem.IsWindows() && !Environment.UserInteractive;
}
