/*
 * Holds both sides of a compared entity pair; Create returns null when both sides are missing.
 */
namespace CyveTor.Db.Cli.Commands.Compare;

public record CompareContextEntities(CompareEntity? First, CompareEntity? Second)
{
    public static CompareContextEntities? Create(CompareEntity? first, CompareEntity? second) => first == null && second == null ? null : new CompareContextEntities(first, second);
}
