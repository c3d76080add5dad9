/*
 * Authenticates UI request posts before the rest of the pipeline runs. The route's requestName is
 * resolved to a type through RequestTypeCache, and if that type carries a UiRequestAttribute whose
 * Access is not None, the default authorization policy is evaluated to authenticate the context.
 * The authentication result is not checked here, and the next delegate runs in every case.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var requestName = GetUiRequestName(context.GetRouteData());

        if (requestName != null)
        {
            await AuthenticateUiRequestAsync(context, requestName);
        }

        await _next.Invoke(context);
    }

    private static string? GetUiRequestName(RouteData routeData)
    {
        // All three route values must match. A different controller or action, or a requestName
        // that is not a string, yields null and skips authentication.
        if (routeData.Values["controller"] as string == "UiRequests" &&
            routeData.Values["action"] as string == "Post" &&
            routeData.Values["requestName"] is string requestName)
        {
            return requestName;
        }

        return null;
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var requestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(requestName);

        // Passing false counts only attributes declared on the type itself, not inherited ones. An
        // unknown request name leaves the type null, so there is no attribute and no
        // authentication.
        var attribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);

        if (attribute is { Access: not UiRequestAccess.None })
        {
            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();

            var policy = await policyProvider.GetDefaultPolicyAsync();

            var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();

            await policyEvaluator.AuthenticateAsync(policy, context);
        }
    }
}
