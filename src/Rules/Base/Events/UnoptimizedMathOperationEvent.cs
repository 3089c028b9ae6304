using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    /// <summary>
    /// The name under which the rules and the engine record UnityRulesUtils' math-chain event:
    /// parent is the operation of the chain, node the operand of the non-base type.
    /// </summary>
    public class UnoptimizedMathOperationEvent : UnityRulesUtils.UnoptimizedMathOperationInfo
    {
        public UnoptimizedMathOperationEvent(SyntaxNode parent, SyntaxNode node, float frequency) : base(parent, node, frequency)
        {
        }

        public static void AppendIfNecessary(BinaryExpressionSyntax node, SemanticModelAdapter model, Action append)
        {
            UnityRulesUtils.AppendEventNoOptimizedMathOperationIfNecessary(node, model, append);
        }

        public override IInterproceduralEvent Clone() => CopyStateTo(new UnoptimizedMathOperationEvent(Site, ComplexValNode, LocalEventFrequency));
    }
}
