using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.SQLServer;

namespace Server.Tests;

/// <summary>
/// A container built from the program's own modules, as the program registers them, over an empty
/// stand-in database that each test fills.
/// </summary>
public static class TestContainer
{
    public static IContainer Build()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["Encryption:Key"] = "test key" })
            .Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<SettingsModule>();
        builder.RegisterModule<ServerModule>();
        return builder.Build();
    }

    public static List<T> Table<T>(this IContainer container) => container.Resolve<InMemoryDatabase>().Table<T>();

    public static ServerUser AddUser(this IContainer container, string username, Action<ServerUser> set = null)
    {
        var user = new ServerUser { UserType = ManicTimeUser.Type, UserKey = username.ToLowerInvariant(), Username = username, Name = username };
        set?.Invoke(user);
        return container.Resolve<IUserDatabase>().SaveAsync(user, default).Result;
    }

    public static ServerUser GetUser(this IContainer container, int userId) =>
        container.Resolve<IUserDatabase>().GetAsync((UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }).WithUserId(userId), default).Result.SingleOrDefault();
}
