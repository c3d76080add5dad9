using System.Text;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Xunit;

namespace Server.Tests;

public class OutputTests
{
    [Fact]
    public void Console_output_is_buffered_to_the_line_end_and_other_entry_types_are_dropped()
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            var writer = new JsonSerializedConsoleWriterOutput();
            writer.Write(ConsoleWriterEntryType.StdOut, "ab", ConsoleLineEnding.No);
            writer.Write(ConsoleWriterEntryType.StdErr, "dropped", ConsoleLineEnding.Yes);
            writer.Write(ConsoleWriterEntryType.Continue, "c", ConsoleLineEnding.Yes);
        }
        finally
        {
            Console.SetOut(original);
        }

        Assert.Equal("{\"type\":\"Continue\",\"entry\":\"abc\"}" + Environment.NewLine, output.ToString());
    }

    [Fact]
    public async Task Items_are_written_one_json_line_each()
    {
        var stream = new MemoryStream();

        await Items().WriteToNdJsonStreamAsync(stream);

        Assert.Equal("{\"groupId\":\"a\",\"dataExists\":true}\n{\"groupId\":\"b\",\"dataExists\":false}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }

    private static async IAsyncEnumerable<Item> Items()
    {
        yield return new Item("a", true);
        await Task.Yield();
        yield return new Item("b", false);
    }

    public record Item(string GroupId, bool DataExists);
}
