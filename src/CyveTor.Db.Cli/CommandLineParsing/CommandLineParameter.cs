/*
 * Immutable description of a command-line parameter: its name and whether a value follows it.
 */
namespace CyveTor.Db.Cli.CommandLineParsing;

public class CommandLineParameter
{
    public string Name { get; }
    public bool HasValue { get; }

    public CommandLineParameter(string name, bool hasValue)
    {
        Name = name;
        HasValue = hasValue;
    }
}
