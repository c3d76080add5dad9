/*
 * Registers the licensing services as single instances shared across the container, with
 * LicenseStatusService exposed only as ILicenseInfoSource.
 */
using Autofac;

internal class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseKeyProvider>().SingleInstance();
        builder.RegisterType<LicenseStatusService>().As<ILicenseInfoSource>().SingleInstance();
    }

    public LicensingModule()
    {
    }
}
