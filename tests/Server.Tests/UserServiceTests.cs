using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class UserServiceTests
{
    private readonly IContainer _container = TestContainer.Build();

    private UserService Service => _container.Resolve<UserService>();

    private async Task SetAsync<T>(string key, T value, SettingsScope scope = null)
    {
        using var updater = await _container.Resolve<GlobalAppSettings>().GetUpdaterAsync(scope == null ? null : [scope], null, default);
        updater.Set(key, value);
        await updater.CommitAsync(default);
    }

    [Fact]
    public async Task CreateUserAsync_stores_a_user_from_its_source_as_administrator()
    {
        var user = await Service.CreateUserAsync(Service.CreateUserSource("Ann@example.com", "Ann"), default);

        var stored = _container.GetUser(user.UserId);
        Assert.Equal(("Ann@example.com", "Ann", "Ann@example.com"), (stored.Username, stored.Name, stored.Mail));
        Assert.Equal(("ManicTime", "ann@example.com"), (stored.UserType, stored.UserKey));
        Assert.Equal([(int)BuildInServerRole.Administrator], stored.RoleIds);
        Assert.Single(_container.Table<Oblatix.ManicTime.Server.Screenshots.ScreenshotUserTimestamp>());
    }

    [Fact]
    public async Task GetOrCreateUserAsync_updates_an_existing_users_name_and_mail()
    {
        var existing = _container.AddUser("ann@example.com", u => u.Mail = "old@example.com");

        var result = await Service.GetOrCreateUserAsync(new ManicTimeUser("ann@example.com", "Ann Smith"), default);

        Assert.Equal(existing.UserId, result.User.UserId);
        Assert.Equal(("Ann Smith", "ann@example.com"), (result.User.Name, result.User.Mail));
    }

    [Fact]
    public async Task GetOrCreateUsersAsync_creates_users_with_tokens_and_disables_those_past_the_unlicensed_limit()
    {
        var users = await Service.GetOrCreateUsersAsync([new ManicTimeUser("a@example.com"), new ManicTimeUser("b@example.com")], default);

        Assert.Equal([false, true], users.Select(u => u.IsDisabled));
        var stored = _container.GetUser(users[0].UserId);
        Assert.NotNull(TripleDesCipher.DecryptText(stored.Token));
    }

    [Fact]
    public async Task GetAsync_gives_the_user_with_its_details_and_refuses_an_invalid_name()
    {
        var admin = _container.AddUser("admin", u => u.RoleIds = [(int)BuildInServerRole.Administrator]);
        _container.AddUser("other");
        _container.Table<Timeline>().Add(new Timeline { TimelineKey = "t1", OwnerId = admin.UserId });

        Assert.Equal("t1", Assert.Single((await Service.GetAsync(new ManicTimeUser("admin"), default)).Timelines).TimelineKey);
        Assert.Null((await Service.GetAsync(new ManicTimeUser("other"), default)).Timelines);
        Assert.Null(await Service.GetAsync(new ManicTimeUser("nobody"), default));
        await Assert.ThrowsAsync<ValidationException>(() => Service.GetAsync(new ManicTimeUser(" "), default));
    }

    [Fact]
    public async Task ChangeUserEmailAsync_renames_the_user_and_renews_its_tokens()
    {
        var user = _container.AddUser("ann@example.com", u => (u.Password, u.Token) = ("hash", "token"));
        var windowsUser = _container.AddUser("CORP\\bob", u => u.UserType = "Windows");

        await Service.ChangeUserEmailAsync(user.UserId, "ann@new.example.com", default);

        var stored = _container.GetUser(user.UserId);
        Assert.Equal(("ann@new.example.com", "ann@new.example.com", "hash"), (stored.Username, stored.UserKey, stored.Password));
        Assert.NotEqual("token", stored.Token);
        await Assert.ThrowsAsync<UserNotFoundException>(() => Service.ChangeUserEmailAsync(windowsUser.UserId, "b@example.com", default));
        await Assert.ThrowsAsync<NotFoundException>(() => Service.ChangeUserEmailAsync(99, "b@example.com", default));
    }

    [Fact]
    public async Task Allowed_operations_follow_the_current_user_the_archived_state_and_the_licence()
    {
        var admin = _container.AddUser("admin");
        var archived = _container.AddUser("archived", u => u.IsDisabled = true);

        var operations = await Service.GetUserAllowedOperations(admin.UserId, [admin, archived], default);

        Assert.Equal([ServerUserOperation.Edit, ServerUserOperation.ChangePassword], operations[admin.UserId].Order());
        Assert.Equal([ServerUserOperation.Edit, ServerUserOperation.Delete, ServerUserOperation.ChangePassword], operations[archived.UserId].Order());
        Assert.False(await Service.CheckAllowedOperationsAsync(archived, ServerUserOperation.Activate, admin.UserId, default));
        Assert.True(await Service.CheckAllowedOperationsAsync(archived, ServerUserOperation.Delete, admin.UserId, default));
        Assert.Equal(operations[archived.UserId], await ((IUserService)Service).GetAllowedOperationsAsync(archived, admin.UserId));
    }

    [Fact]
    public async Task AllowCreatingNewUsers_only_below_the_unlicensed_limit_of_one_active_user()
    {
        _container.AddUser("archived", u => u.IsDisabled = true);
        Assert.True(await Service.AllowCreatingNewUsers(default));

        _container.AddUser("active");
        Assert.False(await Service.AllowCreatingNewUsers(default));
    }

    [Fact]
    public async Task RemoveUserAsync_archives_the_user()
    {
        var user = _container.AddUser("ann");

        Assert.True((await Service.RemoveUserAsync(user, default)).IsDisabled);
        Assert.True(_container.GetUser(user.UserId).IsDisabled);
        Assert.Null(await Service.RemoveUserAsync(new ServerUser { UserType = ManicTimeUser.Type, UserKey = "nobody" }, default));
    }

    [Fact]
    public async Task Delete_removes_the_user_with_all_its_references()
    {
        var user = _container.AddUser("ann");
        var other = _container.AddUser("bob");
        _container.Table<Team>().Add(new Team(1, [new TeamMember(user.UserId, []), new TeamMember(other.UserId, [])]));
        _container.Table<Timeline>().Add(new Timeline { TimelineKey = "t1", OwnerId = user.UserId });
        _container.Table<ReportedLeave>().Add(new ReportedLeave(1, user.UserId));
        _container.Table<Assignment>().AddRange([new Assignment(1, user.UserId), new Assignment(2, other.UserId)]);
        await SetAsync("CustomWorkTime", new List<CustomWorkTimeSettings> { new() { UserIds = [user.UserId] } });
        await SetAsync("Theme", "dark", new SettingsScope("User", user.UserId.ToString()));

        await Service.Delete(user.UserId, default);

        Assert.Null(_container.GetUser(user.UserId));
        Assert.Equal([other.UserId], _container.Table<Team>().Single().Members.Select(m => m.UserId));
        Assert.Empty(_container.Table<Timeline>());
        Assert.Empty(_container.Table<ReportedLeave>());
        Assert.Equal([other.UserId], _container.Table<Assignment>().Select(a => a.UserId));
        Assert.Empty(_container.Resolve<GlobalAppSettings>().GetSnapshot().GetWorkTimeCustomWorkTime());
        Assert.Empty(_container.Resolve<GlobalAppSettings>().GetSnapshot([new SettingsScope("User", user.UserId.ToString())], true).GetAllRootKeys());
    }

    [Fact]
    public async Task Deleted_users_references_are_swept_by_both_versions()
    {
        var marked = _container.AddUser("marked", u => u.Deleted = true);
        var gone = _container.AddUser("gone");
        _container.Table<Notification>().Add(new Notification(1, gone.UserId));
        await SetAsync("Theme", "dark", new SettingsScope("User", gone.UserId.ToString()));

        await Service.DeleteAsync(gone.UserId, default);
        await Service.RemoveAllDeletedUserReferencesAsync(default);
        await Service.RemoveAllDeletedUserReferences(default);

        Assert.Null(_container.GetUser(gone.UserId));
        Assert.Null(_container.GetUser(marked.UserId));
        Assert.Empty(_container.Table<Notification>());
        Assert.DoesNotContain(_container.Table<SettingsRecord>(), r => r.Scope.Type == "User");
    }

    [Fact]
    public async Task Forgotten_passwords_are_reset_with_the_secret_only_and_expire()
    {
        var user = _container.AddUser("ann@example.com");
        var forgetting = new ManicTimeUser("ann@example.com", passwordResetSecret: "secret") { PasswordResetDate = DateTime.Now.AddDays(-2) };

        await Service.ForgetPasswordAsync(forgetting, default);
        Assert.Null(await Service.ResetPasswordAsync(new ManicTimeUser("ann@example.com", null, "pw", "token", "cookie", null, "wrong")));
        var reset = await Service.ResetPasswordAsync(new ManicTimeUser("ann@example.com", null, "pw", "token", "cookie", null, "secret"));

        Assert.Null(reset.PasswordResetSecret);
        Assert.Equal("token", TripleDesCipher.DecryptText(reset.Token));
        Assert.True(new Microsoft.AspNetCore.Identity.PasswordHasher<ServerUser>().VerifyHashedPassword(reset, reset.Password, "pw") != Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed);
        await Assert.ThrowsAsync<ArgumentException>(() => Service.ForgetPasswordAsync(new ManicTimeUser("ann@example.com"), default));

        await Service.ForgetPasswordAsync(forgetting, default);
        await Service.RemoveAllExpiredPasswordResetsAsync(default);
        Assert.Null(_container.GetUser(user.UserId).PasswordResetSecret);
    }

    [Fact]
    public async Task ResetPasswordHardAsync_sets_the_password_without_a_secret()
    {
        var user = _container.AddUser("ann@example.com");

        await Service.ResetPasswordHardAsync(new ManicTimeUser("ann@example.com", null, "pw", "token", "cookie"));

        Assert.Equal("cookie", TripleDesCipher.DecryptText(_container.GetUser(user.UserId).CookieSecret));
        Assert.Null(await Service.ResetPasswordHardAsync(new ManicTimeUser("nobody@example.com", null, "pw", "token", "cookie")));
        await Assert.ThrowsAsync<ArgumentException>(() => Service.ResetPasswordHardAsync(new ManicTimeUser("ann@example.com", null, "pw")));
    }

    [Fact]
    public async Task A_user_locked_with_a_secret_is_unlocked_with_that_secret_only()
    {
        var user = _container.AddUser("ann@example.com");

        await Service.LockUserAsync(new ManicTimeUser("ann@example.com", lockSecret: "invite"), default);
        Assert.Null(await Service.UnlockUserAsync(new ManicTimeUser("ann@example.com", null, "pw", "token", "cookie", "wrong"), default));
        var unlocked = await Service.UnlockUserAsync(new ManicTimeUser("ann@example.com", null, "pw", "token", "cookie", "invite"), default);

        Assert.Null(unlocked.LockSecret);
        Assert.NotNull(_container.GetUser(user.UserId).Password);
        await Assert.ThrowsAsync<ArgumentException>(() => Service.LockUserAsync(new ManicTimeUser("ann@example.com"), default));
    }

    [Fact]
    public async Task A_mail_error_is_set_only_for_a_locked_user()
    {
        var user = _container.AddUser("ann@example.com");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.SetMailErrorAsync(user.UserId, "bounced", default));

        await Service.LockUserAsync(new ManicTimeUser("ann@example.com", lockSecret: "invite"), default);
        await Service.SetMailErrorAsync(user.UserId, "bounced", default);

        Assert.Equal("bounced", _container.GetUser(user.UserId).MailError);
    }

    [Fact]
    public async Task SetPrimaryTeamAsync_sets_the_team_of_a_known_user()
    {
        var user = _container.AddUser("ann");

        Assert.Equal(3, (await Service.SetPrimaryTeamAsync(user.UserId, 3, default)).PrimaryTeamId);
        Assert.Null(await Service.SetPrimaryTeamAsync(99, 3, default));
    }

    [Fact]
    public async Task Duplicate_user_names_are_renamed_by_both_versions()
    {
        var first = _container.AddUser("jdoe");
        var second = _container.AddUser("JDoe");
        var third = _container.AddUser("jdoe");

        await Service.RenameDuplicateUsernames();

        Assert.Equal(["jdoe", "JDoe_old", "jdoe_old1"], new[] { first, second, third }.Select(u => _container.GetUser(u.UserId).Username));

        var fourth = _container.AddUser("ann");
        var fifth = _container.AddUser("ann");
        await Service.RenameDuplicateUsernamesAsync(default);
        Assert.Equal(["ann", "ann1"], new[] { fourth, fifth }.Select(u => _container.GetUser(u.UserId).Username));
    }

    [Fact]
    public async Task Names_are_updated_from_the_directory_by_both_versions()
    {
        _container.Table<DirectoryAccountRecord>().Add(new DirectoryAccountRecord("S-1-5-21-1", "CORP\\jdoe", "John Doe", "jdoe@corp.example"));
        var local = _container.AddUser("jdoe", u => u.CredentialIssuer = AuthenticationType.WindowsLocal);
        var windows = _container.AddUser("old", u => (u.UserType, u.UserKey) = ("Windows", "S-1-5-21-1"));
        await SetAsync("AuthenticationType", "Windows");

        await Service.UpdateNamesFromActiveDirectoryAsync([local, windows], default);
        await Service.UpdateNameFromActiveDirectory(windows, default);

        Assert.Equal(("John Doe", "jdoe@corp.example"), (_container.GetUser(local.UserId).Name, _container.GetUser(local.UserId).Mail));
        Assert.Equal(("CORP\\jdoe", "John Doe"), (_container.GetUser(windows.UserId).Username, _container.GetUser(windows.UserId).Name));
    }
}
