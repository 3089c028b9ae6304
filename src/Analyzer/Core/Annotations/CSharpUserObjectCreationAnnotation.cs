/*
 * Object-creation annotation that also records the Roslyn Project it belongs to. Flags, names and
 * argument annotations go unchanged to the base, and Project is set only in the constructor.
 */
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

public class CSharpUserObjectCreationAnnotation : CSharpObjectCreationAnnotation
{
    public Project Project { get; private set; }

    public CSharpUserObjectCreationAnnotation(
        Project project,
        ObjectCreationFlags objectCreationFlags,
        string? namespaceName,
        string? className,
        params CSharpMethodArgumentAnnotation[] methodArgumentAnnotations)
            : base(
                  objectCreationFlags,
                  namespaceName,
                  className,
                  methodArgumentAnnotations)
    {
        Project = project;
    }
}
