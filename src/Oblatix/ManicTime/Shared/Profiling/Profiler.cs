using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times tasks as activities of the program's activity source, for whoever listens to it.
/// </summary>
public static class Profiler
{
    private static readonly ActivitySource Source = new("Server");

    public static IDisposable Task(string name, string? details = null)
    {
        var activity = Source.StartActivity(name);
        activity?.SetTag("details", details);
        return activity ?? (IDisposable)new NotListened();
    }

    private sealed class NotListened : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
