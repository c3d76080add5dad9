/*
 * Records password-reset requests and soft-deletes users, with private helpers that strip a user's
 * custom work-time settings and delete the user's timelines. Delete reads the user by id, saves
 * the deleted state, then passes the saved user to RemoveAllUserReferencesAsync.
 * ForgetPasswordAsync looks the user up by type and key and saves the encrypted reset secret and
 * date.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.SQLServer.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using IDisposable _ = Profiler.Task("UserService.ForgetPasswordAsync", null);
        // Both the reset secret and its date are required; either one missing throws before any
        // database access.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null) throw new ArgumentException("ForgetPassword arguments are missing.");
        // SingleOrDefault gives null when nothing matches and throws if the type and key match
        // more than one user.
        ServerUser user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        // Unknown users and users with a non-empty LockSecret get null back and nothing is saved.
        if (user == null || !string.IsNullOrEmpty(user.LockSecret)) return null;
        ServerUser forgetPasswordUser = user.ForgetPassword(TripleDesCipher.EncryptText(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
        return await _userDatabase.SaveAsync(forgetPasswordUser, cancellationToken).ConfigureAwait(false);
    }
    
    public async Task Delete(int userId, CancellationToken cancellationToken)
    {
        using IDisposable _ = Profiler.Task("UserService.Delete", null);
        ServerUser[] serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        // The pattern matches only when exactly one user exists and it is not already deleted, so
        // an unknown id or a repeated call does nothing.
        if (serverUsers.SingleOrDefault() is { Deleted: false } serverUser)
        {
            // The deleted state is saved first, and reference removal then works on the instance
            // the database returned.
            serverUser = await _userDatabase.SaveAsync(serverUser.Delete(), cancellationToken).ConfigureAwait(false);
            await RemoveAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }
    }
    
    private async Task DeleteWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        IGlobalAppSettingsSnapshot settings = _globalAppSettings.GetSnapshot(null, false);
        // OpenIdConnect with multitenancy uses the default updater; any other setup edits the
        // global scope. Acquiring the updater does not use the caller's token, while the commit
        // does.
        IGlobalAppSettingsUpdater updater = settings.AuthenticationType() == "OpenIdConnect" && settings.MultitenancyEnabled()
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        using (updater)
        {
            List<CustomWorkTimeSettings> customWorkTime = updater.GetWorkTimeCustomWorkTime();
            // Whole entries are removed: for userId 7, an entry with UserIds {3, 7} is dropped
            // entirely, including for user 3, while {5} stays.
            CustomWorkTimeSettings[] customWorkTimeForUser = customWorkTime.Where(customWorkTime => customWorkTime.UserIds.Contains(userId)).ToArray();

            // The commit happens only when at least one entry was removed.
            if (customWorkTimeForUser.Any())
            {
                customWorkTime.RemoveRange(customWorkTimeForUser);

                updater.SetWorkTimeCustomWorkTime(customWorkTime);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
        
    private async Task RemoveUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        IEnumerable<Timeline> userTimelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(timeline => timeline.UserId == userId);

        foreach (Timeline timeline in userTimelines)
        {
            // Timelines are deleted one at a time, each with the reason "DeleteUser".
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }
}
