/*
 * Entry point that parses the arguments, builds the service container through AddDbCli and runs
 * ApplicationController, mapping its outcome to a process exit code.
 */
using System;
using System.Threading.Tasks;
using CyveTor.Db.Cli.Commands;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;

namespace CyveTor.Db.Cli;

internal static class Program
{
  private static IServiceProvider _serviceProvider;

  private static async Task<int> Main(string[] args)
  {
    var cancellationTokenSource = new CancellationTokenSource();
    Console.CancelKeyPress += (_, eventArgs) =>
    {
      // Stops Ctrl+C from ending the process at once; the token is canceled instead, so the
      // running command can stop.
      eventArgs.Cancel = true;
      cancellationTokenSource.Cancel();
    };

    return await StartAsync(args, cancellationTokenSource.Token);
  }

  internal static async Task<int> StartAsync(string[] args, CancellationToken cancellationToken)
  {
    var commandLine = CommandLine.Parse(args);

    var services = new ServiceCollection();
    services.AddDbCli(commandLine);

    _serviceProvider = services.BuildServiceProvider();

    var application = _serviceProvider.GetService<ApplicationController>();

    try
    {
      return await application.RunAsync(cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      // Reached only when this token was canceled. Any other exception, including cancellations
      // from other tokens, goes to the general handler, which writes it out and returns
      // UnknownException.
      return ExitCodes.Canceled;
    }
    catch (Exception ex)
    {
      ConsoleWriter.Exception(ex);

      return ExitCodes.UnknownException;
    }
  }
}
