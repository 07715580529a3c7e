/*
 * Moves auto-tag rules from one schema to another by rewriting the JSON held in TimelineProperty
 * documents. ViewTimeline documents are read first to resolve the timeline of each schema, and the
 * old schema's timeline must exist. Each AutoTagsSettings or AutoTagsPrivateSettings property then
 * has its nested JSON value parsed, entries naming the old schema rewritten, and its valueHash
 * recomputed. Changed documents are buffered and written together in one transaction at the end,
 * so a parse or lookup error stops the command before anything is written. Local functions inside
 * the loop capture the current document and the per-case flags.
 */
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.SharedDb;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace CyveTor.Db.Cli.Commands.MigrateAutoTags;

[Help("-os <old schema>", "-ns <new schema>")]
public class MigrateAutoTagSchemaCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new MigrateAutoTagSchemaCommandParameters(arguments);

        // Both schema arguments are checked before any connection is opened, so a missing one
        // fails without touching the database.
        if (parameters.OldSchema == null)
            throw new InvalidOperationException("Old schema not specified!");

        if (parameters.NewSchema == null)
            throw new InvalidOperationException("New schema not specified!");

        await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
        var dbQueryable = connection.AsQueryable();

        var timelineQuery = DocumentQuery.Create("ViewTimeline");
        // A timeline whose content lacks schemaName yields a null SchemaName despite the
        // null-forgiving operator.
        var viewTimelines = await dbQueryable.GetDocumentsAsync(timelineQuery, cancellationToken)
            .Select(d => new TimelineInfo(
                    SchemaName: JObject.FromObject(d.Content).Value<string>("schemaName")!,
                    TimelineKey: d.Key
                )
            ).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        // Throws if the old schema has no timeline or several, so the null-forgiving operator only
        // covers the assertExists path.
        var oldTimeline = GetSingleTimelineOfSchema(viewTimelines, parameters.OldSchema, assertExists: true)!;
        // May be null; the helper then only warns, and the private-settings case below is skipped
        // entirely.
        var newTimeline = GetSingleTimelineOfSchema(viewTimelines, parameters.NewSchema, assertExists: false);

        // Use new timeline key if specified timeline already exists, else use random key for new timeline
        string newTimelineKey = newTimeline?.TimelineKey ?? Guid.NewGuid().ToString();

        var timelinePropsQuery = DocumentQuery.Create("TimelineProperty");
        // Each document is paired with a mutable JObject copy of its content; AddUpdate edits this
        // copy and serializes it as the replacement content.
        var timelinePropertyDocuments = await dbQueryable.GetDocumentsAsync(timelinePropsQuery, cancellationToken)
            .Select(d => new
            {
                property = JObject.FromObject(d.Content),
                document = d
            }).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        var updates = new List<(string DocumentType, string DocumentId, string DocumentContentJson)>();

        foreach (var document in timelinePropertyDocuments)
        {
            // Set by the local CheckForOldSchemaName while the timelines array is rebuilt.
            var shouldUpdateContent = false;

            switch (document.property.Value<string>("name"))
            {
                case "AutoTagsSettings":
                {
                    var timelineProperties = GetTimelineProperties();
                    // The value property holds JSON as a string, so it is parsed separately.
                    // GetTimelineProperties throws unless exactly one value and one valueHash
                    // property exist, compared ignoring case.
                    var contentObject = JObject.Parse(document.property.Value<string>(timelineProperties.ValueProperty.Name)!);

                    // Entries match only on an exact, case-sensitive schemaName, unlike the
                    // case-insensitive timeline lookup. With -os A -ns B, {schemaName:"A",
                    // timelineKey:oldKey} becomes {schemaName:"B", timelineKey:newKey}, while an A
                    // entry with another key keeps that key.
                    JToken? CheckForOldSchemaName(JToken? token)
                    {
                        if (token is JObject jObject &&
                            jObject["schemaName"]?.Value<string>() == parameters.OldSchema
                        ) {
                            token["schemaName"] = parameters.NewSchema;

                            if (jObject["timelineKey"]?.Value<string>() == oldTimeline.TimelineKey)
                            {
                                token["timelineKey"] = newTimelineKey;
                            }

                            shouldUpdateContent = true;
                        }

                        return token;
                    }

                    if (contentObject?["timelines"] != null)
                    {
                        // Select is lazy; the JArray constructor enumerates it, so the flag is
                        // only set once this assignment has run.
                        contentObject["timelines"] = new JArray(
                            contentObject["timelines"]!.Values<JToken>()
                                .Select(CheckForOldSchemaName)
                        );
                    }

                    // Documents with no old-schema entries are left out of the update list.
                    if (!shouldUpdateContent)
                        break;

                    ConsoleWriter.Info(
                        $"Updated {document.document.DocumentType}[{document.document.Id}]:" +
                        $"\n{parameters.OldSchema} -> {parameters.NewSchema}",
                        ConsoleLineEnding.End
                    );

                    AddUpdate(timelineProperties, contentObject!.ToJson());
                    break;
                }

                case "AutoTagsPrivateSettings":
                {
                    if (newTimeline == null)
                        break;

                    var timelineProperties = GetTimelineProperties();
                    var contentObject = JObject.Parse(document.property.Value<string>(timelineProperties.ValueProperty.Name)!);
                    bool alreadyWhitelistsTimeline = false;
                    bool shouldUpdatePrivateContent = false;

                    // Records two things: whether any entry already names the new schema, and
                    // whether any old-schema entry was rewritten.
                    JToken? CheckForOldSchemaName(JToken? token)
                    {
                        if (token is JObject jObject &&
                            jObject["schemaName"]?.Value<string>() == parameters.NewSchema
                        ) {
                            alreadyWhitelistsTimeline = true;
                        }

                        if (token is JObject jObject2 &&
                            jObject2["schemaName"]?.Value<string>() == parameters.OldSchema
                        ) {
                            token["schemaName"] = parameters.NewSchema;

                            if (jObject2["timelineKey"]?.Value<string>() == oldTimeline.TimelineKey)
                            {
                                token["timelineKey"] = newTimelineKey;
                            }

                            shouldUpdatePrivateContent = true;
                        }

                        return token;
                    }

                    if (contentObject?["timelineWhitelist"] != null)
                    {
                        contentObject["timelineWhitelist"] = new JArray(
                            contentObject["timelineWhitelist"]!.Values<JToken>()
                                .Select(CheckForOldSchemaName)
                        );
                    }

                    // A rewrite is discarded when the whitelist already names the new schema, so
                    // the stored document keeps its old entry. For a whitelist of [A, B] migrated
                    // A to B nothing is saved; [A] becomes [B].
                    if (!shouldUpdatePrivateContent || alreadyWhitelistsTimeline)
                        break;

                    ConsoleWriter.Info(
                        $"Updated {document.document.DocumentType}[{document.document.Id}]:" +
                        $"\n{parameters.OldSchema} -> {parameters.NewSchema}",
                        ConsoleLineEnding.End
                    );

                    AddUpdate(timelineProperties, contentObject!.ToJson());
                    break;
                }
            }

            // Stores the new value string, hashes that same string into valueHash so the two stay
            // consistent, and queues the whole property object as the document's new content.
            void AddUpdate(
                TimelineProperties timelineProperties,
                string newContentValue
            )
            {
                document.property[timelineProperties.ValueProperty.Name] = newContentValue;
                document.property[timelineProperties.ValueHashProperty.Name] = HashHelper.GetHashAsBase64String(newContentValue);
                updates.Add((
                    DocumentType: document.document.DocumentType,
                    DocumentId: document.document.Id,
                    DocumentContentJson: document.property.ToJson()
                ));
            }

            TimelineProperties GetTimelineProperties() => new(
                ValueProperty: document.property.Properties().Single(p => p.Name.EqualsIgnoringCase("value")),
                ValueHashProperty: document.property.Properties().Single(p => p.Name.EqualsIgnoringCase("valueHash"))
            );
        }

        // With no queued changes no transaction is opened at all.
        if (updates.Any())
        {
            // Every update shares this transaction and is committed only after the last one has
            // been sent.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            foreach (var (documentType, documentId, documentContentJson) in updates)
            {
                await transaction.UpdateDocumentContent(
                    documentType: documentType,
                    documentId: documentId,
                    documentContentJson: documentContentJson,
                    cancellationToken: cancellationToken
                ).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Uses the stored casing of the schema name rather than the argument.
            ConsoleWriter.Warning(
                $"Found no AutoTag rules with schema '{oldTimeline.SchemaName}' to update!",
                ConsoleLineEnding.End
            );
        }
    }

    /// <summary>
    /// Matches schema names ignoring case. More than one match always throws; no match throws when
    /// assertExists is set, otherwise it warns and returns null. SingleOrDefault cannot throw here
    /// because of the length check.
    /// </summary>
    private TimelineInfo? GetSingleTimelineOfSchema(TimelineInfo[] viewTimelines, string schema, bool assertExists) {
        var timelinesOfSchema = viewTimelines
            .Where(t => t.SchemaName.EqualsIgnoringCase(schema))
            .ToArray();

        if (timelinesOfSchema.Length > 1)
            throw new NotSupportedException($"Multiple timelines of schema '{schema}' found!");

        var timeline = timelinesOfSchema.SingleOrDefault();

        if (timeline == null) {
            if (assertExists) {
                throw new InvalidOperationException($"Timeline of schema '{schema}' not found!");
            }
            else {
                ConsoleWriter.Warning(
                    $"Timeline of schema '{schema}' does not exist, migrating anyway.",
                    ConsoleLineEnding.End
                );
            }
        }

        return timeline;
    }

    /// <summary>
    /// Schema name and document key of one ViewTimeline document.
    /// </summary>
    private record TimelineInfo(
        string SchemaName,
        string TimelineKey
    );

    /// <summary>
    /// The value and valueHash properties of one TimelineProperty document, found ignoring case so
    /// their original names can be written back.
    /// </summary>
    private record TimelineProperties(
        JProperty ValueProperty,
        JProperty ValueHashProperty
    );
}
