using System;
using Microsoft.CodeAnalysis;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    /// <summary>
    /// The visit that has ended, passed to the AfterNodeVisit handlers.
    /// </summary>
    public class AfterBlockVisitEventArgs : EventArgs
    {
        public VisitInfo VisitInfo { get; }

        public SemanticModelAdapter Model => VisitInfo.Model;

        public SyntaxNode Node => VisitInfo.Node;

        public AnalysisResults Results => VisitInfo.Results;

        public AfterBlockVisitEventArgs(VisitInfo visitInfo)
        {
            VisitInfo = visitInfo;
        }
    }
}
