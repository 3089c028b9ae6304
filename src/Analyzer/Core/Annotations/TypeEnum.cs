/*
 * Kinds of annotated member: constructor, method or property.
 */
namespace BelraVex.ObmeRix.Analyzer.Core.Annotations
{
    public enum TypeEnum
    {
        Ctor,
        Method,
        Property
    }
}
