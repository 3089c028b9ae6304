/*
 * Exception that carries the syntax node being processed when an inner exception occurred, exposed
 * read-only through Node.
 */
using Microsoft.CodeAnalysis;
using System;

namespace BelraVex.ObmeRix.Analyzer
{
    public sealed class AnalyzerRuleException : Exception
    {
        private readonly SyntaxNode _node;

        public SyntaxNode Node => _node;

        public AnalyzerRuleException(string message, SyntaxNode node, Exception ex)
            : base(message, ex)
        {
            _node = node;
        }
    }
}
