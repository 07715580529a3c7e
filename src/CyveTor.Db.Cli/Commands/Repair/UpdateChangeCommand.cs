/*
 * Rewrites one field in the new values of one stored change, given a changelog key, a change id, a
 * field name and an optional value, then prints the resulting change. The parameters class checks
 * the required flags in its constructor, so a missing flag throws before any connection is opened.
 * The update runs inside one transaction: UpdateChangeAsync hands the stored change to a lambda,
 * which either returns it untouched or returns a copy with new values. The change is committed and
 * then printed.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.SharedDb;

namespace CyveTor.Db.Cli.Commands.Repair;

[Help("-clk <changelog key>", "-ci <change id>", "-fn <field name>", "[-fv <field value>]")]
public class UpdateChangeCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new UpdateChangeCommandParameters(arguments);
        // FieldValue is null when -fv is not given, and the merged values go through
        // RemoveNullValues before they are compared.
        var updatedValues = new EntityValues(new KeyValuePair<string, object>(
            parameters.FieldName, parameters.FieldValue));

        await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The text id is split into a sequence and a random value, and together with the changelog
        // key they pick out the change to update.
        var changeId = RandomSequence.Parse(parameters.ChangeId);
        var updatedChange = await transaction.UpdateChangeAsync(
            parameters.ChangeLogKey, changeId.Sequence, changeId.RandomValue,
            c =>
            {
                var newValues = c.NewValues.AddOrReplaceWith(updatedValues).RemoveNullValues();
                // The diff is taken against the stored values, so a value equal to the current one
                // leaves the change untouched.
                var diff = newValues.GetDiffFrom(c.NewValues);
                // Only NewValues is replaced; OldValues, the id, the type, the undo flag and the
                // creation data are copied as they are.
                return diff.IsEmpty ? c : new Change(
                    c.ChangeId, c.ChangeType, c.EntityType, c.EntityId, c.OldValues,
                    newValues,
                    c.IsUndo, c.CreatedUtcTime, c.CreatedBy);
            },
            cancellationToken).ConfigureAwait(false);

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        ConsoleWriter.Info($"{updatedChange}", ConsoleLineEnding.End);
    }
}

public class UpdateChangeCommandParameters : BaseCommandParameters
{
    public string ChangeLogKey { get; }
    public string ChangeId { get; }
    public string FieldName { get; }
    public string? FieldValue { get; }

    private static readonly CommandLineParameter ChangeLogKeyParameter = new CommandLineParameter("-clk", true);
    private static readonly CommandLineParameter ChangeIdParameter = new CommandLineParameter("-ci", true);
    private static readonly CommandLineParameter FieldNameParameter = new CommandLineParameter("-fn", true);
    private static readonly CommandLineParameter FieldValueParameter = new CommandLineParameter("-fv", true);
    private static readonly CommandLineParameter FieldTypeParameter = new CommandLineParameter("-ft", true);
    private static readonly CommandLineParameter[] Parameters = [ChangeLogKeyParameter, ChangeIdParameter, FieldNameParameter, FieldValueParameter, FieldTypeParameter];

    public UpdateChangeCommandParameters(string[] arguments)
        : base(arguments, Parameters)
    {
        // A flag that is absent or has an empty value throws an InvalidOperationException that
        // names the flag; the same check follows for -ci and -fn.
        ChangeLogKey = CommandParameters.GetValueOrDefault(ChangeLogKeyParameter.Name);
        if (string.IsNullOrEmpty(ChangeLogKey))
        {
            throw new InvalidOperationException($"Missing parameter: {ChangeLogKeyParameter.Name}");
        }
        ChangeId = CommandParameters.GetValueOrDefault(ChangeIdParameter.Name);
        if (string.IsNullOrEmpty(ChangeId))
        {
            throw new InvalidOperationException($"Missing parameter: {ChangeIdParameter.Name}");
        }
        FieldName = CommandParameters.GetValueOrDefault(FieldNameParameter.Name);
        if (string.IsNullOrEmpty(FieldName))
        {
            throw new InvalidOperationException($"Missing parameter: {FieldNameParameter.Name}");
        }
        // FieldValue is not checked and may be null.
        FieldValue = CommandParameters.GetValueOrDefault(FieldValueParameter.Name);
    }
}
