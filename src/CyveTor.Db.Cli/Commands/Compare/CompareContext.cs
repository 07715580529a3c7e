/*
 * Pairs a timeline summary with optional compared entities to locate a comparison, and wraps error
 * messages with that location.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Shared.Timelines;

namespace CyveTor.Db.Cli.Commands.Compare;

public record CompareContext(CompareTimeline? Timeline, CompareContextEntities? Entities)
{
    public static CompareContext Create(Timeline timeline) => new CompareContext(CompareTimeline.Create(timeline), null);

    public CompareError Error(string error) => new CompareError(error, this);
}
