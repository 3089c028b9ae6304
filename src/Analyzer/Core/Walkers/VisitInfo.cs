using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    /// <summary>
    /// The record of one node visit: CommonVisit creates it before the rules are called, keeps it in
    /// VisitInfoContainer while the node's subtree is walked, and raises AfterNodeVisit when the
    /// subtree is done.
    /// </summary>
    public class VisitInfo
    {
        public VisitInfoContainer ParentContainer { get; }

        public SemanticModelAdapter Model { get; }

        public SyntaxNode Node { get; }

        public AnalysisResults Results { get; }

        public VirtualValuesContainer VirtualValues { get; set; }

        /// <summary>
        /// The variables declared in the scopes that enclose the node.
        /// </summary>
        public IEnumerable<SyntaxNode> VisibleVariables { get; }

        /// <summary>
        /// Values that rules and the walker keep for this visit, keyed by their owner.
        /// </summary>
        public VisitInfoTag Tag { get; } = new VisitInfoTag();

        public bool VirtualValuesDisabled { get; }

        /// <summary>
        /// Raised once, after the node and its whole subtree have been visited.
        /// </summary>
        public event AfterBlockVisitHandler AfterNodeVisit;

        public VisitInfo(VisitInfoContainer parent, SemanticModelAdapter model, SyntaxNode node, AnalysisResults results,
            bool virtualValuesDisabled, IEnumerable<SyntaxNode>? visibleVariables)
        {
            ParentContainer = parent;
            Model = model;
            Node = node;
            Results = results;
            VirtualValuesDisabled = virtualValuesDisabled;
            VisibleVariables = visibleVariables ?? Enumerable.Empty<SyntaxNode>();
        }

        internal void RaiseAfterNodeVisit(object sender)
        {
            AfterNodeVisit?.Invoke(sender, new AfterBlockVisitEventArgs(this));
        }
    }

    /// <summary>
    /// The visit of an if statement: VirtualValues hold the values of the true branch and
    /// WhenFalseVirtualValues those of the false branch.
    /// </summary>
    public class IfVisitInfo : VisitInfo
    {
        public VirtualValuesContainer WhenFalseVirtualValues { get; set; }

        public IfVisitInfo(VisitInfoContainer parent, SemanticModelAdapter model, SyntaxNode node, AnalysisResults results,
            bool virtualValuesDisabled, IEnumerable<SyntaxNode>? visibleVariables)
            : base(parent, model, node, results, virtualValuesDisabled, visibleVariables)
        {
        }
    }

    /// <summary>
    /// The visit of a switch statement: the containers of each section, and for the sections whose
    /// reachability is known, that reachability in source order.
    /// </summary>
    public class SwitchVisitInfo : VisitInfo
    {
        public Dictionary<Microsoft.CodeAnalysis.CSharp.Syntax.SwitchSectionSyntax, (List<VirtualValuesContainer>, List<VirtualValuesContainer>)> CaseContainers { get; set; }

        public Dictionary<Microsoft.CodeAnalysis.CSharp.Syntax.SwitchSectionSyntax, bool> SectionReachability { get; } = new();

        public SwitchVisitInfo(VisitInfoContainer parent, SemanticModelAdapter model, SyntaxNode node, AnalysisResults results,
            bool virtualValuesDisabled, IEnumerable<SyntaxNode>? visibleVariables)
            : base(parent, model, node, results, virtualValuesDisabled, visibleVariables)
        {
        }
    }

    /// <summary>
    /// The visit of a try statement: a container per catch clause, one for the finally block, and
    /// the container of a sub-block that cannot throw together with the if that encloses it.
    /// </summary>
    public class TryVisitInfo : VisitInfo
    {
        public Dictionary<Microsoft.CodeAnalysis.CSharp.Syntax.CatchClauseSyntax, VirtualValuesContainer> CatchContainers { get; set; }

        public VirtualValuesContainer FinallyContainer { get; set; }

        public VirtualValuesContainer NonThrowingSubBlockContainer { get; set; }

        public Microsoft.CodeAnalysis.CSharp.Syntax.IfStatementSyntax NonThrowingEnclosingIf { get; set; }

        public bool ResetAssignedVarsInFinally { get; }

        public TryVisitInfo(VisitInfoContainer parent, SemanticModelAdapter model, SyntaxNode node, AnalysisResults results,
            bool virtualValuesDisabled, IEnumerable<SyntaxNode>? visibleVariables, bool resetAssignedVarsInFinally)
            : base(parent, model, node, results, virtualValuesDisabled, visibleVariables)
        {
            ResetAssignedVarsInFinally = resetAssignedVarsInFinally;
        }
    }
}
