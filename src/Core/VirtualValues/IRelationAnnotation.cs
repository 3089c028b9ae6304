/*
 * An annotation that ties a dependent variable to a relation. The implementer decides, using the
 * model adapter, whether a given variable is relevant.
 */
using BelraVex.ObmeRix.Analyzer.Core;

namespace BelraVex.ObmeRix.Core.VirtualValues;

public interface IRelationAnnotation {
    IVirtualVariable DependentVariable { get; }
    bool IsRelevantVariableForRelation(SemanticModelAdapter model, IVirtualVariable variable);
}
