/*
 * Edits existing users: changing the email of a ManicTime-type account, checking whether an
 * operation is permitted on a user, and deactivating a user. The email and removal paths both load
 * the user through `_userDatabase`, build a modified copy and save it back.
 */
using Autofac;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var trace = Profiler.Task("UserService.ChangeUserEmailAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false);

        // SingleOrDefault yields null when no user has this id, and throws if the query returns
        // more than one.
        var user = users.SingleOrDefault();
        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // Only users of type "ManicTime" may change email here; any other type is reported as not
        // found.
        if (user.UserType != "ManicTime")
        {
            throw new UserNotFoundException();
        }

        // The new email becomes both the username and the email, while the name is kept.
        user = user.Update(email, user.Name, email);

        // When a password is set, it is kept, and two newly generated tokens are encrypted and
        // passed along with it.
        if (user.Password != null)
        {
            user = user.ResetPasswordHard(user.Password, TripleDesCipher.EncryptText(_tokenGenerator.Generate()), TripleDesCipher.EncryptText(_tokenGenerator.Generate()));
        }

        // The save ignores the caller's token, so it cannot be cancelled once the checks have
        // passed.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, ServerUserOperation serverUserOperation,
        int currentUserId, CancellationToken cancellationToken)
    {
        var globalSettings = _globalAppSettings.GetSnapshot();
        var authenticationType = globalSettings.AuthenticationType();

        // Whether the user count is below the license limit is one input to the set of allowed
        // operations.
        var isUserCountBelowLicenseLimit = await AllowCreatingNewUsers(cancellationToken).ConfigureAwait(false);

        return new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                isUserCountBelowLicenseLimit)
        ).GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser?> RemoveUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var archivedUser = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
            .ConfigureAwait(false);
        var user = archivedUser.SingleOrDefault();

        // When no user matches the type and key, nothing is saved and null is returned.
        if (user == null)
        {
            return null;
        }

        var deactivatedUser = user.Deactivate();
        return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }
}
