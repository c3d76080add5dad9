/*
 * Removes every stored reference to a user and then deletes the user record. The first group of
 * deletions runs inside a user context scope built for that user. The rest runs after the scope is
 * disposed. Under multitenancy, tenant-wide leave types, tag combination lists and all assignments
 * are cleared; otherwise only that user's assignments are removed.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.RemoveAllUserReferences");
        // Calls in this block run under a context for the deleted user, with
        // AuthorizationToken.NotSet and settings scopes created from user.UserId.
        using (_userContextScopeFactory.Create(new UserContext(
                   user,
                   security: AuthorizationToken.NotSet,
                   settingsScopes: SettingsScopesFactory.Create(user.UserId)
               )))
        {
            await RemoveUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // All annual leave records are loaded and filtered in memory. Matches are deleted one
            // at a time, and DeleteAsync is given no cancellation token.
            var leaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(leave => leave.UserId == user.UserId).ToArray();
            foreach (var leave in leaves)
                await _annualLeaveDatabase.DeleteAsync(leave.Id).ConfigureAwait(false);

            if (_multitenancySettings.Enabled)
            {
                // These tenant-wide deletions take no user id, unlike the calls before them.
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                using (var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                {
                    updater.DeleteAll();
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in teams)
        {
            // Only teams that list the user are saved, each as the team returned by RemoveMember.
            if (team.Members.Any(m => m.UserId == user.UserId))
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
        }

        await DeleteWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        // The updater covers only the "User" scope keyed by the user id string; each root key is
        // deleted and then committed once.
        var globalSettingsUpdater = await _globalAppSettings.GetUpdaterAsync
                                        (new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken)
                                    .ConfigureAwait(false);
        using (globalSettingsUpdater)
        {
            foreach (var key in globalSettingsUpdater.GetAllRootKeys())
                globalSettingsUpdater.Delete(key);
            await globalSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // With multitenancy, all assignments were already deleted inside the scope, so only the
        // other case filters by UserId.
        if (!_multitenancySettings.Enabled)
        {
            using (var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
            {
                updater.DeleteRange(a => a.UserId == user.UserId);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // The user record goes last, after its references are gone.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
