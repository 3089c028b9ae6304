/*
 * Reports calls that may throw because a collection can be empty at that point. In the direct
 * case, the called method's annotation says it throws on an empty collection, and the receiver's
 * count is checked. In the interprocedural case, method calls without such an annotation,
 * constructor calls and assignments to source-declared properties are checked. Each argument's
 * annotated values are searched for an empty-collection exception recorded inside the callee, and
 * the warning carries a site stack. TargetNodes keeps one warning per collection variable, and
 * VisitMethodDeclaration clears it. The level comes from IsCollectionPotentiallyEmpty.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.CommonTypes;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public class V3179CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule, IVisitAssignmentExpressionRule, IVisitMethodDeclarationRule
    {
        public string ErrorCode => "V3179";
        
        public uint Level => 1;

        /// <value>
        /// https://cwe.mitre.org/data/definitions/628.html
        /// </value>
        public uint CWEId => 628;

        public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

        /// <summary>
        /// Collections already reported in the current method. Entries are matched by variable
        /// identity through AreNodesTheSameVariable with CompareByValueAlways, not by node
        /// reference.
        /// </summary>
        private List<SyntaxNode> TargetNodes { get; } = new List<SyntaxNode>();

        public void VisitInvocationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            InvocationExpressionSyntax node,
            AnalysisResults results
        )
        {
            CSharpMethodAnnotation? csharpMethodAnnotation = model.GetMethodAnnotation(node);
            
            if (csharpMethodAnnotation != null)
            {
                // Direct case: the called method itself throws on an empty collection, so the
                // collection to check is the call's receiver.
                if (csharpMethodAnnotation.EmptyCollectionException)
                {
                    ExpressionSyntax? caller = SyntaxNodeUtils.GetCaller(node);
                    
                    // Without a caller expression there is no collection value to examine.
                    if (caller is null)
                        return;
                    
                    ReferenceVirtualValue? callerVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, caller);
                    // Level is 1 when the count is exactly zero and 3 when zero is only one of its
                    // possible values.
                    if (IsCollectionPotentiallyEmpty(callerVirtualValue, out uint level))
                    {
                        // Skips a collection already reported in this method, even if it is
                        // reached through a different expression for the same variable.
                        if (!TargetNodes.Any(target => SyntaxNodeUtils.AreNodesTheSameVariable(model, target, caller, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                        {
                            string methodCallerString = node.GetMethodCallerString();
                            string message = string.Format(AnalyzerResources.V3179Message, node.GetMethodName());
                            // The verbose text falls back to the short message when no caller
                            // string can be built.
                            string messageVerbose = string.IsNullOrEmpty(methodCallerString) ? message : string.Format(AnalyzerResources.V3179MessageVerbose, node.GetMethodName(), methodCallerString);

                            results.AppendError(this, node, message, messageVerbose, verbMsgFormatString: AnalyzerResources.V3179MessageVerbose, level: level);
                            // Recording the caller suppresses further direct or interprocedural
                            // warnings on this variable until the next method declaration clears
                            // the list.
                            TargetNodes.Add(caller);
                        }
                    }
                }
            }
            else
            {
                // Without an annotation, the callee may be user code, so its arguments are traced
                // into its body.
                ExpressionSyntax[] arguments = node.ArgumentList.Arguments.Select(arg => arg.Expression).ToArray();
                InterproceduralRuleV3179(model, visitInfo, node, [.. arguments], results, isProperty: false, methodKindStr: "method");
            }
        }
        public void VisitObjectCreationExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            ObjectCreationExpressionSyntax node,
            AnalysisResults results
        )
        {
            // ArgumentList is null for a creation written only with an initializer, such as new T
            // { }. The helper then returns without reporting.
            InterproceduralRuleV3179(model, visitInfo, node, node.ArgumentList?.Arguments.Select(arg => arg.Expression).ToList(), results, isProperty: false, methodKindStr: "constructor");
        }
        
        public void VisitAssignmentExpression(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AssignmentExpressionSyntax node,
            AnalysisResults results
        )
        {
            ISymbol? symbol = model.GetSymbol(node.Left);
            if (symbol is not null && symbol.Kind == SymbolKind.Property)
            {
                // Only properties with source declarations are traced, since their setter body can
                // be analysed. The right-hand side is passed as the single argument.
                if (symbol.DeclaringSyntaxReferences.Length > 0)
                {
                    InterproceduralRuleV3179(model, visitInfo, node, [node.Right], results, isProperty: true);
                }
            }
        }
        
        // Сбрасываем TargetNodes для каждого нового метода, чтобы было несколько срабатываний на разных коллекциях, вызывавших одну функцию.
        public void VisitMethodDeclaration(
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            MethodDeclarationSyntax node,
            AnalysisResults results
        )
        {
            TargetNodes.Clear();
        }
        /// <summary>
        /// For each argument, looks for an empty-collection exception annotation recorded inside
        /// the callee. It warns only if the argument's count may be zero here, the variable was not
        /// already reported and the annotated site is an invocation.
        /// </summary>
        public void InterproceduralRuleV3179(SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax node, List<ExpressionSyntax>? arguments, AnalysisResults results, bool isProperty = false, string? methodKindStr = null)
        {
            if (arguments is null || arguments.Count == 0)
            {
                return;
            }

            // The virtual values are computed at this call node, so the argument's count reflects
            // the state just before the call.
            VirtualValuesContainer virtualValuesContainer = VirtualValuesFinder.Create(model, visitInfo.ParentContainer, node, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken).GetVirtualValuesContainer(node);

            int currentIndex = 0;
            foreach (ExpressionSyntax argument in arguments)
            {
                // The position is 1-based and is incremented before any continue. The third
                // argument is reported as 3 even if the first two were skipped.
                currentIndex++;

                // Only the first reference-typed annotated value of the argument is examined.
                var referencedAnnotatedValue = VirtualValuesUtils.
                                GetAnnotatedValuesFromArgument(model, virtualValuesContainer, node, argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken).
                                OfType<ReferenceVirtualValue>().
                                FirstOrDefault();
                if (referencedAnnotatedValue == null)
                    continue;
                
                VariableAnnotation<UtilizationEventType>? emptyCollectionExceptionHappens =
                    referencedAnnotatedValue.FindAnnotation<UtilizationEventType>(UtilizationEventType.EmptyCollectionException, argument);
                
                if (emptyCollectionExceptionHappens is null)
                    continue;
                
                ReferenceVirtualValue? argumentVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, virtualValuesContainer, argument);
                // The annotation alone does not trigger a warning; the argument's own count must
                // still allow zero.
                if (IsCollectionPotentiallyEmpty(argumentVirtualValue, out uint level) is not true)
                    continue;
                
                if (TargetNodes.Any(target => SyntaxNodeUtils.AreNodesTheSameVariable(model, target, argument, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways)))
                {
                    continue;
                }
                
                // siteStack links the argument to the site inside the callee where the exception
                // would happen, so the report shows the whole path.
                IEnumerable<SourceFilePosition> siteStack = AnalysisResults.GetPositionsOfNodes(argument, emptyCollectionExceptionHappens);
                
                // Non-invocation sites produce no warning, and the argument is not added to
                // TargetNodes.
                if (emptyCollectionExceptionHappens.Site is InvocationExpressionSyntax invocation)
                {
                    string invokingMethodName = invocation.GetMethodName();
                    if (isProperty)
                    {
                        // Property messages omit the method kind and argument position, since the
                        // value comes from the right-hand side of an assignment.
                        results.AppendError(this, siteStack, 
                                            message: string.Format(AnalyzerResources.V3179MessageInterproceduralProperty, invokingMethodName),
                                            verboseMessage: string.Format(AnalyzerResources.V3179MessageInterproceduralPropertyVerbose, invokingMethodName, argument.GetNormalizedText()), 
                                            verbMsgFormatString: AnalyzerResources.V3179MessageInterproceduralPropertyVerbose, level: level);
                    }
                    else
                    {
                        results.AppendError(this, siteStack, 
                                            message: string.Format(AnalyzerResources.V3179MessageInterprocedural, invokingMethodName, methodKindStr!, SyntaxNodeUtils.GetIndexNumberAsString(currentIndex)), 
                                            verboseMessage: string.Format(AnalyzerResources.V3179MessageInterproceduralVerbose, invokingMethodName, methodKindStr!, SyntaxNodeUtils.GetIndexNumberAsString(currentIndex), argument.GetNormalizedText()), 
                                            verbMsgFormatString: AnalyzerResources.V3179MessageInterproceduralVerbose, level: level);
                    }
                    // Recording the argument keeps a later call in the same method from reporting
                    // this collection again.
                    TargetNodes.Add(argument);
                }
            }
        }
        /// <summary>
        /// A single range of exactly [0,0] returns true with level 1. Otherwise a range starting at
        /// 0 with a precise upper bound returns true with level 3, unless the value carries
        /// HasBeenReset. For example, [0,5] gives true with level 3, and [1,5] gives false.
        /// </summary>
        public static bool IsCollectionPotentiallyEmpty(ReferenceVirtualValue? collectionVirtualValue, out uint level)
        {
            level = 3;
            
            List<IntegerRange> ranges = collectionVirtualValue.Count.GetRanges();
            if (ranges.Count == 1 && ranges[0].Low == 0 && ranges[0].High == 0)
            {
                level = 1;
                return true;
            }
            foreach (var range in ranges)
            {
                // A count that is known to include zero counts only when the value has no
                // HasBeenReset origin annotation.
                if (range.Low == 0 && range.IsHighPrecise && !collectionVirtualValue.ContainsAnnotation(OriginType.HasBeenReset))
                    return true;
            }

            return false;
        }
    }
}
