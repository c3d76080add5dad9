using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The program's log for code that has no logger of its own; the program sets Logger at start.
/// </summary>
public static class ApplicationLog
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void WriteError(Exception exception) => Logger.LogError(exception, "{Message}", exception.Message);

    public static void WriteWarning(string message, Exception? exception = null) => Logger.LogWarning(exception, "{Message}", message);

    public static void WriteInfo(string message) => Logger.LogInformation("{Message}", message);
}
