using System.Collections.Generic;
using System.Data.Common;
using CyveTor.Db.DataMapping;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.Models;
using CyveTor.Db.Queries;

namespace CyveTor.Db.Cli.Commands;

public record ChangeLogCheckResult(IReadOnlyList<string> Errors, int ChangeRowsContentId, int ContentRowsContentId, int ChangeRowsMaxLastSequence, int SequenceContentId, int ChangeLogCommmitedToSequence);
