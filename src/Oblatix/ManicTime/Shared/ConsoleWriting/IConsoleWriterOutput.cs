namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    StdOut,
    StdErr,
    Continue
}

public enum ConsoleLineEnding
{
    No,
    Yes
}

/// <summary>
/// Where console entries are written.
/// </summary>
public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}
