// Stand-in for Windows accounts and the domain directory, which exist only on Windows. On other systems the
// program finds accounts in the table of DirectoryAccountRecord rows of the seed: SID, account name
// ("DOMAIN\name"), display name and mail. The domain is the one that the account names share.
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.Users;

public record DirectoryAccountRecord(string Sid, string AccountName, string? DisplayName, string? Mail);

public class DirectoryUserFinder(InMemoryDatabase database) : IWindowsUserFinder
{
    private readonly List<DirectoryAccountRecord> _accounts = database.Table<DirectoryAccountRecord>();

    private DirectoryAccountRecord? FindAccount(Func<DirectoryAccountRecord, bool> match)
    {
        lock (_accounts)
        {
            return _accounts.FirstOrDefault(match);
        }
    }

    private static WindowsUser? ToWindowsUser(DirectoryAccountRecord? account) =>
        account == null ? null : new WindowsUser(account.Sid, account.AccountName, (_, _) => Task.FromResult(account.DisplayName));

    public WindowsUser? Find(string username)
    {
        var accountName = username.Contains('\\') ? username : TryFindDomain() + "\\" + username;
        return ToWindowsUser(FindAccount(a => a.AccountName.Equals(accountName, StringComparison.OrdinalIgnoreCase)));
    }

    public WindowsUser? FindBySecurityId(string securityIdentifier) => ToWindowsUser(FindAccount(a => a.Sid == securityIdentifier));

    public string? TryFindDomain() => FindAccount(a => a.AccountName.Contains('\\'))?.AccountName.Split('\\')[0];

    public DirectoryDomain? TryFindDomainType() => TryFindDomain() is { } domain ? new DirectoryDomain(domain, this) : null;

    public DirectoryAccount? TryFindName(string name, string? domain)
    {
        var accountName = name.Contains('\\') ? name : domain + "\\" + name;
        var account = FindAccount(a =>
            a.AccountName.Equals(accountName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        return account == null ? null : new DirectoryAccount(account.AccountName.Split('\\')[^1], account.DisplayName, account.Mail);
    }
}
