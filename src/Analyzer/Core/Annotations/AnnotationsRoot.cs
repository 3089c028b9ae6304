/*
 * Mirrors the JSON layout of an annotations file so Newtonsoft.Json can map it onto objects. The
 * root holds a language, a numeric version and an array of annotations. Each annotation names a
 * type and namespace, optionally a method or property, and may describe its parameters and return
 * value, each with its own attribute array.
 */
using Newtonsoft.Json;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

public class AnnotationsRoot
{
    [JsonProperty("annotations")]
    public Annotation[]? Annotations { get; set; }

    [JsonProperty("language")]
    public Language Language { get; set; }

    [JsonProperty("version")]
    public long Version { get; set; }
}

public class Annotation
{
    /// <summary>
    /// NullValueHandling.Ignore means that when reading, a JSON null leaves the property at its
    /// default, and when writing, a null property is left out. TypeName and NamespaceName lack this
    /// setting, so they are written as null.
    /// </summary>
    [JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
    public AnnotationAttribute[]? Attributes { get; set; }

    [JsonProperty("type_name")]
    public string? TypeName { get; set; }

    [JsonProperty("method_name", NullValueHandling = NullValueHandling.Ignore)]
    public string? MethodName { get; set; }

    [JsonProperty("namespace_name")]
    public string? NamespaceName { get; set; }

    [JsonProperty("params", NullValueHandling = NullValueHandling.Ignore)]
    public Parametrs[]? Params { get; set; }

    [JsonProperty("returns", NullValueHandling = NullValueHandling.Ignore)]
    public Returns? Returns { get; set; }

    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    public TypeEnum? Type { get; set; }

    [JsonProperty("property_name", NullValueHandling = NullValueHandling.Ignore)]
    public string? PropertyName { get; set; }
}

public class Parametrs
{
    [JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
    public ParamAttribute[]? Attributes { get; set; }

    /// <summary>
    /// The JSON key is type_name, but the property here and in Returns is called ClassName.
    /// </summary>
    [JsonProperty("type_name", NullValueHandling = NullValueHandling.Ignore)]
    public string? ClassName { get; set; }

    [JsonProperty("namespace_name", NullValueHandling = NullValueHandling.Ignore)]
    public string? NamespaceName { get; set; }
}

public class Returns
{
    [JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
    public ReturnsAttribute[]? Attributes { get; set; }

    [JsonProperty("type_name", NullValueHandling = NullValueHandling.Ignore)]
    public string? ClassName { get; set; }

    [JsonProperty("namespace_name", NullValueHandling = NullValueHandling.Ignore)]
    public string? NamespaceName { get; set; }
}
