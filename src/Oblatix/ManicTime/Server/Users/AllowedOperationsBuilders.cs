using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do with a user, from the authentication type, who the current user is and
/// whether the licence has room for one more active user.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        yield return ServerUserOperation.Edit;

        if (user.UserId != currentUserId)
        {
            yield return ServerUserOperation.Delete;
            if (!user.IsDisabled)
            {
                yield return ServerUserOperation.Archive;
            }
        }

        if (user.IsDisabled && isUserCountBelowLicenseLimit)
        {
            yield return ServerUserOperation.Activate;
        }

        // Passwords and invitations exist only for the server's own users, when it signs them in itself.
        if (authenticationType == ManicTimeUser.Type && user.UserType == ManicTimeUser.Type)
        {
            yield return user.LockSecret == null ? ServerUserOperation.ChangePassword : ServerUserOperation.ResendInvitation;
        }
    }
}

/// <summary>
/// The allowed operations of each of many users, as a set.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => userBuilder.GetAllowedOperations(user).ToHashSet();
}
