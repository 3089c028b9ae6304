/*
 * Models one translation unit and the paths it depends on, and serializes collections of such
 * units to and from JSON. Equality and hashing of DependencyUnit look only at TranslationUnit
 * under the shared comparer, so two units with the same path but different dependencies are equal.
 * DependencyUnitDictionaryConverter reads a JSON array into key/value pairs whose values are null,
 * and writes only the keys back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix;

public sealed class DependencyUnit : IEquatable<DependencyUnit>
{
    /// <summary>
    /// Dependency dictionaries, equality, hashing and the converter's deduplication all use this
    /// comparer, so they agree on when two paths are the same.
    /// </summary>
    public static readonly StringComparer comparer = EnvironmentUtils.OSDependentPathComparer;

    [JsonProperty("TranslationUnit")]
    public string TranslationUnit { get; set; }

    [JsonProperty("Dependencies")]
    public ConcurrentDictionary<string, string> Dependencies { get; set; }

    [JsonProperty("ContainsWarnings")]
    public bool ContainsWarnings { get; set; }

    [JsonConstructor]
    public DependencyUnit(
        string translationUnit,
        IDictionary<string, string> dependencies = null,
        bool hasWarnings = false)
    {
        TranslationUnit = translationUnit;
        // Copying into a new ConcurrentDictionary re-keys the entries with comparer; keys that
        // differ only in a way comparer ignores would collide and make the copy throw.
        Dependencies = dependencies == null
            ? new ConcurrentDictionary<string, string>(comparer)
            : new ConcurrentDictionary<string, string>(dependencies, comparer);
        ContainsWarnings = hasWarnings;
    }

    /// <summary>
    /// A two-argument call binds to this overload rather than the one with optional parameters, and
    /// ContainsWarnings stays false.
    /// </summary>
    public DependencyUnit(string translationUnit, IDictionary<string, string> dependencies)
    {
        TranslationUnit = translationUnit;
        Dependencies = new ConcurrentDictionary<string, string>(dependencies, comparer);
    }

    public bool Equals(DependencyUnit other) {
        if (this is null || other is null) {
            return false;
        }

        if (ReferenceEquals(this, other)) {
            return true;
        }

        return comparer.Equals(TranslationUnit, other.TranslationUnit);
    }

    public override int GetHashCode() => comparer.GetHashCode(TranslationUnit);

    internal bool DependsOnAny(out List<string> dependencies, params string[] depsCandidates)
    {
        // Null candidates are skipped because TryGetValue throws on a null key; for example,
        // candidates {"a.h", null, "b.h"} with only a.h in Dependencies give ["a.h"] and return
        // true.
        dependencies = depsCandidates.Where(dc => dc != null && Dependencies.TryGetValue(dc, out _)).ToList();
        return dependencies.Any();
    }
}

public sealed class DependencyData
{
    [JsonProperty("Dependencies")]
    public ConcurrentDictionary<string, string> Dependencies;
}

public class DependencyUnitDictionaryConverter: JsonConverter<KeyValuePair<DependencyUnit, object>[]>
{
    /// <summary>
    /// Each array element becomes a key with a null value; when two entries share a
    /// TranslationUnit under the path comparer, only the first is kept.
    /// </summary>
    public override KeyValuePair<DependencyUnit, object>[] ReadJson(
        JsonReader reader,
        Type objectType,
        KeyValuePair<DependencyUnit, object>[] existingValue,
        bool hasExistingValue,
        JsonSerializer serializer) =>
        JArray.Load(reader).
               Select(item => new KeyValuePair<DependencyUnit, object>(item.ToObject<DependencyUnit>(), null)).
               ToArray().
               DistinctBy(x => x.Key.TranslationUnit, DependencyUnit.comparer).ToArray();

    /// <summary>
    /// Values are dropped and the units are sorted by TranslationUnit with the default string
    /// ordering, not with comparer.
    /// </summary>
    public override void WriteJson(
        JsonWriter writer,
        KeyValuePair<DependencyUnit, object>[] value,
        JsonSerializer serializer) =>
        new JArray(from v in value
                   select v.Key into k
                   orderby k.TranslationUnit
                   select JObject.FromObject(k.Order())).
               WriteTo(writer);
}
