/*
 * Repairs username collisions and resets passwords for stored users. RenameDuplicateUsernames
 * groups all stored users by username, ignoring case, keeps one user per group and saves the rest
 * under suffixed names. ResetPasswordAsync and ResetPasswordHardAsync each load the single user
 * matching the given type and key, hash the new password, encrypt the token and cookie secret with
 * TripleDesCipher, and save the reset user. Only ResetPasswordAsync first requires the supplied
 * reset secret to match the stored one, and it checks this through SecretsEqual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RenameDuplicateUsernames(CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.RenameDuplicateUsernames");

            // ServerUser.Empty entries are dropped first. Grouping uses OrdinalIgnoreCase, so
            // "Anna" and "anna" fall into one group, and only groups with at least two users are
            // kept.
            IEnumerable<KeyValuePair<string, ServerUser[]>> allUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                .Where(user => user != ServerUser.Empty)
                .GroupBy(user => user.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.ToArray())
                .Where(group => group.Value.Length > 1);

            foreach ((string _, ServerUser[] users) in allUsers)
            {
                // A Windows account is looked up only when the authentication type is "Windows",
                // and the lookup uses the first user's spelling of the name.
                WindowsUser? windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(users[0].Username)
                    : null;

                // The user whose name equals the Windows account name exactly (case-sensitive)
                // keeps its name. If no account is found or none matches, the first user in the
                // group keeps it.
                ServerUser activeUser = windowsUser != default
                    ? users.SingleOrDefault(user => user.Username == windowsUser.Username) ?? users[0]
                    : users[0];

                int counter = 0;
                foreach (ServerUser user in users.Where(user => user != activeUser))
                {
                    // The first renamed user gets no number, and later ones get 1, 2 and so on.
                    // For example, in the group "Bob", "bob", "BOB" with "Bob" kept, the others
                    // become "bob_old" and "BOB_old1".
                    string renamedUser = user.Username + "_old" + (counter == 0 ? "" : $"{counter}");
                    await _userDatabase
                        .SaveAsync(user.Update(renamedUser, user.DisplayName, user.UserKey), cancellationToken)
                        .ConfigureAwait(false);

                    ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {renamedUser}.");

                    counter++;
                }
            }
        }

        public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.ResetPasswordAsync");

            // Any empty field throws instead of returning null, so callers must supply all four
            // values.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) ||
                string.IsNullOrEmpty(manicTimeUser.CookieSecret)
                )
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }

            ServerUser[] allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);

            // SingleOrDefault gives null when no user matches and throws when more than one does.
            ServerUser? serverUser = allUsers.SingleOrDefault();

            // Null comes back when there is no user, no stored reset secret, or a mismatched
            // secret, so callers cannot tell these cases apart. The stored secret is decrypted
            // before it is compared.
            if (serverUser?.PasswordResetSecret == null || !SecretsEqual(TripleDesCipher.DecryptText(serverUser.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
            {
                return default;
            }

            string hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
            string? encryptedToken = TripleDesCipher.EncryptText(manicTimeUser.Token);
            string? encryptedCookieSecret = TripleDesCipher.EncryptText(manicTimeUser.CookieSecret);

            return await _userDatabase.SaveAsync(
                    serverUser.ResetPassword(hashedPassword, encryptedToken, encryptedCookieSecret),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Works like ResetPasswordAsync but without the reset-secret check, so only the password,
        /// token and cookie secret are required.
        /// </summary>
        public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.ResetPasswordHardAsync");

            if (string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) ||
                string.IsNullOrEmpty(manicTimeUser.CookieSecret)
                )
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }

            ServerUser[] allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

            ServerUser? serverUser = allUsers.SingleOrDefault();
            if (serverUser == default)
            {
                return default;
            }

            string hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
            string? encryptedToken = TripleDesCipher.EncryptText(manicTimeUser.Token);
            string? encryptedCookieSecret = TripleDesCipher.EncryptText(manicTimeUser.CookieSecret);

            return await _userDatabase.SaveAsync(
                    serverUser.ResetPasswordHard(hashedPassword, encryptedToken, encryptedCookieSecret),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Two nulls count as equal and a single null counts as unequal. Otherwise the UTF-8 bytes
        /// are compared with FixedTimeEquals, whose running time does not depend on where the bytes
        /// differ.
        /// </summary>
        private static bool SecretsEqual(string? expected, string? actual)
        {
            if (expected == null || actual == null)
            {
                return expected == actual;
            }

            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
        }
    }
}
