/*
 * The one set of JSON options the program stores and copies with (enums by name, Arabic unescaped,
 * get-only computed properties left out, non-public and init-only setters filled on reading), a deep
 * copy through them, and serialisation for audit snapshots.
 */
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalreVik.Application.Common;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { StoredMembers } },
    };

    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    /// <summary>A new object graph with the same values, Ids included.</summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Leaves out get-only computed properties (they are recomputed) and fills properties whose
    /// setter is not public, or that have only a backing field, on reading.
    /// </summary>
    private static void StoredMembers(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object) return;
        foreach (var p in info.Properties.ToList())
        {
            if (p.Set is not null || p.AttributeProvider is not PropertyInfo pi) continue;
            var field = pi.DeclaringType?.GetField($"<{pi.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            if (pi.SetMethod is not null) p.Set = (o, v) => pi.SetValue(o, v);
            else if (field is not null) p.Set = (o, v) => field.SetValue(o, v);
            else info.Properties.Remove(p);
        }
    }
}
