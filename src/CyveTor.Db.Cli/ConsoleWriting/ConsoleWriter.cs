/*
 * Central console output for the CLI, with global switches for serialization output and for
 * turning PreferContinue into line ends. Every write goes through the private Write, which
 * resolves the line ending, passes the entry to the replaceable Output under a single lock and
 * records whether the cursor now sits at a line start. EndLine and EmptyLine use that flag to
 * finish a partial line. The default ConsoleWriterOutput either colors plain text by entry type
 * or, in serialization mode, prints only exception, progress and serialized entries as typed JSON
 * lines.
 */
using System;
using System.Threading;
using CyveTor.Db.Cli.Commands;
using Newtonsoft.Json;

namespace CyveTor.Db.Cli.ConsoleWriting;

/// <summary>
/// This class is used instead of a logging framework, which requires to configure
/// the consumer, which writes innto the this class.
/// </summary>
public static class ConsoleWriter
{
  public static bool UseNewLineInsteadPreferContinue { get; set; }

  public static bool UseSerializationOutput { get; set; }

  public static IConsoleWriterOutput Output { get; set; } = new ConsoleWriterOutput();

  private static readonly Lock _syncRoot = new();

  /// <summary>
  /// True when the last write ended its line; it starts true because nothing has been written yet.
  /// </summary>
  private static bool _isOnNewLine = true;

  public static void Info(string entry, ConsoleLineEnding lineEnding = ConsoleLineEnding.End)
  {
    Write(ConsoleWriterEntryType.Info, ConsoleEntry.Info(entry), lineEnding);
  }

  public static void Warning(string entry, ConsoleLineEnding lineEnding = ConsoleLineEnding.End)
  {
    // Warning and Success both build an info entry; only the entry type differs, and that type
    // selects the color.
    Write(ConsoleWriterEntryType.Warning, ConsoleEntry.Info(entry), lineEnding);
  }

  public static void Success(string entry)
  {
    Write(ConsoleWriterEntryType.Success, ConsoleEntry.Info(entry), ConsoleLineEnding.End);
  }

  public static void Exception(Exception ex)
  {
    // Writes the full exception text as additional error info, then a blank line, then the message
    // as an error. In serialization mode only the exception entry appears.
    Write(ConsoleWriterEntryType.AdditionalErrorInfo, ConsoleEntry.Exception(ex.ToString()), ConsoleLineEnding.End);
    EmptyLine();
    Error(ex.Message);
  }

  public static void Error(string entry)
  {
    Write(ConsoleWriterEntryType.Error, ConsoleEntry.Error(entry), ConsoleLineEnding.End);
  }

  public static void Serializable(object entry)
  {
    // Uses JsonSettings.Default, whose formatting ApplicationController may switch to indented.
    var serialized = JsonConvert.SerializeObject(entry, JsonSettings.Default);
    Write(ConsoleWriterEntryType.Info, ConsoleEntry.Serialized(serialized, entry.GetType().Name), ConsoleLineEnding.End);
  }

  public static void Progress(int currentProgress, int maxProgress)
  {
    Write(ConsoleWriterEntryType.Info, ConsoleEntry.Progress(currentProgress, maxProgress), ConsoleLineEnding.End);
  }

  public static void EndLine()
  {
    lock (_syncRoot)
    {
      // There is nothing to finish when the previous write already ended its line, so repeated
      // calls add no blank lines.
      if (_isOnNewLine)
      {
        return;
      }

      Write(ConsoleWriterEntryType.Info, ConsoleEntry.InfoConsoleEntry.Empty, ConsoleLineEnding.End);
      _isOnNewLine = true;
    }
  }

  public static void EmptyLine()
  {
    lock (_syncRoot)
    {
      // EndLine and Write take the same lock again on this thread, which System.Threading.Lock
      // allows. After a partial "Loading" line, this writes the line end and then one blank line.
      EndLine();
      Write(ConsoleWriterEntryType.Info, ConsoleEntry.InfoConsoleEntry.Empty, ConsoleLineEnding.End);
    }
  }

  private static void Write(ConsoleWriterEntryType entryType, ConsoleEntry entry, ConsoleLineEnding lineEnding)
  {
    if (lineEnding == ConsoleLineEnding.PreferContinue)
    {
      // Resolved before the output sees it, because ConsoleWriterOutput throws for any ending
      // other than End or Continue.
      lineEnding = UseNewLineInsteadPreferContinue ? ConsoleLineEnding.End : ConsoleLineEnding.Continue;
    }

    lock (_syncRoot)
    {
      Output.Write(entryType, entry, UseSerializationOutput, lineEnding);
      // Set inside the lock so the flag always matches the last entry written.
      _isOnNewLine = lineEnding == ConsoleLineEnding.End;
    }
  }
}

public class ConsoleWriterOutput : IConsoleWriterOutput
{
  private readonly Lock _syncRoot = new();

  public void Write(ConsoleWriterEntryType entryType, ConsoleEntry entry, bool useSerializationFormat, ConsoleLineEnding lineEnding)
  {
    lock (_syncRoot)
    {
      if (useSerializationFormat)
      {
        var type = entry.GetType();

        if (type == typeof(ConsoleEntry.ExceptionConsoleEntry) || type == typeof(ConsoleEntry.ProgressConsoleEntry) ||
            type == typeof(ConsoleEntry.SerializedConsoleEntry))
        {
          // Each kept entry becomes one line: its class name, a space, then the entry object as
          // JSON. Info, error, warning and success entries print nothing in this mode.
          Console.WriteLine(entry.GetType().Name + " " + JsonConvert.SerializeObject(entry, JsonSettings.Default));
        }
      }
      else
      {
        var color = GetColor(entryType);
        
        ConsoleColor? originalColor = null;
        if (color != null)
        {
          // The previous color is saved and restored after the write so that only this entry is
          // colored; Info entries leave the color unchanged.
          originalColor = Console.ForegroundColor;
          Console.ForegroundColor = color.Value;
        }

        switch (lineEnding)
        {
          case ConsoleLineEnding.End:
            Console.WriteLine(entry);
            break;
          case ConsoleLineEnding.Continue:
            Console.Write(entry);
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
        }

        if (originalColor != null)
        {
          Console.ForegroundColor = originalColor.Value;
        }
      }
    }
  }

  private ConsoleColor? GetColor(ConsoleWriterEntryType entryType)
  {
    switch (entryType)
    {
      case ConsoleWriterEntryType.Info:
        return null;
      case ConsoleWriterEntryType.Warning:
        return ConsoleColor.Yellow;
      case ConsoleWriterEntryType.Success:
        return ConsoleColor.Green;
      case ConsoleWriterEntryType.Error:
        return ConsoleColor.Red;
      case ConsoleWriterEntryType.AdditionalErrorInfo:
        return ConsoleColor.Gray;
      default:
        throw new ArgumentOutOfRangeException(nameof(entryType), entryType, null);
    }
  }
}
