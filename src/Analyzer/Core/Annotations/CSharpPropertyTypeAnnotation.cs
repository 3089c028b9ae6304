/*
 * Holds optional namespace and class filters plus flags for a property's type, which
 * EqualsAnnotationProperty reads.
 */
namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

public class CSharpPropertyTypeAnnotation(PropertyTypeFlags annotation, string? namespaceName, string? className)
{
	private PropertyTypeFlags Annotation { get; } = annotation;
	public string? NamespaceName { get; } = namespaceName;
	public string? ClassName { get; } = className;
	public bool NotLookToSubclass => AreEqualFlags(PropertyTypeFlags.NotLookToSubclass);

	/// <summary>
	/// True only when every bit of param is set.
	/// </summary>
	public bool AreEqualFlags(PropertyTypeFlags param) => (Annotation & param) == param;
}
