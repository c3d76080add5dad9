namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// An account of the directory.
/// </summary>
public readonly record struct DirectoryAccount(string? Username, string? Name, string? Mail);

/// <summary>
/// The domain that accounts are looked up in.
/// </summary>
public readonly record struct DirectoryDomain(string Name, IWindowsUserFinder Finder)
{
    /// <summary>
    /// The domain's account of that user name; an empty account when there is none.
    /// </summary>
    public DirectoryAccount TryFindName(string username) => Finder.TryFindName(username, Name) ?? default;
}

/// <summary>
/// Finds Windows accounts and the domain directory's accounts.
/// </summary>
public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);

    string? TryFindDomain();

    DirectoryDomain? TryFindDomainType();

    /// <summary>
    /// The account that a name (an account name or a display name) names in the domain, or on this machine
    /// when no domain is given; null when there is none.
    /// </summary>
    DirectoryAccount? TryFindName(string name, string? domain);
}
