/*
 * Couples an error message with the comparison context it arose in.
 */
namespace CyveTor.Db.Cli.Commands.Compare;

public record CompareError(string Error, CompareContext Context);
