/*
 * Streams an async sequence as newline-delimited JSON: each item is written with the shared
 * non-indented UI options, then a newline, then a flush, so readers get every record as soon as it
 * exists.
 */
using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            // Serialization takes CancellationToken.None, so the caller's token is only honored
            // between items and on the newline write and flush.
            await JsonSerializer.SerializeAsync(
                    stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
}
