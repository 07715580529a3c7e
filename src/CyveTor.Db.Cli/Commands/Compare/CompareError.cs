namespace CyveTor.Db.Cli.Commands.Check;

public record CompareError(string Error, CompareContext Context);
