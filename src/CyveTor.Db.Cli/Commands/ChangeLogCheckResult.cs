/*
 * Positional record pairing a list of error messages with five integer values, all set at
 * construction.
 */
using System.Collections.Generic;
using System.Data.Common;
using CyveTor.Db.DbConnectionProviders;

namespace CyveTor.Db.Cli.Commands;

public record ChangeLogCheckResult(IReadOnlyList<string> Errors, int ChangeRowsContentId, int ContentRowsContentId, int ChangeRowsMaxLastSequence, int SequenceContentId, int ChangeLogCommitedToSequence);
