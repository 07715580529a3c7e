using CyveTor.Db.Cli.Commands.Compare;

namespace CyveTor.Db.Cli.Commands.Check;

public record CompareContextEntities(CompareEntity? First, CompareEntity? Second)
{
    public static CompareContextEntities? Create(CompareEntity? first, CompareEntity? second) => first == null && second == null ? null : new CompareContextEntities(first, second);
}
