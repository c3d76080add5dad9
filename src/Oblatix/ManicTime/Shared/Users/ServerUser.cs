using Newtonsoft.Json;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveDatabase;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server, one row of the user table. The change methods leave this user as it is and
/// return a changed copy.
/// </summary>
public class ServerUser
{
    /// <summary>
    /// Shared by every caller; change it only through the methods below, which copy.
    /// </summary>
    public static readonly ServerUser Empty = new();

    public int UserId { get; set; }

    public string? UserType { get; set; }

    public string? UserKey { get; set; }

    public string Username { get; set; } = "";

    public string Name { get; set; } = "";

    [JsonIgnore]
    public string DisplayName => Name;

    public string Mail { get; set; } = "";

    public Guid? Guid { get; set; }

    public int[] RoleIds { get; set; } = [];

    [JsonIgnore]
    public string RoleCommaSeparated
    {
        get => string.Join(",", RoleIds);
        // Empty parts are skipped: "1,,2," gives [1, 2] and "" gives none; a part that is not a
        // number throws.
        set => RoleIds = value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
    }

    /// <summary>
    /// The archived state.
    /// </summary>
    public bool IsDisabled { get; set; }

    /// <summary>
    /// Marked as deleted; its references are still to be removed.
    /// </summary>
    public bool Deleted { get; set; }

    public string? CredentialIssuer { get; set; }

    public string? IssuerDetail { get; set; }

    public int? PrimaryTeamId { get; set; }

    /// <summary>
    /// Hashed with PasswordHasher.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// The secrets and tokens below are encrypted with TripleDesCipher. A user with a lock secret is
    /// locked: invited, not yet activated.
    /// </summary>
    public string? LockSecret { get; set; }

    public string? Token { get; set; }

    public string? CookieSecret { get; set; }

    public string? PasswordResetSecret { get; set; }

    public DateTime? PasswordResetDate { get; set; }

    public string? MailError { get; set; }

    public UserSettings? Settings { get; set; }

    [JsonIgnore]
    public ServerRole[] UserServerRoles { get; set; } = [];

    [JsonIgnore]
    public List<Timeline>? Timelines { get; set; }

    [JsonIgnore]
    public ReportedLeave[] ReportedLeaves { get; set; } = [];

    [JsonIgnore]
    public Team? PrimaryTeam { get; set; }

    [JsonIgnore]
    public LeaveType[] AllowedLeaveTypes { get; set; } = [];

    [JsonIgnore]
    public List<AnnualLeave> AnnualLeaves { get; set; } = [];

    /// <summary>
    /// A shallow copy: arrays, lists, settings and loaded teams stay shared with the original, so
    /// change them by replacing, not in place.
    /// </summary>
    public ServerUser Copy() => (ServerUser)MemberwiseClone();

    private ServerUser With(Action<ServerUser> change)
    {
        var user = Copy();
        change(user);
        return user;
    }

    public ServerUser Update(string username, string displayName, string? userKey) =>
        With(u => (u.Username, u.Name, u.UserKey) = (username, displayName, userKey));

    public ServerUser Deactivate() => With(u => u.IsDisabled = true);

    public ServerUser Delete() => With(u => u.Deleted = true);

    public ServerUser Lock(string? lockSecret) => With(u => u.LockSecret = lockSecret);

    /// <summary>
    /// Sets the new credentials, then clears the lock; any pending reset secret and date stay.
    /// </summary>
    public ServerUser Unlock(string? password, string? token, string? cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret).With(u => u.LockSecret = null);

    /// <summary>
    /// Leaves a pending reset secret and date in place, unlike ResetPassword.
    /// </summary>
    public ServerUser ResetPasswordHard(string? password, string? token, string? cookieSecret) =>
        With(u => (u.Password, u.Token, u.CookieSecret) = (password, token, cookieSecret));

    /// <summary>
    /// Also clears the pending reset secret and date.
    /// </summary>
    public ServerUser ResetPassword(string? password, string? token, string? cookieSecret) =>
        ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();

    public ServerUser ForgetPassword(string? passwordResetSecret, DateTime passwordResetDate) =>
        With(u => (u.PasswordResetSecret, u.PasswordResetDate) = (passwordResetSecret, passwordResetDate));

    public ServerUser RemoveResetPassword() => With(u => (u.PasswordResetSecret, u.PasswordResetDate) = (null, null));

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => With(u => u.PrimaryTeamId = primaryTeamId);

    public ServerUser SetMailError(string? mailError) => With(u => u.MailError = mailError);
}
