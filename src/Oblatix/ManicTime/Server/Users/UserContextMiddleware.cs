using System.Security.Claims;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Runs the rest of a signed-in request in the context of its user: the user, the operations its server
/// roles grant and its settings scopes.
/// </summary>
public class UserContextMiddleware(RequestDelegate next)
{
    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, IUserContextScopeFactory scopeFactory)
    {
        var user = int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId)
            ? (await userDatabase.GetUsersAsync(context.RequestAborted, userId)).SingleOrDefault()
            : null;
        if (user == null)
        {
            await next(context);
            return;
        }

        var roles = await serverRoleDatabase.GetByIdsAsync(user.RoleIds, context.RequestAborted);
        using (scopeFactory.Create(new UserContext(user, AuthorizationToken.Create(roles), SettingsScopesFactory.Create(user.UserId))))
        {
            await next(context);
        }
    }
}
