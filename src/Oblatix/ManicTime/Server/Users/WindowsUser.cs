/*
 * Represents a Windows account as a user source keyed by its security identifier, with the account
 * name as Username. Display names come from an optional lookup delegate. GetUserDetailsAsync runs
 * that delegate under a timeout linked with the caller's token, and a missing delegate yields a
 * null display name. A timeout is logged as a warning and rethrown as TimeoutException, while
 * cancellation by the caller propagates unchanged.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

#pragma warning disable CA1416 // Validate platform compatibility
[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
	private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;

    public string UserType => "Windows";

    public string? UserKey { get; }

    public string? Username { get; }

    public string? CredentialIssuer { get; set; } = AuthenticationType.WindowsLocal;

    public bool IsDisabled { get; set; }

    public WindowsUser(string? securityId, string? username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
    }

    public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
    {
        if (windowsIdentity == null)
        {
            throw new ArgumentNullException(nameof(windowsIdentity));
        }

        // An identity without a User security identifier cannot be keyed, so it is rejected as
        // anonymous.
        if (windowsIdentity.User == null)
        {
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        }

        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
    }

    public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
	    using var cts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, cancellationToken);
        try
        {
	        // The delegate gets UserKey with the linked token, so either the timeout or the caller
	        // can stop it.
	        var displayName = await (_getDisplayNameBySidAsync?.Invoke(UserKey!, linkedCts.Token) ?? Task.FromResult<string?>(null));
            return UserDetails.Create(displayName, Username);
        }
        catch (OperationCanceledException ex) when (cts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
	        // Logging failures are swallowed so they cannot replace the TimeoutException below.
	        try
	        {
				ApplicationLog.WriteWarning("Unable to fetch user details on time.", ex);
			}
			catch
	        {
		        // We don't worry if writing the log fails.
	        }

			throw new TimeoutException(ex.Message, ex);
        }
    }
}
#pragma warning restore CA1416 // Validate platform compatibility
