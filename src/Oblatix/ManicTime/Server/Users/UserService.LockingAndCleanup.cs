/*
 * Checks the licensed user limit, locks one user with an encrypted secret, and runs cleanup passes
 * over stored users. Each method reads users through _userDatabase.GetAsync with a query and
 * filters the results in memory. The lock and password-reset paths write changed users back with
 * SaveAsync, one user at a time. Deleted users are handed to RemoveAllUserReferencesAsync. All
 * three write paths run inside profiler scopes.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<bool> AllowCreatingNewUsers(CancellationToken cancellationToken)
        {
            var license = _licenseReader.Resolve();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
            // Archived users are not counted, and a missing license allows one user. With a limit
            // of 5, four active users gives true and five gives false.
            return users.Length < (license?.NoUsers ?? 1);
        }

        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.LockUserAsync");

            var lockUser = (ManicTimeUser)user;
            // The lock secret is required because it is encrypted and stored on the user below.
            if (string.IsNullOrEmpty(lockUser.LockSecret))
            {
                throw new ArgumentException("LockUser arguments are missing.");
            }

            var allUsers = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(lockUser.UserType, lockUser.UserKey),
                    cancellationToken).ConfigureAwait(false);

            // SingleOrDefault throws if the type and key match more than one user.
            var targetUser = allUsers.SingleOrDefault();
            if (targetUser == null)
            {
                return null;
            }

            var result = targetUser.Lock(TripleDesCipher.EncryptText(lockUser.LockSecret));
            return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

            var allUsers = await _userDatabase
                .GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken)
                .ConfigureAwait(false);
            // The query also returns users marked as deleted, and only those flagged Deleted are
            // cleaned.
            foreach (var user in allUsers.Where(a => a.Deleted))
            {
                await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

            var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
            var allUsersWithExpiredResetPassword = allUsers.Where(a =>
            {
                if (a.PasswordResetSecret == null)
                {
                    return false;
                }
                // A reset secret with no date cannot be aged, so it counts as expired.
                if (a.PasswordResetDate == null)
                {
                    return true;
                }
                var difference = DateTime.Now.Subtract(a.PasswordResetDate.Value);
                // Uses local time and must be strictly over one day. Twenty-five hours is removed,
                // exactly twenty-four is kept.
                return difference.TotalDays > 1;
            });
            foreach (var user in allUsersWithExpiredResetPassword)
            {
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
