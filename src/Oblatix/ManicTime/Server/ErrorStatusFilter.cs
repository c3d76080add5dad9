using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// A refused operation answers 403 and a missing thing 404; other errors are left alone.
/// </summary>
public class ErrorStatusFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? status = context.Exception switch
        {
            UnauthorizedAccessException => StatusCodes.Status403Forbidden,
            NotFoundException => StatusCodes.Status404NotFound,
            _ => null
        };
        if (status != null)
        {
            context.Result = new ObjectResult(new { error = context.Exception.Message }) { StatusCode = status };
        }
    }
}
