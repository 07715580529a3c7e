using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;

namespace CyveTor.Db.SharedDb;

/// <summary>A row of the Document table; its content is JSON.</summary>
public record Document(string DocumentType, string Id, string? Key, JObject Content)
{
    public T ToDto<T>() => Content.ToObject<T>(JsonSerializer.Create(ValueSerializerSettings.Json))!;

    /// <summary>The content as the DTO of its document type, else as JSON.</summary>
    public object ToDto() => DocumentType switch
    {
        "Timeline" => ToDto<TimelineDto>(),
        "ChangeLog" => ToDto<ChangeLogDto>(),
        "TimelineSubscription" => ToDto<TimelineSubscriptionDto>(),
        "TimelineLastUpdate" => ToDto<TimelineLastUpdateDto>(),
        "ScreenshotEnvironment" => ToDto<ScreenshotDocumentDto>(),
        _ => Content,
    };

    public static JObject ParseContent(string json)
        => JsonConvert.DeserializeObject<JObject>(json, ValueSerializerSettings.Json)!;
}

/// <summary>Which documents to read: null means any type (or id).</summary>
public record DocumentQuery(string[]? DocumentTypes, string[]? Ids)
{
    public static DocumentQuery All { get; } = new(null, null);

    public static DocumentQuery Create(string? documentType, string? id = null)
        => new(documentType == null ? null : [documentType], id == null ? null : [id]);
}
