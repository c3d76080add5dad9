/*
 * Builds a user source by passing a username and optional display name, password, token and
 * secrets straight into a new ManicTimeUser.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public IUserSource CreateUserSource(
            string username, string displayName = null, string password = null, string token = null,
            string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
        {
            // Each argument is passed in its declared order, so any value the caller omits reaches
            // the constructor as null.
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret,
                passwordResetSecret);
        }
    }
}
