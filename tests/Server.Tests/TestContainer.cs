using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Server.Tests;

/// <summary>
/// A container built from the program's own modules, as the program registers them, over an empty
/// stand-in database.
/// </summary>
public static class TestContainer
{
    public static IContainer Build()
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<SettingsModule>();
        builder.RegisterModule<ServerModule>();
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        return builder.Build();
    }
}
