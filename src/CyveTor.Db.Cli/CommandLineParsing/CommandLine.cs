/*
 * Turns a raw argument array into a command name plus options, then converts option text to typed
 * values. Parse splits off the command, GetCommandParameters reads known options from the
 * remaining arguments, and ParseDateTime and ParseInt32 convert the looked-up strings, turning
 * empty text into null.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace CyveTor.Db.Cli.CommandLineParsing;

public class CommandLine
{
    public string Command { get; }
    public string[] Arguments { get; }

    public CommandLine(string command, string[] arguments)
    {
        Command = command;
        Arguments = arguments;
    }

    /// <summary>
    /// An empty args array gives a null Command and an empty Arguments array.
    /// </summary>
    public static CommandLine Parse(string[] args)
    {
        return new CommandLine(
            args.FirstOrDefault(),
            args.Skip(1).ToArray()
        );
    }

    public static IReadOnlyDictionary<string,string> GetCommandParameters(
        string[] args, 
        params CommandLineParameter[] commandLineParameters)
    {
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            // Tokens that match no known name, such as stray values, are skipped.
            var current = commandLineParameters.FirstOrDefault(x => x.Name.Equals(args[i], StringComparison.OrdinalIgnoreCase));
            if (current != null)
            {
                string? value = null;
                if (current.HasValue)
                {
                    // The next token is consumed as the value; if the option is the last token,
                    // value stays null and the option is dropped.
                    i++;
                    if (args.Length > i)
                    {
                        value = args[i];
                    }
                }
                else
                {
                    // A flag is stored with an empty value, so its presence shows as a key.
                    value = string.Empty;
                }

                if (value != null)
                {
                    // When an option is repeated, the first occurrence wins.
                    if (!parameters.ContainsKey(current.Name.ToLower()))
                    {
                        parameters.Add(current.Name.ToLower(), value);
                    }
                }
            }
        }

        return new ReadOnlyDictionary<string, string>(parameters);
    }

    public static DateTime? ParseDateTime(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        var formats = new[] {"yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss"};
          
        // Text without an offset is read as local time, and a date-only value gives midnight.
        if(!DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTime))
        {
            throw new InvalidOperationException($"Invalid time format. Must be one of {String.Join(", ", formats.Select(f => "'" + f + "'"))}");
        }

        return dateTime;
    }

    public static int? ParseInt32(string value)
    {
        // Non-numeric text throws instead of giving null.
        return string.IsNullOrEmpty(value) ? null : Int32.Parse(value);
    }
}
