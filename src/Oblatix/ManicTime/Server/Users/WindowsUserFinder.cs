/*
 * Looks up Windows accounts and directory details. Find and FindBySecurityId turn a username or
 * SID string into a WindowsUser whose display-name delegate is GetDisplayNameAsync, so the name is
 * fetched later when details are requested. GetDisplayName, TryFindDomain and TryFindName log
 * failures and return null rather than throwing.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
#pragma warning disable CA1416 // Validate platform compatibility
    [SupportedOSPlatform("windows")]
    public WindowsUser? Find(string username)
	{
        // A name containing a backslash or an at sign is used as given. A bare name is prefixed
        // with the machine's NetBIOS domain, so bob becomes DOMAIN\bob.
        var ntAccount = username.Contains('\\') || username.Contains('@') ? 
            username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;

        var account = new NTAccount(ntAccount);

        try
        {
            // Translating an unknown account throws, and the SystemException catch turns that and
            // other system errors into null.
            return FindByIdentityReference(account.Translate(typeof(SecurityIdentifier)));
        }
        catch (SystemException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
	    // An invalid SID string throws from the SecurityIdentifier constructor here. A valid but
	    // unmapped SID returns null.
	    return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [SupportedOSPlatform("windows")]
    public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
		// The directory calls block, so they run on the thread pool. The machine is searched
		// before the domain, and the first non-null display name is returned.
		return Task.Run(() =>
        {
			try
            {
                ContextType[] contextTypes = [ContextType.Machine, ContextType.Domain];

                foreach (var contextType in contextTypes)
                {
	                // The lookup itself takes no token, so cancellation is checked before and
	                // after each blocking call.
	                cancellationToken.ThrowIfCancellationRequested();

                    var name = GetDisplayName(securityIdentifier, contextType);

	                cancellationToken.ThrowIfCancellationRequested();
	                
                    if (name != null)
                    {
                        return name;
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is let through so the task ends cancelled. Any other error is
                // logged and the result is null.
                ApplicationLog.WriteError(ex);
            }

            return null;
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private string? GetDisplayName(string identityReference, ContextType contextType)
    {
        try
        {
            using var context = new PrincipalContext(contextType);

            var userPrincipal = UserPrincipal.FindByIdentity(context, identityReference);

            if (userPrincipal != null)
            {
                return userPrincipal.DisplayName;
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            // Translating the SID back to an NTAccount gives the qualified account name stored as
            // Username.
            var name = identityReference.Translate(typeof(NTAccount));

            return new WindowsUser(identityReference.ToString(),
                name.Value,
                GetDisplayNameAsync);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public string? TryFindDomain()
    {
        try
        {
            using var context = new PrincipalContext(ContextType.Domain);
            // Falls back to the connected server when the context has no name.
            return context.Name ?? context.ConnectedServer;
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }

    /// <summary>
    /// Pairs the found domain name with this finder. The result is null when no domain is found.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public DirectoryDomain? TryFindDomainType() => TryFindDomain() is { } domain ? new DirectoryDomain(domain, this) : null;

    [SupportedOSPlatform("windows")]
    public DirectoryAccount? TryFindName(string name, string? domain)
    {
        try
        {
            // A null domain searches local machine accounts. Otherwise the named domain is
            // searched.
            using var context = domain == null ? new PrincipalContext(ContextType.Machine) : new PrincipalContext(ContextType.Domain, domain);
            using var userPrincipal = UserPrincipal.FindByIdentity(context, name);
            return userPrincipal == null ? null : new DirectoryAccount(userPrincipal.SamAccountName, userPrincipal.DisplayName, userPrincipal.EmailAddress);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }
#pragma warning restore CA1416 // Validate platform compatibility
}
