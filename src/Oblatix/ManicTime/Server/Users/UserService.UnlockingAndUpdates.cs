/*
 * Each method loads one user record from _userDatabase, builds an updated user through that
 * record's own methods (Update, Unlock, SetPrimaryTeamId, SetMailError) and saves the result. Each
 * one runs inside a Profiler task. The Active Directory name sync acts only when the configured
 * authentication type is "Windows". Unlocking needs the supplied lock secret to match the stored
 * one after decryption. The new password is then hashed, and the token and cookie secret are
 * encrypted with TripleDesCipher before saving.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService: IUserService
	{
		public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
		{
			using(var p = Profiler.Task("UserService.UpdateNameFromActiveDirectory"))
			{
				// For any other authentication type windowsUser stays null, so the method saves
				// nothing.
				var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
					? _windowsUserFinder.FindBySecurityId(user.UserKey)
					: null;

				if(windowsUser != null)
				{
					// The details lookup gets a 30-second timeout. If the details or the name come
					// back null, the display name is left as it was.
					string? name = (await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken))?.Name;

					// The save is skipped when nothing would change. For example, a name "Ann"
					// with DisplayName "Ann" and equal usernames returns here.
					if((name == null || user.DisplayName == name) && user.Username == windowsUser.Username)
					{
						return;
					}

					await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
				}
			}
		}

		public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using(var p = Profiler.Task("UserService.UnlockUserAsync"))
			{
				var manicTimeUser = (ManicTimeUser)user;

				// All four supplied values must be non-empty before any database work.
				if((string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret)))
				{
					throw new ArgumentException("UnlockUser arguments are missing.");
				}

				// SingleOrDefault throws if more than one user matches this type and key.
				var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();

				// A missing user, a missing stored secret and a wrong secret all give the same
				// null result.
				if(serverUser == null || serverUser.LockSecret == null || !LockSecretsMatch(TripleDesCipher.DecryptText(serverUser.LockSecret), manicTimeUser.LockSecret))
				{
					return null;
				}

				string? passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
				string? token = TripleDesCipher.EncryptText(manicTimeUser.Token);
				string? cookieSecret = TripleDesCipher.EncryptText(manicTimeUser.CookieSecret);

				var updatedUser = serverUser.Unlock(passwordHash, token, cookieSecret);
				return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Two nulls count as a match and one null does not. Otherwise the UTF-8 bytes are compared
		/// with FixedTimeEquals, whose running time does not depend on where the bytes first
		/// differ.
		/// </summary>
		private static bool LockSecretsMatch(string? storedLockSecret, string? suppliedLockSecret)
		{
			if(storedLockSecret == null || suppliedLockSecret == null)
			{
				return storedLockSecret == suppliedLockSecret;
			}

			return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedLockSecret), Encoding.UTF8.GetBytes(suppliedLockSecret));
		}

		/// <summary>
		/// Returns null when no user has userId. A null primaryTeamId is passed to SetPrimaryTeamId
		/// as it is.
		/// </summary>
		public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync");

			var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

			if(user == null)
			{
				return null;
			}

			var updated = user.SetPrimaryTeamId(primaryTeamId);
			return await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
		}

		public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.SetMailErrorAsync");

			var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

			// Unlike SetPrimaryTeamAsync, a missing user throws here instead of returning null.
			if(user == null)
			{
				throw new ArgumentException($"User with id {userId} could not be found.");
			}

			// Only "ManicTime" users with a non-empty LockSecret reach the save. Any other user
			// throws, and nothing is stored.
			if(user.UserType != "ManicTime")
			{
				throw new InvalidOperationException("Invalid user type");
			}

			if(string.IsNullOrEmpty(user.LockSecret))
			{
				throw new InvalidOperationException("Invalid user active status.");
			}

			user = user.SetMailError(mailError);
			await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		}
	}
}
