/*
 * Defines the kinds of entry that ConsoleWriter hands to its output: error, exception, info,
 * success, serialized object and progress. The private constructor lets only the nested classes
 * derive, and the static factories build them. Each subclass's ToString gives its plain console
 * text. In serialization mode the entry object itself is written as JSON, so its public properties
 * are what that format shows.
 */
using Newtonsoft.Json;
using System;

namespace CyveTor.Db.Cli.ConsoleWriting;

public class ConsoleEntry
{
  private ConsoleEntry()
  {
  }

  public static ErrorConsoleEntry Error(string message)
  {
    return new ErrorConsoleEntry(message);
  }

  public static ExceptionConsoleEntry Exception(string stackTrace)
  {
    return new ExceptionConsoleEntry(stackTrace);
  }

  public static InfoConsoleEntry Info(string message)
  {
    return new InfoConsoleEntry(message);
  }

  public static SuccessConsoleEntry Success(string message)
  {
    return new SuccessConsoleEntry(message);
  }

  public static SerializedConsoleEntry Serialized(string serializedObject, string serializedObjectType)
  {
    return new SerializedConsoleEntry(serializedObject, serializedObjectType);
  }

  public static ProgressConsoleEntry Progress(int currentProgress, int maxProgress)
  {
    return new ProgressConsoleEntry(currentProgress, maxProgress);
  }

  public class ErrorConsoleEntry : ConsoleEntry
  {
    public string Message { get; }

    public ErrorConsoleEntry(string message)
    {
      Message = message;
    }

    public override string ToString()
    {
      return "Error: " + Message;
    }
  }

  public class ExceptionConsoleEntry : ConsoleEntry
  {
    public string StackTrace { get; }

    public ExceptionConsoleEntry(string stackTrace)
    {
      StackTrace = stackTrace;
    }

    public override string ToString()
    {
      // A null stack trace prints as an empty string.
      return StackTrace ?? "";
    }
  }

  public class InfoConsoleEntry : ConsoleEntry
  {
    public string Message { get; }

    public InfoConsoleEntry(string message)
    {
      Message = message;
    }

    /// <summary>
    /// Returns a new instance on each access; ConsoleWriter writes it to finish a line or to add a
    /// blank one.
    /// </summary>
    public static InfoConsoleEntry Empty => new InfoConsoleEntry(string.Empty);

    public override string ToString()
    {
      return Message;
    }
  }

  public class SuccessConsoleEntry : ConsoleEntry
  {
    public string Message { get; }

    public SuccessConsoleEntry(string message)
    {
      Message = message;
    }

    public override string ToString()
    {
      return Message;
    }
  }

  public class SerializedConsoleEntry : ConsoleEntry
  {
    public string SerializedObject { get; }
    /// <summary>
    /// Runtime type name of the serialized object, as recorded by ConsoleWriter.Serializable.
    /// </summary>
    public string SerializedObjectType { get; }

    public SerializedConsoleEntry(string serializedObject, string serializedObjectType)
    {
      SerializedObject = serializedObject;
      SerializedObjectType = serializedObjectType;
    }

    public override string ToString()
    {
      return SerializedObject;
    }
  }

  public class ProgressConsoleEntry : ConsoleEntry
  {
    public int CurrentProgress { get; }
    public int MaxProgress { get; }

    public ProgressConsoleEntry(int currentProgress, int maxProgress)
    {
      CurrentProgress = currentProgress;
      MaxProgress = maxProgress;
    }


    public override string ToString()
    {
      // Integer percentage truncated toward zero: 3 of 8 gives 300 / 8 = 37, shown as "37%". A
      // MaxProgress of zero throws DivideByZeroException.
      return $"{CurrentProgress * 100 / MaxProgress}%";
    }
  }
}
