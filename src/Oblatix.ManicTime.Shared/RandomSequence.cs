/*
 * A change id made of a sequence number and an optional random part, parsed from and formatted to
 * "{sequence}-{random}" text. Both the Newtonsoft converter and the System.Text.Json converter go
 * through Parse and Format, so the value is stored as a JSON string. Next builds the id that
 * follows.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A change id: a sequence and a random value, written "{sequence}-{random}".
/// A bare "{sequence}" has no random value.
/// </summary>
[JsonConverter(typeof(RandomSequenceNewtonsoftConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(RandomSequenceDotNetConverter))]
public sealed record RandomSequence(int Sequence, int? RandomValue)
{
    [return: NotNullIfNotNull(nameof(value))]
    public static RandomSequence? Parse(string? value)
    {
        if (value == null)
        {
            return null;
        }

        // A split limit of 2 leaves any further '-' in the second part, which then fails to parse.
        // NumberStyles.None rejects signs and spaces: "12-345678" gives (12, 345678), "12" gives
        // (12, null), and "-5" has an empty first part and throws.
        var parts = value.Split('-', 2);
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var sequence)
            || (parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            throw new FormatException($"Invalid change id '{value}'.");
        }

        // The second part is parsed again here, now that the check above has passed.
        return new RandomSequence(sequence, parts.Length == 2 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : null);
    }

    public string Format() => RandomValue == null
        ? Sequence.ToString(CultureInfo.InvariantCulture)
        : $"{Sequence.ToString(CultureInfo.InvariantCulture)}-{RandomValue.Value.ToString(CultureInfo.InvariantCulture)}";

    public override string ToString() => Format();
}

public static class RandomSequenceExtensions
{
    /// <summary>The id that follows; after null comes sequence 1.</summary>
    public static RandomSequence Next(this RandomSequence? current)
        => new((current?.Sequence ?? 0) + 1, Random.Shared.Next(100000, 1000000));
}

public class RandomSequenceNewtonsoftConverter : JsonConverter<RandomSequence>
{
    public override void WriteJson(JsonWriter writer, RandomSequence? value, JsonSerializer serializer)
        => writer.WriteValue(value?.Format());

    /// <summary>
    /// A JSON null has a null Value and reads as null. A number token's text is parsed the same way
    /// as a string, so 12 reads as sequence 12.
    /// </summary>
    public override RandomSequence? ReadJson(JsonReader reader, Type objectType, RandomSequence? existingValue, bool hasExistingValue, JsonSerializer serializer)
        => RandomSequence.Parse(reader.Value?.ToString());
}

public class RandomSequenceDotNetConverter : System.Text.Json.Serialization.JsonConverter<RandomSequence>
{
    /// <summary>
    /// Returns null for a JSON null token; any other token must be a string for GetString to
    /// succeed.
    /// </summary>
    public override RandomSequence? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        => RandomSequence.Parse(reader.GetString());

    public override void Write(System.Text.Json.Utf8JsonWriter writer, RandomSequence value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(value.Format());
}
