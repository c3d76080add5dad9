using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveDatabase;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.SQLServer;
using Oblatix.ManicTime.SQLServer.Users;

/// <summary>
/// The program's own services beside licensing and settings: the database, the stores over it, the
/// users and the UI requests.
/// </summary>
internal class ServerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One instance for the process; the stores read their tables through it.
        builder.RegisterType<InMemoryDatabase>().SingleInstance();
        builder.RegisterType<GlobalAppSettings>().SingleInstance();

        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();

        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        // One object serves all three interfaces, so the accessor sees the context that the
        // factory set.
        builder.RegisterType<UserContextScopeFactory>()
            .As<IUserContextScopeFactory>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        // Accounts come from the system only on Windows; elsewhere DirectoryUserFinder answers the
        // same interface from its DirectoryAccountRecord table.
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        }
        else
        {
            builder.RegisterType<DirectoryUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        }

        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        // These get one instance per lifetime scope, never shared across scopes.
        builder.RegisterType<TeamMembersChecker>().InstancePerLifetimeScope();
        builder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();
        builder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();

        builder.RegisterType<RequestTypeCache>().SingleInstance();
        builder.RegisterType<Mediator>().InstancePerLifetimeScope();
        // Every closed IRequestHandler<,> of this assembly is registered, so a new handler needs
        // no line here.
        builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(IRequestHandler<,>)).InstancePerLifetimeScope();
        builder.RegisterType<TagEditorService>().InstancePerLifetimeScope();
        builder.RegisterType<TagEditingUserHelper>().InstancePerLifetimeScope();

        // Runs once the container is built and sets static state that code outside the container
        // reads. With no configuration the key is left unset; with no logger factory
        // ApplicationLog.Logger keeps its value.
        builder.RegisterBuildCallback(scope =>
        {
            if (scope.TryResolve<IConfiguration>(out var configuration))
            {
                TripleDesCipher.Key = configuration["Encryption:Key"];
            }

            if (scope.TryResolve<ILoggerFactory>(out var loggerFactory))
            {
                ApplicationLog.Logger = loggerFactory.CreateLogger("Server");
            }
        });
    }
}
