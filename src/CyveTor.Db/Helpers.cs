using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace CyveTor.Db;

/// <summary>Newtonsoft settings of the console output (indented unless -nf).</summary>
public static class JsonSettings
{
    /// <summary>
    /// DateParseHandling.None keeps date-like strings as strings when reading, instead of turning
    /// them into DateTime values.
    /// </summary>
    public static JsonSerializerSettings Default { get; } = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
        Converters = { new StringEnumConverter() },
        DateParseHandling = DateParseHandling.None,
    };
}

/// <summary>Newtonsoft settings of stored values: changes, documents and report entities.</summary>
public static class ValueSerializerSettings
{
    public static JsonSerializerSettings Json { get; } = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
        Converters = { new StringEnumConverter() },
        DateParseHandling = DateParseHandling.None,
    };
}

/// <summary>System.Text.Json options, writing the same JSON as <see cref="ValueSerializerSettings"/>.</summary>
public static class JsonOptions
{
    public static JsonSerializerOptions Default { get; } = Create(false);

    public static JsonSerializerOptions DefaultIndented { get; } = Create(true);

    /// <summary>
    /// The relaxed encoder leaves HTML-sensitive and non-ASCII characters unescaped in the output.
    /// </summary>
    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = indented,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

public static class ObjectExtensions
{
    public static string ToJson(this object? value) => JsonConvert.SerializeObject(value, ValueSerializerSettings.Json);

    public static string ToDotNetJson(this object? value) => System.Text.Json.JsonSerializer.Serialize(value, JsonOptions.Default);

    /// <summary>
    /// Returns the value when it is not null. Otherwise it throws, naming the given name or the
    /// type name, so a null string with no name gives "String must not be null."
    /// </summary>
    public static T MustNotBeNull<T>(this T? value, string? name = null) where T : class
        => value ?? throw new InvalidOperationException($"{name ?? typeof(T).Name} must not be null.");

    public static void Each<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
        {
            action(item);
        }
    }

    /// <summary>
    /// The action's second argument is the item's zero-based position.
    /// </summary>
    public static void Each<T>(this IEnumerable<T> items, Action<T, int> action)
    {
        var i = 0;
        foreach (var item in items)
        {
            action(item, i++);
        }
    }

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> items) where T : class
        => items.Where(i => i != null)!;

    /// <summary>
    /// Removes one trailing occurrence only: "report.json" with ".json" gives "report", and a
    /// string without that ending is returned unchanged.
    /// </summary>
    public static string RemoveEnd(this string value, string end, StringComparison comparison)
        => value.EndsWith(end, comparison) ? value[..^end.Length] : value;

    public static bool EqualsIgnoringCase(this string? value, string? other)
        => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}

public static class HashHelper
{
    public static string GetHashAsBase64String(string value) => Convert.ToBase64String(GetHash(value));

    /// <summary>
    /// Base32 without padding. Each hash byte is shifted into the buffer, and the top five pending
    /// bits become one character while at least five are pending. The 32-byte hash has 256 bits,
    /// which gives 51 characters with 1 bit left over; that bit is shifted up by 4 zero bits to
    /// form the 52nd character.
    /// </summary>
    public static string GetHashAsBase32String(string value)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in GetHash(value))
        {
            buffer = (buffer << 8) | b;
            for (bits += 8; bits >= 5; bits -= 5)
            {
                result.Append(alphabet[(buffer >> (bits - 5)) & 31]);
            }
        }

        return bits > 0 ? result.Append(alphabet[(buffer << (5 - bits)) & 31]).ToString() : result.ToString();
    }

    private static byte[] GetHash(string value) => SHA256.HashData(Encoding.UTF8.GetBytes(value));
}

public sealed class Disposable(Action dispose) : IDisposable
{
    private Action? _dispose = dispose;

    /// <summary>
    /// Exchange clears the field before the action runs, so repeated or concurrent Dispose calls
    /// invoke it only once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
}

public class ThreadSafeRandom
{
    /// <summary>
    /// Random.Shared may be used from many threads; maxValue is exclusive.
    /// </summary>
    public int Next(int minValue, int maxValue) => Random.Shared.Next(minValue, maxValue);
}
