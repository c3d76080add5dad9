using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// The licence count is read once and shared by all users; duplicate user IDs make
        /// ToDictionary throw.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUserAllowedOperations(
            int currentUserId,
            IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                isUserCountBelowLicenseLimit));

            return users.ToDictionary(x => x.UserId, x => usersOperationBuilder.GetUserOperations(x));
        }

        public async Task<ServerUser?> GetAsync(Oblatix.ManicTime.Shared.Users.IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetAsync");
            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            return Enumerable
                .SingleOrDefault((await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)));
        }

        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetOrCreateUserAsync"))
            using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
            {
                var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                var user = Enumerable
                    .SingleOrDefault(await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false));
                if (user == null)
                {
                    // A ManicTimeUser source is never created here; it must already exist, so a
                    // miss is an error rather than a prompt to create.
                    if (userSource.GetType() == typeof(ManicTimeUser))
                    {
                        throw new UserNotFoundException();
                    }

                    using (Profiler.Task("CreateUser"))
                    {
                        var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                        user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails.Name ?? "");
                        // The licence check runs before the new user is saved, so a user created
                        // while the count is at the limit is stored archived instead of being
                        // rejected.
                        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                        if (!isUserCountBelowLicenseLimit)
                        {
                            user = user.Archive();
                        }
                        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                    }
                    // False marks a newly created user; true below marks one that already existed.
                    return new GetOrCreateUserResult(user, false);
                }

                // A null source username is compared as an empty string, matching how it is stored
                // on creation, so a null never triggers a save on its own.
                if (user.Username != (userSource.Username ?? ""))
                {
                    user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey), cancellationToken).ConfigureAwait(false);
                }
                return new GetOrCreateUserResult(user, true);
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
            var r = new List<ServerUser>();
            // Sources are processed one at a time, so each creation sees the licence count left by
            // the previous one.
            foreach (var userSource in userSources)
            {
                var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
                r.Add(result.ServerUser);
            }
            return r.ToArray();
        }
    }
}
