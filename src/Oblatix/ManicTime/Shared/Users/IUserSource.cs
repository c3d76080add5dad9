using Oblatix.ManicTime.Server.Security.ServerRoles;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from at sign-in: the server's own users, Windows accounts and the like.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string? UserKey { get; }

    string? Username { get; }

    string? Name => null;

    string? Mail => null;

    string? Issuer => null;

    string? IssuerDetail => null;

    Guid? Guid => null;

    IEnumerable<ServerRole> ServerRoles => [];

    string? CredentialIssuer { get; set; }

    bool IsDisabled { get; set; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name, string? Username)
{
    public static UserDetails Create(string? name, string? username) => new(name, username);
}

/// <summary>
/// The values of AuthenticationType and of a user's credential issuer.
/// </summary>
public static class AuthenticationType
{
    public const string WindowsLocal = "WindowsLocal";
}
