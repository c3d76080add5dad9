/*
 * Builds a map from each given user's id to the operations the current user may perform on that
 * user, using one builder shared by all users.
 */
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
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUserAllowedOperations(
            int currentUserId,
            IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // Awaited once per call, so every user's operations use the same new-user flag.
            var isUserCountBelowLicenseLimit = await AllowCreatingNewUsers(cancellationToken).ConfigureAwait(false);
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                isUserCountBelowLicenseLimit));

            // ToDictionary throws if two users share a UserId; empty input yields an empty
            // dictionary.
            return users.ToDictionary(x => x.UserId, x => usersOperationBuilder.GetAllowedOperations(x));
        }
    }
}
