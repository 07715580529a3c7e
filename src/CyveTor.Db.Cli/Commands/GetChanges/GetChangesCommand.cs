/*
 * Reads change records from one changelog, filters them by optional command-line criteria, and
 * writes them either to the console or to a file. GetChangesCommandParameters turns the flags into
 * nullable strings, a flag-presence bool and a set of field names. ExecuteAsync parses those
 * strings into a ChangeQuery and streams the matching changes. It can replace chosen field values
 * with hashes. Each change is then either printed, reduced to an id-and-length line, or collected
 * so that all of them are written at the end as one ChangesFile JSON document.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using Newtonsoft.Json;

namespace CyveTor.Db.Cli.Commands.GetChanges;

[Help(
	"[-clk <changelog key>]",
	"[-tk <timeline key>]",
	"[-et <entity type>]",
	"[-ct <change type>]",
	"[-ei <entity id>]",
	"[-ci <change id>]",
	"[-fs <from sequence>]",
	"[-ts <to sequence>]",
	"[-fn <field name>]",
	"[-fv <field value>]",
	"[-cid <content id>]",
	"[-lo] (return new value length only)",
	"[-hv <comma-separated field names>] (hash values)",
	"[-o <output file>")]
public class GetChangesCommand : ICommand
{
	public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
	{
		var parameters = new GetChangesCommandParameters(arguments);
		await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken)
			.ConfigureAwait(false);
		var database = connection.AsQueryable();
		// Either key may be null here, but the parameters constructor has already ensured that at
		// least one of them is non-empty.
		var changeLogKey = await database.GetChangeLogKeyAsync(
				parameters.TimelineKey,
				parameters.ChangeLogKey,
				cancellationToken)
			.ConfigureAwait(false);
		// Each filter stays null when its flag is absent. Values that are present are parsed here,
		// so a non-numeric id or sequence, or an unknown change-type name, throws before any
		// output is written. For example, -fs 10 -ts 20 sets FromSequence to 10 and ToSequence to
		// 20.
		var query = ChangeQuery.Create(changeLogKey) with
		{
			EntityType = parameters.EntityType,
			ChangeType = parameters.ChangeType == null ? null : Enum.Parse<ChangeType>(parameters.ChangeType),
			EntityId = parameters.EntityId == null ? null : int.Parse(parameters.EntityId),
			ChangeId = parameters.ChangeId == null ? null : RandomSequence.Parse(parameters.ChangeId),
			FromSequence = parameters.FromSequence == null ? null : int.Parse(parameters.FromSequence),
			ToSequence = parameters.ToSequence == null ? null : int.Parse(parameters.ToSequence),
			ContentId = parameters.ContentId == null ? null : int.Parse(parameters.ContentId),
			FieldName = parameters.FieldName,
			FieldValue = parameters.FieldValue,
		};
		if (parameters.OutputFile != null)
		{
			ConsoleWriter.Info($"Writing to file '{Path.GetFullPath(parameters.OutputFile)}'...");
		}

		// The file is overwritten, not appended to, and written as UTF-8. The writer is null for
		// console output, and await using skips disposal of a null.
		await using var outputStream = parameters.OutputFile == null ? null : new StreamWriter(parameters.OutputFile, false, Encoding.UTF8);

		// Filled only when full changes go to a file: the console path prints each change
		// immediately, while the file needs all of them wrapped in one ChangesFile.
		var changesFileChanges = new List<Change>();
		await foreach (var change in database.GetChangesAsync(query, cancellationToken).ConfigureAwait(false))
		{
			// With -hv, a new Change is built that copies the original's fields but with hashed
			// old and new values, and with null for the final constructor argument.
			var output = parameters.HashValues == null
				? change
				: new Change(
					change.ChangeId,
					change.ChangeType,
					change.EntityType,
					change.EntityId,
					HashValues(change.OldValues, parameters.HashValues),
					HashValues(change.NewValues, parameters.HashValues),
					change.IsUndo,
					change.CreatedUtcTime,
					null);
			if (parameters.LengthOnly)
			{
				// The length is counted in characters of the compact Newtonsoft JSON of the
				// possibly hashed new values. A line looks like "abc", 42.
				var valueString = JsonConvert.SerializeObject(output.NewValues, Formatting.None, JsonSettings.Default);
				var line = $"\"{change.ChangeId}\", {valueString.Length}";
				if (outputStream == null)
				{
					Console.WriteLine(line);
				}
				else
				{
					await outputStream.WriteLineAsync(line).ConfigureAwait(false);
				}

				// In length-only mode nothing is added to the collected list, so a file receives
				// only these lines.
				continue;
			}

			if (outputStream == null)
			{
				ConsoleWriter.Serializable(output);
			}
			else
			{
				changesFileChanges.Add(output);
			}
		}

		if (outputStream != null)
		{
			// In length-only mode the lines are already written. Otherwise the collected changes
			// are serialized once, indented, with System.Text.Json; if nothing matched, this is a
			// ChangesFile with an empty array.
			if (!parameters.LengthOnly)
			{
				var changesFile = new ChangesFile(changesFileChanges.ToArray());
				await outputStream.WriteAsync(System.Text.Json.JsonSerializer.Serialize(changesFile, JsonOptions.DefaultIndented))
					.ConfigureAwait(false);
			}

			await outputStream.FlushAsync(cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// A "*" entry hashes every field; otherwise only the listed names are hashed, matched
	/// case-insensitively because the set was built with OrdinalIgnoreCase. A null value hashes the
	/// empty string, and any other value hashes its ToJson text. For example, with -hv Name, the
	/// values {Name:"x", Id:5} keep Id as 5 and replace Name with a base64 hash string.
	/// </summary>
	private EntityValues HashValues(EntityValues values, HashSet<string> hashFieldNames)
	{
		var hashAll = hashFieldNames.Contains("*");
		return new EntityValues(values.Select(kv => new KeyValuePair<string, object>(
			kv.Key,
			hashAll || hashFieldNames.Contains(kv.Key)
				? HashHelper.GetHashAsBase64String(kv.Value?.ToJson() ?? "")
				: kv.Value)));
	}
}

public class GetChangesCommandParameters : BaseCommandParameters
{
	private static readonly CommandLineParameter ChangeLogKeyParameter = new("-clk", true);
	private static readonly CommandLineParameter TimelineKeyParameter = new("-tk", true);
	private static readonly CommandLineParameter EntityTypeParameter = new("-et", true);
	private static readonly CommandLineParameter ChangeTypeParameter = new("-ct", true);
	private static readonly CommandLineParameter EntityIdParameter = new("-ei", true);
	private static readonly CommandLineParameter ChangeIdParameter = new("-ci", true);
	private static readonly CommandLineParameter FromSequenceParameter = new("-fs", true);
	private static readonly CommandLineParameter ToSequenceParameter = new("-ts", true);
	private static readonly CommandLineParameter FieldNameParameter = new("-fn", true);
	private static readonly CommandLineParameter FieldValueParameter = new("-fv", true);
	private static readonly CommandLineParameter ContentIdParameter = new("-cid", true);
	/// <summary>
	/// -lo is the only parameter built with false, and it is read by presence alone rather than by
	/// a value.
	/// </summary>
	private static readonly CommandLineParameter LengthOnlyParameter = new("-lo", false);
	private static readonly CommandLineParameter HashValuesParameter = new("-hv", true);
	private static readonly CommandLineParameter OutputFileParameter = new("-o", true);

	private static readonly CommandLineParameter[] Parameters = new[]
	{
		ChangeLogKeyParameter,
		TimelineKeyParameter,
		EntityTypeParameter,
		ChangeTypeParameter,
		EntityIdParameter,
		ChangeIdParameter,
		FromSequenceParameter,
		ToSequenceParameter,
		FieldNameParameter,
		FieldValueParameter,
		ContentIdParameter,
		LengthOnlyParameter,
		HashValuesParameter,
		OutputFileParameter,
	};

	public string? ChangeLogKey { get; }
	public string? TimelineKey { get; }
	public string? EntityType { get; }
	public string? ChangeType { get; }
	public string? EntityId { get; }
	public string? ChangeId { get; }
	public string? FromSequence { get; }
	public string? ToSequence { get; }
	public string? FieldName { get; }
	public string? FieldValue { get; }
	public string? ContentId { get; }
	public bool LengthOnly { get; }
	public HashSet<string>? HashValues { get; }
	public string? OutputFile { get; }

	public GetChangesCommandParameters(string[] arguments) : base(arguments, Parameters)
	{
		ChangeLogKey = CommandParameters.GetValueOrDefault(ChangeLogKeyParameter.Name);
		TimelineKey = CommandParameters.GetValueOrDefault(TimelineKeyParameter.Name);
		// Only one of -clk and -tk is required; when both are missing, the message names -clk.
		if (string.IsNullOrEmpty(ChangeLogKey) && string.IsNullOrEmpty(TimelineKey))
		{
			throw new InvalidOperationException("Missing parameter: " + ChangeLogKeyParameter.Name);
		}

		EntityType = CommandParameters.GetValueOrDefault(EntityTypeParameter.Name);
		ChangeType = CommandParameters.GetValueOrDefault(ChangeTypeParameter.Name);
		EntityId = CommandParameters.GetValueOrDefault(EntityIdParameter.Name);
		ChangeId = CommandParameters.GetValueOrDefault(ChangeIdParameter.Name);
		FromSequence = CommandParameters.GetValueOrDefault(FromSequenceParameter.Name);
		ToSequence = CommandParameters.GetValueOrDefault(ToSequenceParameter.Name);
		FieldName = CommandParameters.GetValueOrDefault(FieldNameParameter.Name);
		FieldValue = CommandParameters.GetValueOrDefault(FieldValueParameter.Name);
		ContentId = CommandParameters.GetValueOrDefault(ContentIdParameter.Name);
		LengthOnly = CommandParameters.ContainsKey(LengthOnlyParameter.Name);
		if (CommandParameters.TryGetValue(HashValuesParameter.Name, out var hashValues))
		{
			// Entries are not trimmed, so in "a, b" the second name is " b", with a leading space,
			// and it will not match a field named "b".
			HashValues = hashValues.Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase);
		}

		OutputFile = CommandParameters.GetValueOrDefault(OutputFileParameter.Name);
	}
}
