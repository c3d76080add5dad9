using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
  public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
  {
    private readonly object _syncRoot = new object();
    private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

    public void Write(
      ConsoleWriterEntryType entryType,
      string entry,
      ConsoleLineEnding lineEnding)
    {
      // The lock keeps partial writes from different threads out of each other's buffered line.
      lock (this._syncRoot)
      {
        // Only StdOut and Continue entries are emitted; every other entry type is dropped without
        // touching the buffer.
        if (entryType != ConsoleWriterEntryType.StdOut && entryType != ConsoleWriterEntryType.Continue)
          return;
        this._continueOutputBuffer.Append(entry);
        switch (lineEnding)
        {
          // A line ending flushes everything buffered since the last flush as one JSON object,
          // e.g. "ab" then "c" gives {"type":"StdOut","entry":"abc"}.
          case ConsoleLineEnding.Yes:
            Console.WriteLine(JsonConvert.SerializeObject(new
            {
              type = entryType.ToString(),
              entry = this._continueOutputBuffer.ToString()
            }));
            this._continueOutputBuffer.Clear();
            break;
          case ConsoleLineEnding.No:
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof (lineEnding), lineEnding, null);
        }
      }
    }
  }
}
