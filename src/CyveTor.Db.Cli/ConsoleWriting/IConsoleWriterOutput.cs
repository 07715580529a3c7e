/*
 * Declares an output sink for console entries, each written with a kind, a line-ending mode and a
 * serialization-format flag.
 */
namespace CyveTor.Db.Cli.ConsoleWriting;

public enum ConsoleLineEnding
{
    End,
    Continue,
    PreferContinue
}

public enum ConsoleWriterEntryType
{
    Info,
    Warning,
    Success,
    Error,
    AdditionalErrorInfo
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, ConsoleEntry entry, bool useSerializationFormat, ConsoleLineEnding lineEnding);
}
