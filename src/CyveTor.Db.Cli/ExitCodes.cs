/*
 * Process exit codes returned by ApplicationController and Program, ranging from 0 for success to
 * 4.
 */
namespace CyveTor.Db.Cli;

public static class ExitCodes
{
  public static readonly int Success = 0;
  public static readonly int UnknownException = 1;
  public static readonly int InvalidCommand = 2;
  public static readonly int NoCommand = 3;
  public static readonly int Canceled = 4;
}
