/*
 * Reports a `new Thread(...)` whose result is stored only in local variables that are never
 * started, returned, passed as an argument or captured in a lambda afterwards. The visitor hook
 * hands each object creation to ApplyRuleV3082. That method checks that the type is Thread and
 * collects the assignment targets with GetAssignsObjects and GetLeftPartsOfAssignment. It then
 * finds the statements that follow with TryGetEnvironmentInfo and trims them with
 * GetAnalysedNodes. IsThreadObjectUsed searches those nodes for a use, and a report is made only
 * when no target shows one.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;


/// <summary>
/// Each instance has its own Level, starting at defaultLevel. ErrorCode and AnalyzerType are fixed.
/// </summary>
public class V3082CSharpRule : ISingleErrorCodeRule, IVisitObjectCreationExpressionRule
{
    public V3082CSharpRule() { }
    private static readonly string ThreadFullName = typeof(System.Threading.Thread).FullName!;
    public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
    public string ErrorCode => errorCode;
    public const string errorCode = "V3082";

    public uint Level => level;
    public uint CWEId => CWE.CWE563;
    const uint defaultLevel = 2;

    /// <summary>
    /// Appends at most one error per creation node, at that node, with the first target's name
    /// formatted into the verbose message.
    /// </summary>
    public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
    {
        bool isError = ApplyRuleV3082(model, node, out string objName);

        if (isError)
        {
            results.AppendError(
                this,
                node,
                AnalyzerResources.V3082Message,
                string.Format(AnalyzerResources.V3082VerboseMessage, objName),
                securityTags: new[] { "SEC-SYNCHRONIZATION" });
        }

    }

    /// <summary>
    /// Returns true only when every collected target is a local and none of them shows a use. Any
    /// non-local target or unresolvable environment returns false at once. Example: `Thread t = new
    /// Thread(W);` with no later `t.Start()` in its block is reported with objName "t".
    /// </summary>
    private bool ApplyRuleV3082(SemanticModelAdapter model, ObjectCreationExpressionSyntax node, out string objName)
    {
        objName = string.Empty;
        //Check creation location
        var createdObject = model.GetTypeSymbol(node);
        // A null type symbol gives a null name, so the comparison fails and nothing is reported.
        if (!Equals(ThreadFullName, createdObject?.FullName()))
        {
            return false;
        }

        //Just means that an object are used as a lambda return value. A lot of false-postives. Yeah.
        if (IsReturnFromLambda(model, node))
        {
            return false;
        }

        //Try to search assigns
        var asigns = GetAssignsObjects(model, node);
        // The list is empty when the creation is neither assigned nor used to initialize a
        // declarator.
        if (asigns.Count == 0)
        {
            //Nowhere to search
            return false;
        }

        // Yields the statements that follow the one holding the creation, inside its nearest
        // enclosing block-like construct.
        if (!TryGetEnvironmentInfo(node, out var creationNodeEnvBlock, out var creationNodeEnvStatements))
        {
            return false;
        }
        //Common part of analysis
        foreach (var lastThreadObjUse in asigns)
        {
            // A field, property or other non-local target may be used outside this method, so the
            // whole creation is left unreported.
            if (!IsLocalVar(model, lastThreadObjUse))
            {
                return false;
            }

            // Resolves the target to its first declaring syntax. A declaring syntax that is not a
            // VariableDeclaratorSyntax becomes null, and TryGetEnvironmentInfo then rejects it.
            var lastUseVariableDeclaration = model.GetSymbol(NormalizeVariable(lastThreadObjUse))?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as VariableDeclaratorSyntax;

            if (!TryGetEnvironmentInfo(lastUseVariableDeclaration, out var lastUseNodeEnvBlock, out var lastUseNodeEnvStatements))
            {
                return false;
            }

            // Example: `Thread t; if (c) { t = new Thread(W); } t.Start();`. The declaration sits
            // in the method block and the creation in the if's block, so the blocks differ.
            // Scanning then starts after `Thread t;` in the outer block, which reaches `t.Start()`
            // without stopping at reassignments.
            bool endInCreationBlock = Equals(lastUseNodeEnvBlock, creationNodeEnvBlock);
            var considerNode = endInCreationBlock ? lastThreadObjUse : lastUseVariableDeclaration;
            var analyzeStatements = endInCreationBlock ? creationNodeEnvStatements : lastUseNodeEnvStatements;
            var analysedNodes = GetAnalysedNodes(model, considerNode, analyzeStatements, endInCreationBlock);

            // A use through any single target is enough to suppress the report.
            if (IsThreadObjectUsed(model, lastThreadObjUse, analysedNodes))
            {
                return false;
            }
        }

        objName = GetObjectName(asigns.First());

        // An empty name also suppresses the report.
        return !string.IsNullOrEmpty(objName);
    }

    /// <summary>
    /// Reduces a target to the node whose symbol names the variable. For member, element or
    /// conditional access it takes the last IdentifierNameSyntax in document order, so `obj.Field`
    /// yields `Field`. Other kinds yield null.
    /// </summary>
    private static SyntaxNode NormalizeVariable(SyntaxNode node)
    {
        if (node == null)
        {
            return null;
        }
        if (node.IsKind(SyntaxKind.IdentifierName) || node.IsKind(SyntaxKind.VariableDeclarator))
        {
            return node;
        }
        if (node.IsKind(SyntaxKind.SimpleMemberAccessExpression) || node.IsKind(SyntaxKind.ElementAccessExpression) || node.IsKind(SyntaxKind.ConditionalAccessExpression))
        {
            var identifiers = node.DescendantNodesAndSelf().OfType<IdentifierNameSyntax>();
            return identifiers.LastOrDefault();
        }
        return null;
    }

    /// <summary>
    /// A declarator is resolved directly. Any other expression first goes through
    /// RetrieveExpression with the ElementAccess option, and a node that is not an expression gives
    /// a null argument. True only for SymbolKind.Local.
    /// </summary>
    private static bool IsLocalVar(SemanticModelAdapter model, SyntaxNode node)
    {
        if (node == null)
        {
            return false;
        }
        var arg = node.IsKind(SyntaxKind.VariableDeclarator) ?
            node :
            (node as ExpressionSyntax)?.RetrieveExpression(WrappingExpressions.ElementAccess);
        var argSmb = model.GetSymbol(arg);
        return argSmb?.Kind == SymbolKind.Local;
    }

    /// <summary>
    /// Only an object creation that is the direct body of a lambda whose symbol returns Thread
    /// counts, as in `() =&gt; new Thread(W)`.
    /// </summary>
    private static bool IsReturnFromLambda(SemanticModelAdapter model, ObjectCreationExpressionSyntax node)
    {
        var lambda = node.Parent as LambdaExpressionSyntax;
        if (lambda == null)
        {
            return false;
        }
        var lambdaSymbol = model.GetSymbol(lambda) as IMethodSymbol;

        return Equals(lambdaSymbol?.ReturnType?.FullName(), ThreadFullName);
    }

    private static List<SyntaxNode> GetAssignsObjects(SemanticModelAdapter model, ObjectCreationExpressionSyntax objCreation)
    {
        var leftAsignStatements = new List<SyntaxNode>();

        // Starts from the nearest enclosing simple assignment. A matching declarator replaces it
        // below.
        var considerBlock = objCreation.UpToKind(SyntaxKind.SimpleAssignmentExpression); //Assignment
        if (objCreation.UpToKind(SyntaxKind.VariableDeclarator) is VariableDeclaratorSyntax variableDeclaration)
        {
            var expectedObjType = model.GetTypeSymbol(objCreation);
            var actualObjType = model.GetTypeSymbol((variableDeclaration.UpToKind(SyntaxKind.VariableDeclaration) as VariableDeclarationSyntax)?.Type);
            // The declarator is used only when the declared type equals the created type. `object
            // o = new Thread(W)` therefore keeps the assignment search.
            if (actualObjType?.EqualsSymbol(expectedObjType) == true)
            {
                considerBlock = variableDeclaration; //We can handle variables like
                /*
                Thread thread = new Thread(new ThreadStart(CodeWork));
                thread = new Thread(secondCodeWork);
                */
            }
        }

        switch (considerBlock?.Kind())
        {
            case SyntaxKind.SimpleAssignmentExpression: // Assigns
                leftAsignStatements.AddRange(GetLeftPartsOfAssignment(considerBlock as AssignmentExpressionSyntax)); //Left parts
                break;
            case SyntaxKind.VariableDeclarator:
                leftAsignStatements.Add(considerBlock); //Variable declaration
                // For `Thread t = a = new Thread(W);` the result is the declarator `t` followed by
                // `a`.
                leftAsignStatements.AddRange(GetLeftPartsOfAssignment((considerBlock as VariableDeclaratorSyntax).Initializer?.Value as AssignmentExpressionSyntax)); //Left parts
                break;
            default:
                break;
        }

        return leftAsignStatements;
    }

    /// <summary>
    /// Climbs to the outermost link of a chained assignment, then walks rightwards collecting each
    /// left side. For `a = b = new Thread(W)`, parsed as `a = (b = ...)`, the result is [a, b]. A
    /// null node gives an empty list.
    /// </summary>
    private static List<SyntaxNode> GetLeftPartsOfAssignment(AssignmentExpressionSyntax node)
    {
        var envAsignStatements = new List<SyntaxNode>();
        if (node != null)
        {
            while (node.Parent.IsKind(SyntaxKind.SimpleAssignmentExpression))
            {
                node = node.Parent as AssignmentExpressionSyntax;
            }

            do
            {
                envAsignStatements.Add(node.Left);
                node = node.Right as AssignmentExpressionSyntax;
            } while (node != null);
        }


        return envAsignStatements;
    }



    private static IEnumerable<SyntaxNode> GetAnalysedNodes(SemanticModelAdapter model, SyntaxNode threadVar, List<StatementSyntax> envStatements, bool considerReassignments)
    {
        // Finds the first return that has no enclosing if statement. It and the statements before
        // it are kept, because later statements cannot run after it.
        var notEmbedded = envStatements.FirstOrDefault(es => es.IsKind(SyntaxKind.ReturnStatement) && es.UpToKind(SyntaxKind.IfStatement) == null);
        // With statements [s0, return t;, s2] the border is 1 and Take(2) keeps s0 and the return.
        // With no such return, Take(Count + 1) keeps everything.
        var leftBorder = notEmbedded == null ? envStatements.Count : envStatements.IndexOf(notEmbedded);
        var analyzedStatements = envStatements.Take(leftBorder + 1);
        // True only when the variable lives in the creation's block. Scanning then stops before
        // the first top-level statement that assigns to the same variable, since later uses refer
        // to another object.
        if (considerReassignments)
        {
            var firstReassignment = analyzedStatements
                .OfType<ExpressionStatementSyntax>()
                .Where(ess => ess.Expression.IsKind(SyntaxKind.SimpleAssignmentExpression))
                .Select(ess => ess.Expression as AssignmentExpressionSyntax)
                .FirstOrDefault(assign => SyntaxNodeUtils.AreNodesTheSameVariable(model, threadVar, assign.Left, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true));
            if (firstReassignment != null)
            {
                analyzedStatements = analyzedStatements.TakeWhile(es => !es.Contains(firstReassignment));
            }
        }

        // Flattens the kept statements into every node they contain, so nested uses are found too.
        return analyzedStatements.SelectMany(statement => statement.DescendantNodesAndSelf());
    }

    /// <summary>
    /// Picks the nearest enclosing switch section, block, if, for, while, do or try. It takes that
    /// construct's statements: only the then-branch for if, the single body for loops, and only the
    /// try block for try.
    /// </summary>
    private static bool TryGetEnvironmentInfo(SyntaxNode node, out SyntaxNode environmentBlock, out List<StatementSyntax> environmentStatements)
    {
        environmentBlock = null;
        environmentStatements = new List<StatementSyntax>();

        if (node == null)
        {
            return false;
        }

        environmentBlock = node.UpToKind(
                SyntaxKind.SwitchSection,
                SyntaxKind.Block,
                SyntaxKind.IfStatement,
                SyntaxKind.ForStatement,
                SyntaxKind.WhileStatement,
                SyntaxKind.DoStatement,
                SyntaxKind.TryStatement);

        if (environmentBlock == null)
        {
            return false;
        }

        if (environmentBlock.IsKind(SyntaxKind.Block))
        {
            environmentStatements.AddRange((environmentBlock as BlockSyntax).Statements);
        }
        else if (environmentBlock.IsKind(SyntaxKind.SwitchSection))
        {
            environmentStatements.AddRange((environmentBlock as SwitchSectionSyntax).Statements);
        }
        else if (environmentBlock.IsKind(SyntaxKind.IfStatement))
        {
            environmentStatements.Add((environmentBlock as IfStatementSyntax).Statement);
        }
        else if (environmentBlock.IsKind(SyntaxKind.ForStatement))
        {
            environmentStatements.Add((environmentBlock as ForStatementSyntax).Statement);
        }
        else if (environmentBlock.IsKind(SyntaxKind.WhileStatement))
        {
            environmentStatements.Add((environmentBlock as WhileStatementSyntax).Statement);
        }
        else if (environmentBlock.IsKind(SyntaxKind.DoStatement))
        {
            environmentStatements.Add((environmentBlock as DoStatementSyntax).Statement);
        }
        else if (environmentBlock.IsKind(SyntaxKind.TryStatement))
        {
            environmentStatements.AddRange((environmentBlock as TryStatementSyntax).Block.Statements);
        }
        else
        {
            return false;
        }


        // Keeps only the statements after the one containing the node. Block [s0, s1(node), s2,
        // s3] gives [s2, s3]. If no listed statement contains the node, the list ends up empty but
        // the method still returns true.
        environmentStatements = environmentStatements
            .SkipWhile(dn => !dn.Contains(node))
            .Skip(1)
            .ToList();

        return true;
    }

    /// <summary>
    /// A declarator or identifier gives its plain name. An element access gives its normalized
    /// text, such as `threads[0]`. Any other kind gives an empty string.
    /// </summary>
    private static string GetObjectName(SyntaxNode node)
    {
        var returnValue = string.Empty;
        if (node.IsKind(SyntaxKind.VariableDeclarator))
        {
            returnValue = (node as VariableDeclaratorSyntax).Identifier.ValueText;
        }
        else if (node.IsKind(SyntaxKind.IdentifierName))
        {
            returnValue = (node as IdentifierNameSyntax).Identifier.ValueText;
        }
        else if (node.IsKind(SyntaxKind.ElementAccessExpression))
        {
            returnValue = node.GetNormalizedText();
        }
        return returnValue;
    }


    private static bool IsThreadObjectUsed(SemanticModelAdapter model, SyntaxNode threadVar, IEnumerable<SyntaxNode> analyzedNodesSegment)
    {
        var returnNodes = analyzedNodesSegment.OfType<ReturnStatementSyntax>();
        var argumentNodes = analyzedNodesSegment.OfType<ArgumentSyntax>();
        var memAccessNodes = analyzedNodesSegment.OfType<MemberAccessExpressionSyntax>();
        var condAccessNodes = analyzedNodesSegment.OfType<ConditionalAccessExpressionSyntax>();
        var identifierNodes = analyzedNodesSegment.OfType<IdentifierNameSyntax>();

        // For an array-element target, IsArrayUsed returning null (undecidable) or true both count
        // as a use.
        if (threadVar.IsKind(SyntaxKind.ElementAccessExpression))
        {
            // Handling a big cut of cases with only an array element reassignment in a function body. Some sort of indeterminacy.
            if (IsArrayUsed(model, threadVar as ElementAccessExpressionSyntax) != false)
            {
                return true;
            }
            // We can't handle element reassignment (due to analysedNodesSegment creation specifics)
        }

        // The checks run in order and the first true one short-circuits.
        if (IsReturnThreadObj(model, threadVar, returnNodes) ||
            IsThreadObjStart(model, threadVar, memAccessNodes) ||
            IsThreadObjStart(model, threadVar, condAccessNodes) ||
            IsThreadObjIsArg(model, threadVar, argumentNodes) ||
            IsClosedObject(model, threadVar, identifierNodes))
        {
            return true;
        }

        return false;
    }

    private static bool IsReturnThreadObj(SemanticModelAdapter model, SyntaxNode threadNode, IEnumerable<ReturnStatementSyntax> returnNodes)
    {
        return returnNodes.Any(p => SyntaxNodeUtils.AreNodesTheSameVariable(model, p.Expression, threadNode, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true));
    }

    private static bool IsThreadObjIsArg(SemanticModelAdapter model, SyntaxNode threadNode, IEnumerable<ArgumentSyntax> args)
    {
        // Only arguments that start after the target count, so uses before it are ignored.
        return args.Any(p => SyntaxNodeUtils.AreNodesTheSameVariable(model, p.Expression, threadNode, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true) && threadNode.SpanStart < p.SpanStart);
    }

    /// <summary>
    /// Matches `t.Start` or `t.UnsafeStart` after the target by member name only. A method group
    /// such as `t.Start` without a call also counts.
    /// </summary>
    private static bool IsThreadObjStart(SemanticModelAdapter model, SyntaxNode threadNode, IEnumerable<MemberAccessExpressionSyntax> memAccessNodes)
    {
        return memAccessNodes.Any(p => SyntaxNodeUtils.AreNodesTheSameVariable(model, p.Expression, threadNode, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true) &&
                                        (p.Name is IdentifierNameSyntax name && (Equals(name.Identifier.ValueText, ThreadStartName) || Equals(name.Identifier.ValueText, ThreadUnsafeStartName))) &&
                                        threadNode.SpanStart < p.SpanStart);
    }

    /// <summary>
    /// The conditional-access form of the same check, `t?.Start()`, reads the name from the
    /// MemberBindingExpressionSyntax returned by GetExpression.
    /// </summary>
    private static bool IsThreadObjStart(SemanticModelAdapter model, SyntaxNode threadNode, IEnumerable<ConditionalAccessExpressionSyntax> condAccessNodes)
    {

        return condAccessNodes.Any(p => SyntaxNodeUtils.AreNodesTheSameVariable(model, p.Expression, threadNode, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true) &&
                                        (p.GetExpression() is MemberBindingExpressionSyntax memberBinding && (Equals(memberBinding.Name.Identifier.ValueText, ThreadStartName) || Equals(memberBinding.Name.Identifier.ValueText, ThreadUnsafeStartName))) &&
                                        threadNode.SpanStart < p.SpanStart);
    }

    /// <summary>
    /// Unlike the other checks, this one has no position test. Any identifier of the same variable
    /// that data-flow analysis reports as captured counts, wherever it appears in the analyzed
    /// nodes.
    /// </summary>
    private static bool IsClosedObject(SemanticModelAdapter model, SyntaxNode threadNode, IEnumerable<IdentifierNameSyntax> identifiers)
    {
        //We need absolute certainty of there being an identifier and object used within a lambda expression

        return identifiers.Where(identifier => SyntaxNodeUtils.AreNodesTheSameVariable(model, threadNode, identifier, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true)).Any(identifier =>
        {
            var dataFlow = model.AnalyzeDataFlow(identifier);
            if (dataFlow == null)
            {
                return true; // better to false negative, than to false positive
            }

            return dataFlow.Captured.Any(varSmb => varSmb.EqualsSymbol(model.GetSymbol(identifier)));
        });
    }

    /// <summary>
    /// Compared as plain identifier text, not resolved to Thread's methods.
    /// </summary>
    const string ThreadStartName = "Start";
    const string ThreadUnsafeStartName = "UnsafeStart";
    /// <summary>
    /// Returns null when the array is not a plain identifier or the containing member has no block
    /// body, such as an expression-bodied member. Otherwise it scans every identifier in the whole
    /// body. Example: `threads[0] = new Thread(W); Run(threads);` finds a later `threads` and
    /// returns true.
    /// </summary>
    private static bool? IsArrayUsed(SemanticModelAdapter model, ElementAccessExpressionSyntax node)
    {
        if (!(node.Expression is IdentifierNameSyntax arrName))
        {
            return null;
        }
        if (!(node.GetContainingMemberBodyOrNull() is BlockSyntax topBlock)) //Top block cuz  all statements should be used before method invoc.
        {
            return null;
        }
        var identifiers = topBlock.DescendantNodes().OfType<IdentifierNameSyntax>().ToList();
        int nodeIndex = identifiers.IndexOf(arrName);

        return identifiers.Any(p => SyntaxNodeUtils.AreNodesTheSameVariable(model, p, arrName, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true) && identifiers.IndexOf(p) > nodeIndex); //If the same arr object, used by another identifier. All conditions are possible in terms of order.
    }

    /// <summary>
    /// Backs Level and starts at 2 through defaultLevel.
    /// </summary>
    private uint level = defaultLevel;
}
