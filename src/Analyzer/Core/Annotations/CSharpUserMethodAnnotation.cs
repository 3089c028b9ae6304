/*
 * Method annotation tied to the Roslyn Project it applies to. Every other value goes unchanged to
 * the CSharpMethodAnnotation base, and Project is set once in the constructor, with a private
 * setter so only this class can change it.
 */
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core.Annotations;

public class CSharpUserMethodAnnotation : CSharpMethodAnnotation
{
    public Project Project { get; private set; }

    public CSharpUserMethodAnnotation(
        Project project,
        CSharpMethodReturnTypeAnnotation returnType,
        MethodFlags methodAnnotationFlags,
        string? namespaceName,
        string? className,
        string? methodName,
        params CSharpMethodArgumentAnnotation[] methodArgumentAnnotations)
            : base(
                  returnType,
                  methodAnnotationFlags,
                  namespaceName,
                  className,
                  methodName,
                  methodArgumentAnnotations
            )
    {
        Project = project;
    }
}
