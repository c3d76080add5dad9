using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server's own user type, keyed by its lower-cased user name, an e-mail address.
/// </summary>
public class ManicTimeUser(
    string username, string? displayName = null, string? password = null, string? token = null,
    string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) : IUserSource
{
    public const string Type = "ManicTime";

    public string UserType => Type;

    /// <summary>
    /// Lower-cased with the invariant culture, so names that differ only in case give one key; null
    /// when the name is null.
    /// </summary>
    public string? UserKey => Username?.ToLowerInvariant();

    public string? Username { get; } = username;

    public string? DisplayName { get; } = displayName;

    public string? Name => DisplayName;

    /// <summary>
    /// The user name is the mail address.
    /// </summary>
    public string? Mail => Username;

    public string? Password { get; } = password;

    public string? Token { get; } = token;

    public string? CookieSecret { get; } = cookieSecret;

    public string? LockSecret { get; } = lockSecret;

    public string? PasswordResetSecret { get; } = passwordResetSecret;

    public DateTime? PasswordResetDate { get; init; }

    public string? CredentialIssuer { get; set; }

    public bool IsDisabled { get; set; }

    /// <summary>
    /// True only when the user name parses as a mail address; null or empty gives false.
    /// </summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(UserDetails.Create(DisplayName, Username));
}
