/*
 * Finds the parameters of a method or constructor that its code never reads. Both public overloads
 * put their syntax roots in an array (the body, plus the initializer for a constructor) and hand
 * it to the private worker. The worker first returns null for members it declines to check, then
 * searches every root's identifiers for each parameter in turn, under a cancellation and time
 * check.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public static class UnusedParameterRulesUtils
    {
        /// <summary>
        /// The parameters of a constructor that neither its body nor its initializer reads.
        /// </summary>
        public static List<ParameterSyntax> GetUnusedParametrsOrNull(SyntaxNode body, List<ParameterSyntax> parameters,
                                                                     List<AttributeSyntax> attributes, SemanticModelAdapter model,
                                                                     VisitInfo visitInfo, ConstructorInitializerSyntax initializer)
        {
            // A constructor search has no cancellation and no time limit. Because the initializer
            // is searched too, x in ": base(x)" counts as read.
            return GetUnusedParametrsOrNull(new[] { body, initializer }, parameters, attributes, model, null, int.MaxValue);
        }

        /// <summary>
        /// The parameters that the body never reads. Null means the member is not checked: it has
        /// no body, a body that only throws, or attributes (which may bind its signature), or the
        /// search passed its time limit or was cancelled.
        /// </summary>
        public static List<ParameterSyntax> GetUnusedParametrsOrNull(SyntaxNode body, List<ParameterSyntax> parameters,
                                                                     List<AttributeSyntax> attributes, SemanticModelAdapter model,
                                                                     VisitInfo visitInfo, CancellationToken? cancellationToken,
                                                                     int timeLimitMs)
        {
            return GetUnusedParametrsOrNull(new[] { body }, parameters, attributes, model, cancellationToken, timeLimitMs);
        }

        private static List<ParameterSyntax> GetUnusedParametrsOrNull(SyntaxNode[] bodies, List<ParameterSyntax> parameters,
                                                                      List<AttributeSyntax> attributes, SemanticModelAdapter model,
                                                                      CancellationToken? cancellationToken, int timeLimitMs)
        {
            // Only the first root must exist; a null initializer is dropped by the Where filter in
            // the search.
            if (bodies[0] == null || parameters == null)
                return null;
            if (attributes != null && attributes.Count != 0)
                return null;
            // Only a braced body is tested here, and its single statement must be the throw.
            if (bodies[0] is BlockSyntax { Statements: { Count: 1 } statements } && statements[0] is ThrowStatementSyntax)
                return null;

            var stopwatch = Stopwatch.StartNew();
            var unused = new List<ParameterSyntax>();
            foreach (var parameter in parameters)
            {
                // The check runs before each parameter, so one parameter's search always runs to
                // its end. Past the limit no partial list is returned, only null.
                if (cancellationToken?.IsCancellationRequested == true || stopwatch.ElapsedMilliseconds > timeLimitMs)
                    return null;

                var name = parameter.Identifier.ValueText;
                var symbol = model.GetSymbol(parameter);
                // A name match is not enough when the parameter has a symbol. For a parameter
                // count and the body "this.count = 1", the identifier count binds to the field, so
                // the symbols differ and count is unused. Without a parameter symbol, any
                // identifier with the same text counts as a read.
                bool isUsed = bodies.Where(b => b != null)
                                    .SelectMany(b => b.DescendantNodes())
                                    .OfType<IdentifierNameSyntax>()
                                    .Any(identifier => identifier.Identifier.ValueText == name
                                                    && (symbol == null || SymbolEqualityComparer.Default.Equals(model.GetSymbol(identifier), symbol)));
                if (!isUsed)
                    unused.Add(parameter);
            }

            // An empty list means every parameter is read; it is distinct from null, which means
            // the member was not checked.
            return unused;
        }
    }
}
