/*
 * Describes an annotation that has a namespace name, a class name and a list of argument
 * annotations. The two names are fixed at construction, while subclasses can replace Arguments
 * through its protected setter. Subclasses must implement ShallowCopyWithNewArguments, which takes
 * a new sequence of argument annotations.
 */
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

public abstract class AnnotationContainingArgumentsBase
{
    public List<CSharpMethodArgumentAnnotation> Arguments { get; protected set; }

    public string? NamespaceName { get; }

    public string? ClassName { get; }

    public AnnotationContainingArgumentsBase(
        string? namespaceName,
        string? className,
        params CSharpMethodArgumentAnnotation[] methodArgumentAnnotations
        )
    {
        NamespaceName = namespaceName;
        ClassName = className;
        Arguments = new List<CSharpMethodArgumentAnnotation>(methodArgumentAnnotations.Length);
    }

    public abstract AnnotationContainingArgumentsBase ShallowCopyWithNewArguments(
        IEnumerable<CSharpMethodArgumentAnnotation> argumentsAnnotation
        );
}
