using System.Collections;
using System.Collections.Immutable;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>The immutable field values of an entity, kept as JSON tokens in name order.</summary>
[JsonConverter(typeof(EntityValuesNewtonsoftConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(EntityValuesDotNetConverter))]
public sealed class EntityValues : IEnumerable<KeyValuePair<string, object?>>
{
    /// <summary>
    /// Ordinal keys are case-sensitive and sort by code unit, so "Name" comes before "key".
    /// Enumeration and JSON output follow this order.
    /// </summary>
    public static EntityValues Empty { get; } = new(ImmutableSortedDictionary<string, JToken>.Empty.WithComparers(StringComparer.Ordinal));

    private readonly ImmutableSortedDictionary<string, JToken> _values;

    private EntityValues(ImmutableSortedDictionary<string, JToken> values)
    {
        _values = values;
    }

    /// <summary>
    /// With duplicate names, the last value wins. A null value is kept as a JSON null, so its key
    /// stays present.
    /// </summary>
    public EntityValues(IEnumerable<KeyValuePair<string, object?>> values)
        : this(Empty._values.SetItems(values.Select(kv => KeyValuePair.Create(kv.Key, ToToken(kv.Value)))))
    {
    }

    public EntityValues(params KeyValuePair<string, object?>[] values)
        : this((IEnumerable<KeyValuePair<string, object?>>)values)
    {
    }

    public bool IsEmpty => _values.IsEmpty;

    /// <summary>
    /// Returns null both for a missing field and for a JSON null. Plain values are unwrapped;
    /// arrays and objects come back as JTokens.
    /// </summary>
    public object? this[string name] => _values.TryGetValue(name, out var token) ? ToValue(token) : null;

    public bool ContainsKey(string name) => _values.ContainsKey(name);

    /// <summary>
    /// Throws for a missing field.
    /// </summary>
    public T GetValue<T>(string name) => _values[name].ToObject<T>()!;

    /// <summary>
    /// A missing field or a JSON null gives default. A token that cannot convert to T throws.
    /// </summary>
    public T? GetValueOrDefault<T>(string name)
        => _values.TryGetValue(name, out var token) && token.Type != JTokenType.Null ? token.ToObject<T>() : default;

    public T[]? GetArrayOrDefault<T>(string name) => GetValueOrDefault<T[]>(name);

    /// <summary>
    /// Names that are not present are ignored.
    /// </summary>
    public EntityValues Remove(params string[] names) => new(_values.RemoveRange(names));

    public EntityValues AddOrReplaceWith(string name, object? value) => new(_values.SetItem(name, ToToken(value)));

    /// <summary>
    /// On a shared name, the value from the argument wins.
    /// </summary>
    public EntityValues AddOrReplaceWith(EntityValues values) => new(_values.SetItems(values._values));

    public EntityValues RemoveNullValues() => new(_values.RemoveRange(_values.Where(kv => kv.Value.Type == JTokenType.Null).Select(kv => kv.Key)));

    /// <summary>The values of this that differ from <paramref name="other"/>; a field only <paramref name="other"/> has is null.</summary>
    public EntityValues GetDiffFrom(EntityValues other)
        => new(Empty._values
            .SetItems(_values.Where(kv => !other._values.TryGetValue(kv.Key, out var o) || !JToken.DeepEquals(kv.Value, o)))
            .SetItems(other._values.Keys.Where(k => !_values.ContainsKey(k)).Select(k => KeyValuePair.Create(k, (JToken)JValue.CreateNull()))));

    /// <summary>
    /// {a:1, b:2} against {a:1, c:3} gives {b:2, c:null}. So {a:null} and {} are not equal, because
    /// a present null differs from a missing field.
    /// </summary>
    public static bool ValuesEqual(EntityValues first, EntityValues second) => first.GetDiffFrom(second).IsEmpty;

    public ActivityTimeInterval GetActivityTimeInterval()
        => ActivityTimeInterval.GetOrNull(this) ?? throw new InvalidOperationException($"Invalid activity time: {this.ToJsonObject()}");

    internal JObject ToJsonObject() => new(_values.Select(kv => new JProperty(kv.Key, kv.Value)));

    /// <summary>
    /// A null object gives Empty; otherwise the ordinal comparer of Empty is kept.
    /// </summary>
    internal static EntityValues FromJsonObject(JObject? values)
        => values == null ? Empty : new(Empty._values.SetItems(values.Properties().Select(p => KeyValuePair.Create(p.Name, p.Value))));

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        => _values.Select(kv => KeyValuePair.Create(kv.Key, ToValue(kv.Value))).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// A JToken is stored as given. Any other object goes through Newtonsoft's default serializer
    /// settings.
    /// </summary>
    private static JToken ToToken(object? value) => value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value);

    private static object? ToValue(JToken token) => token is JValue value ? value.Value : token;
}

/// <summary>The local start and end time of an activity ("startLocalTime", "endLocalTime").</summary>
public record ActivityTimeInterval(DateTime StartLocal, DateTime EndLocal)
{
    /// <summary>
    /// Seconds precision with no offset: a value with fractional seconds or a zone offset fails to
    /// parse.
    /// </summary>
    public const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>The activity's time, or null when a time is missing, not in <see cref="TimeFormat"/> or ends before it starts.</summary>
    public static ActivityTimeInterval? GetOrNull(EntityValues values)
    {
        // Start equal to end is accepted. A value held as a date token rather than a string gives
        // null.
        return TryParse(values["startLocalTime"], out var start) && TryParse(values["endLocalTime"], out var end) && start <= end
            ? new ActivityTimeInterval(start, end)
            : null;

        static bool TryParse(object? value, out DateTime time)
            => DateTime.TryParseExact(value as string, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
    }
}

public class EntityValuesNewtonsoftConverter : JsonConverter<EntityValues>
{
    public override void WriteJson(JsonWriter writer, EntityValues? value, JsonSerializer serializer)
        => (value ?? EntityValues.Empty).ToJsonObject().WriteTo(writer);

    public override EntityValues ReadJson(JsonReader reader, Type objectType, EntityValues? existingValue, bool hasExistingValue, JsonSerializer serializer)
        => EntityValues.FromJsonObject(JToken.ReadFrom(reader) as JObject);
}

public class EntityValuesDotNetConverter : System.Text.Json.Serialization.JsonConverter<EntityValues>
{
    public override EntityValues Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        using var document = System.Text.Json.JsonDocument.ParseValue(ref reader);
        // The raw text is re-read by Newtonsoft with the shared settings, so both serializers
        // build the same tokens.
        return EntityValues.FromJsonObject(JsonConvert.DeserializeObject<JObject>(document.RootElement.GetRawText(), CyveTor.Db.ValueSerializerSettings.Json));
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, EntityValues value, System.Text.Json.JsonSerializerOptions options)
    {
        // The JSON is written compactly by Newtonsoft and then copied, so System.Text.Json output
        // matches the Newtonsoft form.
        using var document = System.Text.Json.JsonDocument.Parse(value.ToJsonObject().ToString(Formatting.None));
        document.WriteTo(writer);
    }
}
