/*
 * Registers the controller as a singleton, each located command type as scoped, and the parsed
 * CommandLine instance, so that ApplicationController can resolve commands by type.
 */
using CyveTor.Db.Cli.Commands;
using CyveTor.Db.Cli.CommandLineParsing;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Db.Cli;

public static class DbCliConfigurationExtensions
{
  public static IServiceCollection AddDbCli(this IServiceCollection services, CommandLine commandLine)
  {
    services.AddSingleton<ApplicationController>();
    CommandLocator.GetCommandTypes()
                  .Each(t => services.AddScoped(t));

    services.AddSingleton(commandLine);

    return services;
  }
}
