using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// A request whose handler answers with a T.
/// </summary>
public interface IRequest<T>
{
}

public interface IRequestHandler<in TRequest, TResult> where TRequest : IRequest<TResult>
{
    Task<TResult> Handle(TRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// The request types of the program, by name.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = typeof(RequestTypeCache).Assembly.GetTypes()
        .Where(type => !type.IsAbstract && GetResultType(type) != null)
        .ToDictionary(type => type.Name);

    public Type? GetType(string requestName) => _types.GetValueOrDefault(requestName);

    internal static Type? GetResultType(Type requestType) => requestType.GetInterfaces()
        .SingleOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))?.GenericTypeArguments[0];
}

/// <summary>
/// Hands a request to its registered handler.
/// </summary>
public class Mediator(IServiceProvider serviceProvider)
{
    public async Task<object?> SendAsync(object request, CancellationToken cancellationToken)
    {
        var requestType = request.GetType();
        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType, RequestTypeCache.GetResultType(requestType)!);
        var handler = serviceProvider.GetRequiredService(handlerType);
        var task = (Task)handlerType.GetMethod("Handle")!.Invoke(handler, [request, cancellationToken])!;
        await task.ConfigureAwait(false);
        return task.GetType().GetProperty("Result")!.GetValue(task);
    }
}
