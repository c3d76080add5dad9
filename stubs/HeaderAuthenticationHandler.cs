// Stand-in for the program's sign-in service, which is not rebuilt here. Registered as the default scheme,
// it signs a request in as the user that its X-User header names (a user name of the user table); a request
// without the header stays anonymous.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public class HeaderAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IUserDatabase userDatabase)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "X-User";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var username = Request.Headers["X-User"].ToString();
        if (string.IsNullOrEmpty(username))
        {
            return AuthenticateResult.NoResult();
        }

        var user = await userDatabase.GetByUsernameAsync(username, Context.RequestAborted);
        if (user == null || user.IsDisabled)
        {
            return AuthenticateResult.Fail($"No active user {username}.");
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}
