using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.SQLServer;

/// <summary>
/// The program's own services beside licensing and settings: the database and the stores over it.
/// </summary>
internal class ServerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<InMemoryDatabase>().SingleInstance();
        builder.RegisterType<GlobalAppSettings>().SingleInstance();
    }
}
