using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Runs a UI request, named by its type, through its handler.
/// </summary>
[Route("ui-api/requests")]
public class UiRequestsController(RequestTypeCache requestTypeCache, Mediator mediator) : Controller
{
    [HttpPost("{requestName}")]
    public async Task<IActionResult> Post(string requestName, CancellationToken cancellationToken)
    {
        var requestType = requestTypeCache.GetType(requestName);
        if (requestType == null)
        {
            return NotFound();
        }

        if (requestType.GetCustomAttribute<UiRequestAttribute>(false) is { Access: UiRequestAccess.Authenticated } &&
            User.Identity?.IsAuthenticated != true)
        {
            return Unauthorized();
        }

        var request = await JsonSerializer.DeserializeAsync(Request.Body, requestType, UiRequestJsonOptions.Default, cancellationToken);
        var result = await mediator.SendAsync(request!, cancellationToken);
        return new ObjectResult(result) { Formatters = { UiRequestJsonOutputFormatter.Default } };
    }
}
