/*
 * Manages server user accounts: reading a user by username, creating one on first sign-in,
 * deleting users and removing what other stores still hold for deleted users. GetOrCreateUserAsync
 * is the central path. It looks the user up, syncs name and mail from the incoming source, and
 * returns through GetAsync. When no user exists, it re-reads under a username-keyed lock and then
 * calls CreateUserAsync inside an autonomous scope. GetAsync fills a stored user, and for some
 * sources a token-decoded copy, with roles, settings, timelines, leaves and team. Two Windows-only
 * methods refresh names from the directory and rename duplicate usernames.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveDatabase;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Responses;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
	/// <inheritdoc />
	public partial class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
        private readonly LicenseService _licenseReader;
        
        /// <summary>
        /// This implementation always reports that users can be edited.
        /// </summary>
        public bool CanEditUsers => true;

        public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase,
            AssignmentUpdaterFactory assignmentUpdaterFactory)
        {
            _userDatabase = userDatabase;
            _globalAppSettings = globalAppSettings;
            _teamDatabase = teamDatabase;
            // The license service comes from the service provider, not from a constructor
            // parameter; GetRequiredService throws if none is registered, so construction fails in
            // that case.
            _licenseReader = serviceProvider.GetRequiredService<LicenseService>();
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _timelineService = timelineService;
            _multitenancySettings = multitenancySettings;
            _leaveTypeDatabase = leaveTypeDatabase;
            _notificationService = notificationService;
            _windowsUserFinder = windowsUserFinder;
            _leaveService = leaveService;
            _passwordHasher = passwordHasher;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _logger = logger;
            _userContextScopeFactory = userContextScopeFactory;
            _tokenGenerator = tokenGenerator;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
        }

        
        /// <summary>
        /// Keyed by username; GetOrCreateUserAsync uses it to serialise the re-read of a user that
        /// was not found on the first lookup.
        /// </summary>
        private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

        /// <summary>
        /// The row is deleted and the user's timeline update markers are cleared before this
        /// returns; the broader cleanup is started afterwards and not awaited.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            await _userDatabase.DeleteAsync(userId, cancellationToken);
            await _timelineService.RemoveLastUpdateOfUserTimelinesAsync(userId);
            // Fire-and-forget: the caller gets no result or exception from the cleanup, and
            // DeleteAsync can return before it finishes.
            _ = Task.Run(() => RemoveAllDeletedUserReferencesAsync(cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Sweeps references for all deleted users, not a single one; the steps run one after
        /// another, so an exception in one step stops every step after it.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            await _timelineService.RemoveAllDeletedUserTimelinesAsync(cancellationToken);
            await _notificationService.RemoveAllDeletedUserReferencesAsync(cancellationToken);
            await _globalAppSettings.PurgeDetectedUnexistingUsersAsync(cancellationToken);
            await _userDatabase.DeleteAllIgnoreRequestsOfDeletedUsersAsync(cancellationToken);
            await _leaveService.RemoveReportedLeavesForMissingUsersAsync(cancellationToken);
            await _assignmentUpdaterFactory.RemoveDeletedUserReferencesAsync(cancellationToken);
            await _tagCombinationListDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(
            IEnumerable<ServerUser> users,
            CancellationToken cancellationToken)
        {
            // Can be null when no domain is found; then win?.TryFindName yields null for every
            // user and the loop changes nothing.
            var win = _windowsUserFinder.TryFindDomainType();
            foreach (var user in users)
            {
                // Only users who signed in as Windows local accounts are refreshed; all others are
                // left as they are.
                if (user.CredentialIssuer != AuthenticationType.WindowsLocal)
                    continue;
                var account = win?.TryFindName(user.Username);
                // A lookup that finds no account or an empty name skips the user, so an existing
                // name is never overwritten with a blank one.
                if (string.IsNullOrEmpty(account?.Name))
                    continue;
                await _userDatabase.TryUpdateNameAndEmail(user.UserId, account.Value.Name, account.Value.Mail,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Groups non-deleted users by exact username with the default, case-sensitive string
        /// comparison; in each group the first user keeps the name and later ones get their group
        /// index appended. Example: three users named "jdoe" leave the first as "jdoe", the second
        /// becomes "jdoe1" and the third "jdoe2".
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAllNotDeletedAsync(cancellationToken);
            var domain = _windowsUserFinder.TryFindDomain();
            // A snapshot taken before any rename; names assigned during the loop are not added, so
            // each new name is checked only against the usernames that existed at the start.
            var usernamesInSystem = users.Select(u => u.Username).ToList();
            foreach (var item in users
                         .GroupBy(g => g.Username)
                         .Where(grp => grp.Count() > 1)
                         .SelectMany(grp => grp.Select((data, index) => new { data, index })))
            {
                // Index 0 is the user that keeps the original username.
                if (item.index == 0)
                    continue;
                var user = item.data;
                var newConvention = user.Username + (item.index);
                var isAlreadyTaken = usernamesInSystem.Contains(newConvention);
                if (isAlreadyTaken)
                {
                    // When the suffixed name already exists, the replacement comes from a
                    // directory lookup. When that finds no name, the user keeps theirs.
                    var suffixedUsername =
                        _windowsUserFinder.TryFindName(newConvention + " " + user.Name, domain)?.Username;
                    if (string.IsNullOrEmpty(suffixedUsername))
                        continue;
                    _logger.LogInformation("[DUP] Renaming user {Username} to {NewConvention}", user.Username,
                        suffixedUsername);

                    await _userDatabase.ChangeUsername(user.UserId, suffixedUsername, cancellationToken);
                }
                else
                {
                    _logger.LogInformation("[DUP] Renaming user {Username} to {NewConvention}", user.Username,
                        newConvention);

                    await _userDatabase.ChangeUsername(user.UserId, newConvention, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Sources are handled one at a time in input order, and the returned array keeps that
        /// order.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources,
            CancellationToken cancellationToken)
        {
            var users = new List<ServerUser>();
            foreach (var user in userSources)
            {
                var result = await GetOrCreateUserAsync(user, cancellationToken);
                result.Validate();
                users.Add(result.User!);
            }

            return users.ToArray();
        }

        /// <summary>
        /// Reads user if exists or creates a new user if user with such username doesn't exist yet.
        /// </summary>
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
            CancellationToken cancellationToken)
        {
            // Three cases: in a multitenancy run with a license team id, the user is looked up
            // within that team; in a multitenancy run without one, userOption is null and the call
            // ends in the exception below; otherwise the lookup is by username alone.
            var userOption =
                _multitenancySettings.IsMultitenancyRun()
                    ? _multitenancySettings.GetOptionalTeamIdForLicense() is { } optionalTeamIdForLicense
                        ? await _userDatabase.GetByAllowedTeamAsync(userSource.Username, optionalTeamIdForLicense,
                            cancellationToken)
                        : null
                    : await _userDatabase.GetByUsernameAsync(userSource.Username, cancellationToken);

            if (userOption != null)
            {
                // The name is rewritten when it differs ignoring case, or when Compare.DiffersOnlyInCase
                // reports a case-only difference. That lets a change in capitalisation alone still
                // reach the database.
                var differsOnlyInCase = Compare.DiffersOnlyInCase(userOption.Name, userSource.Name);
                if (!string.IsNullOrWhiteSpace(userSource.Name) &&
                    (!userOption.Name.IsCaseInsensitiveEqualTo(userSource.Name) || differsOnlyInCase))
                {
                    _logger.LogInformation("Updated name of user {UserId} {Username} from {Before} to {After}", userOption.UserId, userSource.Username, userOption.Name, userSource.Name);
                    await _userDatabase.UpdateNameAsync(userOption.UserId, userSource.Name!, cancellationToken);
                }
                // Unlike the name, the mail is only rewritten when it differs ignoring case, so a
                // change in capitalisation alone is not stored.
                if (!string.IsNullOrWhiteSpace(userSource.Mail) &&
                    !userOption.Mail.IsCaseInsensitiveEqualTo(userSource.Mail))
                {
                    _logger.LogInformation("Updated mail of user {UserId} {Username} from {Before} to {After}", userOption.UserId, userSource.Username, userOption.Mail, userSource.Mail);
                    await _userDatabase.UpdateMailAsync(userOption.UserId, userSource.Mail!, cancellationToken);
                }
                // Writes onto the caller's source object: an issuer the caller supplied is kept,
                // otherwise the stored one is copied in.
                if (string.IsNullOrWhiteSpace(userSource.CredentialIssuer))
                    userSource.CredentialIssuer = userOption.CredentialIssuer;
                // GetAsync reads the user again by username, so the returned user includes the
                // name and mail updates made just above.
                var userResult = await GetAsync(userSource, cancellationToken);
                return userResult.ToGetOrCreateUserResult();
            }

            // Reaching this point in multitenancy mode means no user was found for the license
            // team; new users are never created there.
            if (_multitenancySettings.IsMultitenancyRun())
            {
                _logger.LogWarning("Server tried to call GetOrCreateUserAsync in multitenancy mode. Failing with exception");
                throw new Exception("Can't add new users from login on server running in multi-tenancy mode");
            }

            // Under the username lock the user is read again, so a user stored by another call
            // since the first lookup is picked up; the other callback only logs a warning and is
            // paired with a ten-second span.
            await _getOrCreateUserLock.LockAsync(userSource.Username, "create new user",
                async () => _logger.LogWarning("Waiting to create user {Username} is too long. Maybe SQL deadlock?", userSource.Username), TimeSpan.FromSeconds(10),
                async () => userOption = await _userDatabase.GetByUsernameAsync(userSource.Username, cancellationToken));
            // This path updates the name only on a case-insensitive difference and never updates
            // the mail, unlike the first branch above.
            if (userOption != null)
            {
                if (!string.IsNullOrWhiteSpace(userSource.Name) &&
                    !userOption.Name.IsCaseInsensitiveEqualTo(userSource.Name))
                    await _userDatabase.UpdateNameAsync(userOption.UserId, userSource.Name!, cancellationToken);
                if (string.IsNullOrWhiteSpace(userSource.CredentialIssuer))
                    userSource.CredentialIssuer = userOption.CredentialIssuer;
                var userResult = await GetAsync(userSource, cancellationToken);
                return userResult.ToGetOrCreateUserResult();
            }

            // Token generation, the license check and the insert all run inside the autonomous
            // scope named CreateUser, and its result is returned as is.
            return await _userContextScopeFactory.RunInAutonomousScope("CreateUser", async () =>
            {
                // Tokens are generated only for sources without an Issuer; externally issued users
                // get none.
                var tokens = userSource.Issuer != null
                    ? null
                    : await _tokenGenerator.GenerateAsync(userSource.Username, cancellationToken);

                // The user is still created, but disabled once the count reaches the limit.
                // Example: with 10 licensed users and 10 current, the new user is added locked;
                // with 9 current, it is added enabled.
                if (_licenseReader.GetCurrentLicenseStats().Current.Users >= _licenseReader.GetLicensedUserCount())
                {
                    _logger.LogInformation("Got {CurrentUsers} users with {MaxLicensedUsers} user licensing, but trying to create a new {Username}, while there is already a valid user. Adding user as locked.", _licenseReader.GetCurrentLicenseStats().Current.Users, _licenseReader.GetLicensedUserCount(), userSource.Username);
                    userSource.IsDisabled = true;
                }
                
                // Validate runs before User! is read, and the user id it provides is needed for
                // the log line and for storing the tokens.
                var newUserResult = (await CreateUserAsync(userSource, cancellationToken)).ToGetOrCreateUserResult();
                newUserResult.Validate();
                _logger.LogInformation("Created user {UserId} {Username}", newUserResult.User!.UserId,
                    newUserResult.User.Username);
                // Tokens can only be stored after the insert because SetAsync needs the new user
                // id.
                if (tokens != null)
                {
                    await _tokenGenerator.SetAsync(newUserResult.User!.UserId, tokens, cancellationToken);
                    _logger.LogInformation("Set tokens for user {UserId} {Username}", newUserResult.User!.UserId,
                        newUserResult.User.Username);
                }

                return newUserResult;
            }, cancellationToken);
        }

        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            // An invalid username throws ValidationException before any database access.
            var result = Verify.IsUserNameValid(userSource.Username);
            if (!result.IsValid)
                throw new ValidationException(result);
            var persistedUser = await _userDatabase.GetByUsernameAsync(userSource.Username, cancellationToken);
            // A missing user gives null rather than an exception.
            if (persistedUser == null)
                return null;

            var serverUserRoles = await _serverRoleDatabase.GetByIdsAsync(persistedUser.RoleIds, cancellationToken);
            var userSettings = await _userDatabase.GetUserSettingsAsync(persistedUser.UserId, cancellationToken);

            // For ManicTimeUser sources or sources with an Issuer, a second user object is built
            // from the decoded access token; if that gives null, only the stored user is filled
            // and returned.
            var contextUser = userSource is ManicTimeUser || userSource.Issuer != null 
                ? await _tokenGenerator.DecodeAccessTokenAsSystemUserAsync(persistedUser.UserId, cancellationToken)
                : null;

            IEnumerable<Timeline>? timelines = null;
            // Timelines are loaded only for users who hold the built-in Administrator role; for
            // everyone else Timelines stays null.
            if (persistedUser.RoleIds.Contains((int)BuildInServerRole.Administrator))
                timelines = await _timelineService.GetUserTimelinesAsync(persistedUser.UserId, cancellationToken);

            if (contextUser != null) contextUser.UserServerRoles = serverUserRoles;
            persistedUser.UserServerRoles = serverUserRoles;
            if (contextUser != null) contextUser.Settings = userSettings;
            persistedUser.Settings = userSettings;
            if (contextUser != null) contextUser.Timelines = timelines?.ToList();
            persistedUser.Timelines = timelines?.ToList();
            // Reported leaves and the primary team are fetched separately for each object, so when
            // a context user exists each query runs twice and the two objects hold separate lists.
            if (contextUser != null) contextUser.ReportedLeaves = await _leaveService.GetReportedLeavesAsync(persistedUser.UserId, cancellationToken);
            persistedUser.ReportedLeaves = await _leaveService.GetReportedLeavesAsync(persistedUser.UserId, cancellationToken);
            // A null PrimaryTeamId leaves PrimaryTeam null without a database call.
            if (contextUser != null) contextUser.PrimaryTeam = persistedUser.PrimaryTeamId == null ? null : await _teamDatabase.GetByIdAsync((int)persistedUser.PrimaryTeamId, cancellationToken);
            persistedUser.PrimaryTeam = persistedUser.PrimaryTeamId == null ? null : await _teamDatabase.GetByIdAsync((int)persistedUser.PrimaryTeamId, cancellationToken);

            // The leave types a user may take come from the current license stats, not from the
            // user record.
            var allowedLeaves = _licenseReader.GetCurrentLicenseStats().LicensedLeaveTypes;

            var annualLeaves = await _annualLeaveDatabase.GetForUserIdAsync(persistedUser.UserId, cancellationToken);
            
            if (contextUser != null)
            {
                contextUser.AllowedLeaveTypes = await _leaveTypeDatabase.GetByLicenseAsync(allowedLeaves, cancellationToken);
                // A null result from the annual leave database becomes an empty list, so callers
                // never see null AnnualLeaves.
                contextUser.AnnualLeaves = annualLeaves?.ToList() ?? [];
            }

            persistedUser.AllowedLeaveTypes = await _leaveTypeDatabase.GetByLicenseAsync(allowedLeaves, cancellationToken);
            persistedUser.AnnualLeaves = annualLeaves?.ToList() ?? [];

            // The token-based user wins when present; both objects carry the same roles, settings,
            // timelines, leaves and team.
            return contextUser ?? persistedUser;
        }

        /// <summary>
        /// Role choice: the source's roles when it has any; otherwise Administrator for a source
        /// without an Issuer and Timeseter for one with an Issuer.
        /// </summary>
        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            IEnumerable<int> roleIds;
            if (manicTimeUser.ServerRoles.Any())
            {
                roleIds = manicTimeUser.ServerRoles.Select(role => role.ServerRoleId);
            }
            else if(manicTimeUser.Issuer == null)
            {
                roleIds = new[] { (int)BuildInServerRole.Administrator };
            }
            else
            {
                roleIds = [(int)BuildInServerRole.Timeseter];
            }
            // Null name or mail becomes an empty string, and role ids are stored joined by commas,
            // for example two roles 1 and 3 become "1,3".
            var serverUser = new ServerUser
            {
                Name = manicTimeUser.Name ?? string.Empty,
                Username = manicTimeUser.Username,
                Mail = manicTimeUser.Mail ?? string.Empty,
                Guid = manicTimeUser.Guid,
                RoleCommaSeparated = string.Join(",", roleIds),
                IsDisabled = manicTimeUser.IsDisabled,
                Settings = new UserSettings(),
                CredentialIssuer = manicTimeUser.CredentialIssuer,
                IssuerDetail = manicTimeUser.IssuerDetail,
                UserType = manicTimeUser.UserType,
                UserKey = manicTimeUser.UserKey,
            };
            
            var newUserResult = await _userDatabase.AddOrUpdateAsync(serverUser, cancellationToken);
            
            // In a multitenancy run with a license team id, the new user is linked to that team
            // only if every supplied role gains a role there; All is true on an empty role list,
            // so a user with no supplied roles is linked too.
            if (_multitenancySettings.IsMultitenancyRun() && _multitenancySettings.GetOptionalTeamIdForLicense() is {} licenseTeamId && manicTimeUser.ServerRoles.All(r => r.GainsTeamRole(licenseTeamId)))
            {
                await _teamDatabase.RelateUsersToTeamAsync([newUserResult.User!.UserId], licenseTeamId, cancellationToken);
            }
            
            var user = newUserResult.User!;
            // The default settings set above are replaced with the settings read back for the
            // stored user id.
            var userSettings = await _userDatabase.GetUserSettingsAsync(user.UserId, cancellationToken);
            user.Settings = userSettings;
            
            // Registers the new user with screenshot diagnostics before the stored user is
            // returned.
            await _screenshotsDiagnosticsService.UpdateUserTimestampAsync(user.UserId, user.Username, true, cancellationToken);
            
            return user;
        }
    }
}
