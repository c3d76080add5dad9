using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class VisibilityAndErrorTests
{
    private readonly IContainer _container = TestContainer.Build();
    private readonly ServerUser _me;
    private readonly ServerUser _teamMate;
    private readonly ServerUser _stranger;

    public VisibilityAndErrorTests()
    {
        _me = _container.AddUser("me");
        _teamMate = _container.AddUser("mate");
        _stranger = _container.AddUser("stranger");
        _container.Table<Team>().Add(new Team(1, [new TeamMember(_me.UserId, [Operation.ViewUsers]), new TeamMember(_teamMate.UserId, [])]));
    }

    private async Task<int[]> VisibleAsync(int[] userIds, params ServerRole[] roles)
    {
        using (_container.Resolve<IUserContextScopeFactory>().Create(new UserContext(_me, AuthorizationToken.Create(roles), SettingsScopesFactory.Create(_me.UserId))))
        {
            var users = await _container.Resolve<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(userIds);
            return users.Select(u => u.UserId).Order().ToArray();
        }
    }

    [Fact]
    public async Task Visible_users_follow_the_request_the_operation_and_the_teams()
    {
        var administrator = new ServerRole { ServerRoleId = (int)BuildInServerRole.Administrator };

        Assert.Empty(await VisibleAsync([], administrator));
        Assert.Equal([_me.UserId], await VisibleAsync([_me.UserId]));
        Assert.Equal([_me.UserId, _teamMate.UserId, _stranger.UserId], await VisibleAsync(null, administrator));
        Assert.Equal([_me.UserId, _teamMate.UserId], await VisibleAsync(null));
        Assert.Equal([_teamMate.UserId], await VisibleAsync([_teamMate.UserId, _stranger.UserId]));
    }

    [Fact]
    public async Task With_multitenancy_only_the_current_user_is_visible()
    {
        using (var updater = await _container.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("MultitenancyEnabled", true);
            await updater.CommitAsync(default);
        }

        Assert.Equal([_me.UserId], await VisibleAsync(null, new ServerRole { ServerRoleId = (int)BuildInServerRole.Administrator }));
        Assert.Empty(await VisibleAsync([_stranger.UserId]));
    }

    [Fact]
    public async Task A_timeline_error_names_the_timeline_its_owner_and_device_when_they_are_known()
    {
        var error = new Exception("boom");
        _container.Table<Timeline>().AddRange([
            new Timeline { TimelineKey = "t1", OwnerId = _me.UserId, DeviceName = "laptop" },
            new Timeline { TimelineKey = "t2", OwnerId = 99 }]);
        var helper = _container.Resolve<ErrorHelper>();

        Assert.Equal($"Error on timeline t1, me, laptop, Tags. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t1", default));
        Assert.Equal($"Error on timeline t2, , , Tags. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t2", default));
        Assert.Equal($"Error on timeline t3. {error}", await helper.CreateTimelineErrorMessageAsync(error, "t3", default));
    }
}
