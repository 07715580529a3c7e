/*
 * Sets a new password on a Sqlite database file, and throws for any other provider. The file path
 * comes from the connection string's DataSource, the current password from the base parameters and
 * the new one from -np.
 */
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using Microsoft.Data.Sqlite;

namespace CyveTor.Db.Cli.Commands.SetPassword;

[Help("-np [<new password>]")]
public class SetPasswordCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new SetPasswordCommandParameters(arguments);

        if (parameters.ConnectionProvider is not SqliteDbConnectionProvider)
        {
            throw new InvalidOperationException("setpassword command can only be used with sqlite databases");
        }

        var sqliteConnectionStringBuilder = new SqliteConnectionStringBuilder(parameters.ConnectionProvider.ConnectionString);

        await SqliteDatabase.SetPasswordAsync(
            sqliteConnectionStringBuilder.DataSource,
            "",
            parameters.DbPassword,
            parameters.NewPassword,
            cancellationToken).ConfigureAwait(false);

        ConsoleWriter.Success("New password successfully set.");
    }
}

public class SetPasswordCommandParameters : BaseCommandParameters
{
    public string? NewPassword { get; }

    private static readonly CommandLineParameter NewPasswordParameter = new CommandLineParameter("-np", true);
    private static readonly CommandLineParameter[] Parameters = [NewPasswordParameter];

    public SetPasswordCommandParameters(string[] arguments)
        : base(arguments, Parameters)
    {
        // NewPassword is null when -np is absent or has no value, and it is passed on unchanged.
        NewPassword = CommandParameters.GetValueOrDefault(NewPasswordParameter.Name);
    }
}
