/*
 * Reports calls whose non-void result is thrown away when most other calls to the same method use
 * it. VisitCompilationUnit clears both per-unit caches and, for each ReturnValueKind, computes the
 * share of discarded results among the callers that CallersFindingUtils returns. VisitBlock
 * records the outermost method, property, constructor or destructor body and its statement count
 * until that node has been visited. VisitInvocationExpression filters a call by body size, name,
 * that per-kind share and nearby discarded calls, then computes and caches a per-method
 * used/discarded ratio to decide whether to report. MethodReturnValueIsUsed classifies each call
 * as used (true), discarded (false) or undecided (null), memoized per invocation node.
 */
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Rules.RulesUtils;
using Microsoft.CodeAnalysis.CSharp;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V3201CSharpRule : ISingleErrorCodeRule, IVisitInvocationExpressionRule,
    IVisitCompilationUnitRule, IVisitBlockRule
{
    public const string errorCode = "V3201";

    /// <summary>
    /// Outermost function body being visited, or null. VisitInvocationExpression never reports
    /// while it is null, and it also affects how returns and lambdas are judged in
    /// MethodReturnValueIsUsed_Internal.
    /// </summary>
    private SyntaxNode? _rootBlock;
    /// <summary>
    /// Compared by equality against lowercased parts from GetNameParts, not as substrings; any
    /// match suppresses the call.
    /// </summary>
    private readonly string[] _ignoreIfMethodNameContainsThese = { "configure", "add", "update", "set",
        "resolve", "pop", "remove", "append", "execute", "invoke", "insert",
        "test", "read", "next", "move", "trigger", "dequeue", "on",
        "throws", "handle", "open", "accept", "register", "visit", "expect",
        "apply" };
    private readonly string[] _ignoreIfReceiverNameContainsThese = { "reader" };
    private readonly SyntaxKind[] _commentTrivias = { SyntaxKind.SingleLineCommentTrivia,
        SyntaxKind.MultiLineCommentTrivia,
        SyntaxKind.SingleLineDocumentationCommentTrivia,
        SyntaxKind.MultiLineDocumentationCommentTrivia };

    /// <summary>
    /// Per-method verdict, true meaning a discarded call is reported. It is filled at most once per
    /// method per compilation unit.
    /// </summary>
    private Dictionary<IMethodSymbol, bool> _returnValueIsNeedUse = new ();
    /// <summary>
    /// Memo per call node holding the tri-state result and its three flags, so both
    /// MethodReturnValueIsUsed overloads give the same out values for a node.
    /// </summary>
    private Dictionary<InvocationExpressionSyntax, (bool? res, bool hasAwait, bool hasComment, bool hasRefOrOut)> _callerReturnValueIsUsed = new ();

    /// <summary>
    /// Discarded fraction per kind, rounded to two places; 0 when too few calls were counted.
    /// </summary>
    private Dictionary<ReturnValueKind, float> _unusedRatioForFile = new ();
    /// <summary>
    /// -1 while no function body is recorded, which lets the body-size check in
    /// VisitInvocationExpression pass.
    /// </summary>
    private int _numOfStatementsInFuncBlock = -1;

    /// <summary>
    /// A method is reported only if at most 10% of its counted calls discard the result.
    /// </summary>
    private const float MAX_RATIO_OF_UNUSED_RETURN_FOR_METHOD = 0.1f;
    private const int NEAR_RADIUS_IN_LINES = 30;
    /// <summary>
    /// A kind whose results are discarded in more than 30% of counted calls is never reported.
    /// </summary>
    private const float MAX_RATIO_OF_UNUSED_RETURN_FOR_RETURN_KIND = 0.3f;
    /// <summary>
    /// Calls in bodies with at most this many statements are skipped.
    /// </summary>
    private const int MIN_NUM_OF_STATEMENTS_IN_FUNC_BLOCK = 5;

    public string ErrorCode => errorCode;
    public uint Level => 3;
    public uint CWEId => 0;
    public AnalyzerType AnalyzerType => AnalyzerType.CS;

    public void VisitBlock(SemanticModelAdapter model, VisitInfo visitInfo, BlockSyntax node, AnalysisResults results)
    {
        // Nested blocks are ignored, so only the outermost body is recorded until the reset runs.
        if (_rootBlock is not null)
            return;

        if (node.Parent is MethodDeclarationSyntax or PropertyDeclarationSyntax
            or ConstructorDeclarationSyntax or DestructorDeclarationSyntax)
        {
            _rootBlock = node;
            // Every descendant statement is counted, nested blocks included, so a body holding
            // only if (x) { a(); b(); } counts 4: the if, its block and the two calls.
            _numOfStatementsInFuncBlock = node.DescendantNodes().OfType<StatementSyntax>().Count();

            // Clearing both fields here lets the next function body be recorded and keeps the size
            // check from carrying over to code outside this body.
            visitInfo.AfterNodeVisit += (_, _) =>
            {
                _rootBlock = null;
                _numOfStatementsInFuncBlock = -1;
            };
        }
    }

    public void VisitCompilationUnit(SemanticModelAdapter model, VisitInfo visitInfo, CompilationUnitSyntax node, AnalysisResults results)
    {
        // Both caches are keyed by syntax nodes and symbols of one compilation unit, so they are
        // emptied when a new unit starts.
        _callerReturnValueIsUsed.Clear();
        _returnValueIsNeedUse.Clear();

        _unusedRatioForFile = CalculateGlobalUnusedRatio(model, null, MAX_RATIO_OF_UNUSED_RETURN_FOR_RETURN_KIND);
    }

    /// <summary>
    /// Counts used and discarded calls per return kind, skipping void methods and undecided calls,
    /// and returns each kind's rounded discarded fraction.
    /// </summary>
    private Dictionary<ReturnValueKind, float> CalculateGlobalUnusedRatio(SemanticModelAdapter model, SyntaxNode? declarationNode, float targetRatio)
    {
        var res = new Dictionary<ReturnValueKind, float>();
        var methodsCallers = CallersFindingUtils.GetFilteredCallers(model, SymbolKind.Method, declarationNode);
        var used = new Dictionary<ReturnValueKind, float>();
        var notUsed = new Dictionary<ReturnValueKind, float>();

        // Every kind is seeded with 0 so the increments below, and the lookups at
        // _unusedRatioForFile in VisitInvocationExpression, always find their key.
        var allKinds = Enum.GetValues(typeof(ReturnValueKind)).Cast<ReturnValueKind>();
        foreach (var kind in allKinds)
        {
            used.Add(kind, 0);
            notUsed.Add(kind, 0);
        }

        foreach (var kv in methodsCallers)
        {
            var symbol = kv.Key as IMethodSymbol;
            if (symbol!.ReturnsVoid)
                continue;

            if (DefineReturnType(symbol, out var returnValueKind, out var isTask) == null)
                continue;

            foreach (var callerReference in kv.Value)
            {
                if (callerReference.GetSyntax() is not InvocationExpressionSyntax callerInvocation)
                    continue;

                // The simple-task flag is set only for a plain, non-generic Task result.
                var isUsed = MethodReturnValueIsUsed(callerInvocation, model, isTask && returnValueKind == ReturnValueKind.Task, out var hasAwait);
                // A discarded Task<T> that is not awaited counts as Task rather than as T's kind:
                // an unawaited Task<int> goes to Task, an awaited one whose value is dropped goes
                // to Number.
                var kind = isUsed is false && isTask && !hasAwait
                    ? ReturnValueKind.Task
                    : returnValueKind;

                if (isUsed is false) 
                    notUsed[kind]++;
                else if (isUsed.GetValueOrDefault())
                    used[kind]++;
            }
        }

        foreach (var kind in allKinds)
        {
            var total = notUsed[kind] + used[kind];
            // With targetRatio 0.3, three calls give 0.9 and the kind gets 0; four calls give 1.2,
            // so the ratio is computed, e.g. 1 discarded of 4 gives 0.25.
            if (total * targetRatio < 1)
                res[kind] = 0.0f;
            else
                res[kind] = total > 0
                    ? (float)Math.Round(notUsed[kind] / total, 2)
                    : -1;
        }

        return res;
    }

    /// <summary>
    /// Unwraps a one-argument generic Task result to its argument and classifies that type; a plain
    /// Task yields the Task kind.
    /// </summary>
    private ITypeSymbol? DefineReturnType(IMethodSymbol methodSymbol, out ReturnValueKind returnValueKind, out bool isTask)
    {
        isTask = false;

        ReturnValueKind GetReturnValueKind(ITypeSymbol returnType)
        {
            var specialType = returnType.SpecialType;
            if (returnType.TypeKind is TypeKind.Delegate)
                return ReturnValueKind.Delegate;

            if (returnType.TypeKind is TypeKind.Enum)
                return ReturnValueKind.Enum;

            // Object, char, string and bool are tested before this flag, so string is classified
            // String and not Number.
            var baseReturnType = returnType.IsBaseType() || returnType.FullName() == typeof(string).FullName;
            if (specialType is SpecialType.System_Object)
                return ReturnValueKind.Object;
            if (specialType is SpecialType.System_Char)
                return ReturnValueKind.Char;
            if (specialType is SpecialType.System_String)
                return ReturnValueKind.String;
            if (specialType is SpecialType.System_Boolean)
                return ReturnValueKind.Boolean;
            if (baseReturnType)
                return ReturnValueKind.Number;
            if (returnType.TypeKind is TypeKind.Interface)
                return ReturnValueKind.Interface;
            // A user-defined class or struct has SpecialType.None and becomes ComplexType, while a
            // class or struct the compiler gives a special type, such as System.DateTime, becomes
            // SpecialComplexType.
            if (returnType.TypeKind is TypeKind.Class or TypeKind.Struct or TypeKind.Array)
            {
                if (specialType is SpecialType.None)
                    return ReturnValueKind.ComplexType;

                return ReturnValueKind.SpecialComplexType;
            }

            return ReturnValueKind.Other;
        }

        var returnType = methodSymbol.ReturnType;
        // A prefix match on full names, so the type itself or any base whose name starts with
        // Task's full name counts, generic Task<T> included.
        if (returnType.GetAllBaseTypesAndSelf().Any(t => t.FullName().StartsWith(typeof(Task).FullName!)))
        {
            isTask = true;

            // Task<string> continues with string, giving String with isTask true.
            if (returnType is INamedTypeSymbol { IsGenericType: true, TypeArguments.Length: 1 } namedReturnType)
                returnType = namedReturnType.TypeArguments[0];
            else
            {
                returnValueKind = ReturnValueKind.Task;
                return returnType;
            }
        }

        returnValueKind = GetReturnValueKind(returnType);
        return returnType;
    }

    public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
    {
        // Bodies of 0 to 5 statements are skipped; -1, meaning no body recorded, passes.
        if (_numOfStatementsInFuncBlock >= 0 && _numOfStatementsInFuncBlock <= MIN_NUM_OF_STATEMENTS_IN_FUNC_BLOCK)
            return;

        // Only ordinary methods and delegate invocations are checked; constructors, operators,
        // accessors and local functions are excluded.
        if (!model.TryGetSymbol<IMethodSymbol>(node, out var methodSymbol) || methodSymbol.ReturnsVoid ||
            methodSymbol.MethodKind != MethodKind.Ordinary && methodSymbol.MethodKind != MethodKind.DelegateInvoke)
            return;

        var methodNameParts = methodSymbol.Name.GetNameParts().Select(part => part.ToLower()).ToList();
        var receiverNameParts = methodSymbol.ReceiverType != null ? methodSymbol.ReceiverType.Name.GetNameParts() : [];
        receiverNameParts = receiverNameParts.Select(part => part.ToLower()).ToList();
        if (_ignoreIfMethodNameContainsThese.Any(methodNameParts.Contains) ||
            _ignoreIfReceiverNameContainsThese.Any(receiverNameParts.Contains))
            return;

        if (SyntaxNodeUtils.IsExternalModificationMethod(model, node).GetValueOrDefault() ||
            model.CheckMethodAnnotation(node, annotation => annotation.IsThreadSync))
            return;

        var returnType = DefineReturnType(methodSymbol, out var returnValueKind, out var isTask);
        var returnValueIsUsed = MethodReturnValueIsUsed(node, model,
            returnValueKind == ReturnValueKind.Task, out var hasAwait, out var hasComment, out var hasRefOrOut);
        // Only a definite false proceeds; a comment next to the statement or a ref/out parameter
        // also suppresses reporting.
        if (returnValueIsUsed is not false || hasComment || hasRefOrOut)
            return;

        // Same kind remapping as in CalculateGlobalUnusedRatio, so the lookup below matches how
        // the per-kind share was counted.
        returnValueKind = isTask && !hasAwait ? ReturnValueKind.Task : returnValueKind;

        // A negative entry is also skipped.
        if (_unusedRatioForFile[returnValueKind] < 0 || _unusedRatioForFile[returnValueKind] > MAX_RATIO_OF_UNUSED_RETURN_FOR_RETURN_KIND)
            return;

        // If another call within NEAR_RADIUS_IN_LINES in the same body discards a result of the
        // same kind, discarding is treated as local style and nothing is reported.
        if (_rootBlock is null || GetKindOfNearestMethodReturns(node, model).Contains(returnValueKind))
            return;

        if (!_returnValueIsNeedUse.ContainsKey(methodSymbol))
        {
            var callers = CallersFindingUtils.GetCallers(node, model);
            var methodCalledAndReturnValueWasUsed = 0f;
            var methodCalledAndReturnValueWasNotUsed = 0f;
            foreach (var callerReference in callers)
            {
                if (callerReference.GetSyntax() is not InvocationExpressionSyntax callerInvocation)
                    continue;

                // for methods with identical names but different generics
                if (returnType is INamedTypeSymbol { TypeArguments.Length: > 0 } rTArgs)
                    if (model.GetModelAdapter(callerInvocation)
                            ?.TryGetSymbol<IMethodSymbol>(callerInvocation, out var cMethodSymbol) != true)
                        continue;
                    else
                    {
                        // A caller whose return type has different type arguments, e.g. List<int>
                        // against List<string>, is left out of the tally; a caller whose return
                        // type is not a named type is still counted.
                        var cReturnType = DefineReturnType(cMethodSymbol, out var _, out isTask) as INamedTypeSymbol;
                        if (cReturnType is not null && !rTArgs.TypeArguments.SequenceEqual(cReturnType.TypeArguments))
                            continue;
                    }

                var callerIsUsed = MethodReturnValueIsUsed(callerInvocation, model, returnValueKind == ReturnValueKind.Task, out _);
                if (callerIsUsed is true)
                    methodCalledAndReturnValueWasUsed++;
                else if (callerIsUsed is false)
                {
                    // Any discarded call other than this node or one nested in it ends the check
                    // without caching a verdict, so nothing is reported and the method is
                    // re-examined at its next call.
                    if (!node.Contains(callerInvocation))
                        return;

                    methodCalledAndReturnValueWasNotUsed++;
                }
            }

            // With 9 used and 1 discarded, 1/10 = 0.1 passes and is reported; with 8 and 1, 1/9
            // rounds to 0.11 and is not. With no counted callers, 0/0 is NaN, the comparison fails
            // and false is stored.
            if ((float)Math.Round(methodCalledAndReturnValueWasNotUsed /
                            (methodCalledAndReturnValueWasUsed + methodCalledAndReturnValueWasNotUsed), 2)
                <= MAX_RATIO_OF_UNUSED_RETURN_FOR_METHOD)
                _returnValueIsNeedUse.Add(methodSymbol, true);
            else
                _returnValueIsNeedUse.Add(methodSymbol, false);
        }

        if (_returnValueIsNeedUse[methodSymbol])
        {
            var longMessage = AnalyzerResources.V3201Message;
            var shortMessage = string.Format(AnalyzerResources.V3201MessageVerbose, methodSymbol.Name);
            // For a.M() or a?.M() only the member name is marked; any other call marks its whole
            // target expression.
            results.AppendError(this,
                node.Expression is MemberAccessExpressionSyntax expression ? expression.Name
                    : node.Expression is MemberBindingExpressionSyntax binding ? binding.Name : node.Expression,
                longMessage, shortMessage, verbMsgFormatString: AnalyzerResources.V3201MessageVerbose);
        }
    }

    /// <summary>
    /// Collects the kinds of discarded results from calls in the current body lying within
    /// NEAR_RADIUS_IN_LINES lines before or after the given call.
    /// </summary>
    private HashSet<ReturnValueKind> GetKindOfNearestMethodReturns(InvocationExpressionSyntax node, SemanticModelAdapter model)
    {
        var nearestMethodVariants = new HashSet<ReturnValueKind>();
        // Called only after VisitInvocationExpression has checked that _rootBlock is not null.
        var methodsCallers = CallersFindingUtils.GetFilteredCallers(model, SymbolKind.Method, _rootBlock!).SelectMany(p => p.Value);

        foreach (var callerReference in methodsCallers)
        {
            if (callerReference.GetSyntax() is not InvocationExpressionSyntax callerInvocation)
                continue;

            var lineDist1 = node.GetLineNumber() - callerInvocation.GetEndingLineNumber();
            var lineDist2 = callerInvocation.GetLineNumber() - node.GetEndingLineNumber();
            if (lineDist1 > 0 && lineDist1 <= NEAR_RADIUS_IN_LINES ||
                lineDist2 > 0 && lineDist2 <= NEAR_RADIUS_IN_LINES)
            {
                if (model.TryGetSymbol<IMethodSymbol>(callerInvocation, out var methodSymbol) &&
                    !methodSymbol.ReturnsVoid)
                {
                    DefineReturnType(methodSymbol, out var returnValueKind, out var isTask);
                    var usedReturnValue = MethodReturnValueIsUsed(callerInvocation, model,
                        returnValueKind == ReturnValueKind.Task, out var hasAwait);
                    returnValueKind = isTask && !hasAwait ? ReturnValueKind.Task : returnValueKind;
                    if (usedReturnValue is false)
                        nearestMethodVariants.Add(returnValueKind);
                }
            }
        }

        return nearestMethodVariants;
    }

    /// <summary>
    /// Decides whether two types are in one hierarchy. A type parameter is replaced by its
    /// constraint types, so an unconstrained one never matches, and System.Object is removed so
    /// every pair is not related through it.
    /// </summary>
    private bool IsRelatedTypes(ITypeSymbol typeA, ITypeSymbol typeB)
    {
        // Differing kinds, such as a class and an interface, are never related here.
        if (typeA.TypeKind != typeB.TypeKind)
            return false;

        var typeAcollection = typeA is ITypeParameterSymbol typeAP ? typeAP.ConstraintTypes.ToArray() : [typeA];
        var typeBcollection = typeB is ITypeParameterSymbol typeBP ? typeBP.ConstraintTypes.ToArray() : [typeB];

        foreach (var aType in typeAcollection)
        {
            var natuleSetA = aType.GetAllBaseTypesInterfacesAndSelf().Where(t => t.SpecialType != SpecialType.System_Object);
            foreach (var bType in typeBcollection)
            {
                if (aType == bType)
                    return true;

                if (natuleSetA.Contains(bType))
                    return true;

                var natuleSetB = bType.GetAllBaseTypesInterfacesAndSelf().Where(t => t.SpecialType != SpecialType.System_Object);
                if (natuleSetB.Contains(aType))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Memoized wrapper: the stored answer was computed with whatever returnValueIsSimpleTask the
    /// first call for that node passed.
    /// </summary>
    private bool? MethodReturnValueIsUsed(InvocationExpressionSyntax invocation,
        SemanticModelAdapter model, bool returnValueIsSimpleTask,
        out bool hasAwait, out bool hasComment, out bool hasRefOrOut)
    {
        if (_callerReturnValueIsUsed.TryGetValue(invocation, out var res))
        {
            (hasAwait, hasComment, hasRefOrOut) = (res.hasAwait, res.hasComment, res.hasRefOrOut);
            return res.res;
        }

        var index = MethodReturnValueIsUsed_Internal(invocation, model, returnValueIsSimpleTask, out hasAwait, out hasComment, out hasRefOrOut);
        _callerReturnValueIsUsed.Add(invocation, (index, hasAwait, hasComment, hasRefOrOut));

        return index;
    }

    /// <summary>
    /// Overload for callers needing only hasAwait; it fills the same cache entry with all flags.
    /// </summary>
    private bool? MethodReturnValueIsUsed(InvocationExpressionSyntax invocation,
        SemanticModelAdapter model, bool returnValueIsSimpleTask, out bool hasAwait)
    {
        if (_callerReturnValueIsUsed.TryGetValue(invocation, out var res))
        {
            hasAwait = res.hasAwait;
            return res.res;
        }

        var index = MethodReturnValueIsUsed_Internal(invocation, model, returnValueIsSimpleTask, out hasAwait, out var hasComment, out var hasRefOrOut);
        _callerReturnValueIsUsed.Add(invocation, (index, hasAwait, hasComment, hasRefOrOut));

        return index;
    }

    private bool? MethodReturnValueIsUsed_Internal(InvocationExpressionSyntax methodNode,
        SemanticModelAdapter model, bool returnValueIsSimpleTask, out bool hasAwait, out bool hasComment, out bool hasRefOrOut)
    {
        hasComment = false;
        hasAwait = false;
        hasRefOrOut = false;

        var parent = methodNode.Parent;
        if (!model.TryGetSymbol<IMethodSymbol>(methodNode, out var invokedMethodSymbol))
            return null;

        // Calls inside code marked as unit tests are undecided.
        if (parent.IsInsideUnitTestMarked(model))
            return null;

        // Calls inside assert arguments, or to methods of a type named Check, are undecided.
        if (parent.IsInsideAssertArguments(model) || invokedMethodSymbol.ContainingType.Name == "Check")
            return null;

        // True unless the recorded body belongs to a method returning the same full type name as
        // the called method. When true, a lambda, arrow body or return statement makes the result
        // undecided; when false, return M() counts as used.
        var searchForReturnNull = _rootBlock is null ||
                    !model.TryGetSymbol<IMethodSymbol>(_rootBlock.Parent!, out var nearestMethodReturns)
                    || nearestMethodReturns.ReturnType.FullName() != invokedMethodSymbol.ReturnType.FullName();

        if (methodNode is InvocationExpressionSyntax invocationExpression)
        {
            var exp = invocationExpression.Expression.GetExpression();
            // For x.M()?.N() this is the N call; otherwise the call's direct parent.
            var expOnNull = invocationExpression.Parent is ConditionalAccessExpressionSyntax cNull
                ? cNull.WhenNotNull
                : invocationExpression.Parent;

            // If a neighbouring method returns a type related to this call's result, as in chained
            // builder calls, the result is treated as undecided.
            if (expOnNull is not null &&
                model.TryGetSymbol<IMethodSymbol>(expOnNull, out var nTestSymbol) &&
                IsRelatedTypes(invokedMethodSymbol.ReturnType, nTestSymbol.ReturnType)
                || exp is not null &&
                model.TryGetSymbol<IMethodSymbol>(exp, out var eTestSymbol) &&
                IsRelatedTypes(invokedMethodSymbol.ReturnType, eTestSymbol.ReturnType))
                return null;
        }

        // For a plain Task result, a method that takes a Task or Func<Task> is treated as
        // consuming tasks itself, and its result is left undecided.
        // A ref or out parameter can't be assigned inside the lambda below, so it is set here.
        if (invokedMethodSymbol.Parameters.Any(p => p.RefKind is RefKind.Out or RefKind.Ref))
            hasRefOrOut = true;

        var shouldSkipMethodsToPass = invokedMethodSymbol.Parameters.Any(p =>
        {
            if (returnValueIsSimpleTask)
            {
                var pType = p.Type.FullName();
                // Any parameter type whose full name starts with Task's full name qualifies,
                // Task<T> included.
                if (pType.StartsWith(typeof(Task).FullName!) ||
                    pType == typeof(Func<Task>).FullName)
                    return true;
            }

            return false;
        });
        if (shouldSkipMethodsToPass)
            return null;

        var isConditional = false;
        // Walks up to the nearest statement, deciding from the first ancestor that uses or
        // consumes the value.
        while (parent is not null and not StatementSyntax)
        {
            // The first time a conditional access is met, the walk examines its Expression with
            // the checks below; when it climbs back to that access, the toggle is cleared and the
            // access is passed over.
            if (parent is ConditionalAccessExpressionSyntax conditional)
            {
                if (!isConditional)
                {
                    isConditional = true;
                    parent = conditional.Expression;
                }
                else
                {
                    isConditional = false;
                    parent = parent.Parent;
                    continue;
                }
            }

            if (searchForReturnNull && parent is SimpleLambdaExpressionSyntax)
                return null;

            if (searchForReturnNull && parent is ArrowExpressionClauseSyntax)
                return null;

            // Reached through a member access, as in M().ToString(), so the result feeds another
            // call.
            if (parent is InvocationExpressionSyntax)
                return true;

            // Case-insensitive on the normalized left side: assigning to _ or dummy is undecided,
            // any other assignment is a use.
            if (parent is AssignmentExpressionSyntax assignmentExpression &&
                assignmentExpression.Left.GetNormalizedText().ToLower() is { } assigmentExpressionText)
            {
                if (assigmentExpressionText is "_" or "dummy")
                    return null;

                return true;
            }

            if (parent is VariableDeclaratorSyntax variableDeclarator &&
                variableDeclarator.Identifier.Text.ToLower() is { } variableDeclaratorText)
            {
                if (variableDeclaratorText is "_" or "dummy")
                    return null;

                return true;
            }

            // Awaiting counts as a use only for a plain Task; for Task<T> the walk continues, so a
            // lone await GetAsync(); is still a discarded value.
            if (parent is AwaitExpressionSyntax)
            {
                hasAwait = true;
                if (returnValueIsSimpleTask)
                    return true;
            }

            // Passing the value as an argument, casting it, using it in a binary expression or
            // testing it with is counts as a use.
            if (parent is ArgumentSyntax || parent is CastExpressionSyntax
                or BinaryExpressionSyntax or IsPatternExpressionSyntax)
                return true;

            parent = parent.Parent;
        }

        if (searchForReturnNull && parent is ReturnStatementSyntax)
            return null;

        // The call stands alone as a statement, so its value is discarded; only a nearby comment
        // is still checked.
        if (parent is ExpressionStatementSyntax expressionStatement)
        {
            // The window reaches one line above and one line below the statement.
            var lineOfNode = expressionStatement.GetLineNumber() - 1;
            var endingLineOfNode = expressionStatement.GetEndingLineNumber() + 1;
            // Comments matching //+V or //-V followed by three or four digits are not treated as
            // explanatory comments.
            var isSuppressionRegex = new Regex(@"\/\/[+-]V\d{3,4}", RegexOptions.IgnoreCase);

            // Scans all trivia under the statement's parent, such as the whole enclosing block; a
            // comment starting or ending inside the window counts.
            foreach (var trivia in expressionStatement.Parent!.DescendantTrivia())
            {
                if (_commentTrivias.Contains(Microsoft.CodeAnalysis.CSharp.CSharpExtensions.Kind(trivia)) &&
                    !isSuppressionRegex.IsMatch(trivia.ToFullString()))
                {
                    var triviaLine = trivia.GetLineNumber();
                    if (triviaLine < lineOfNode || triviaLine > endingLineOfNode)
                    {
                        var triviaEndingLine = trivia.GetEndingLineNumber();
                        if (triviaEndingLine < lineOfNode || triviaEndingLine > endingLineOfNode)
                            continue;
                    }

                    hasComment = true;
                    // Still false, but hasComment makes VisitInvocationExpression skip reporting.
                    return false;
                }
            }

            return false;
        }

        // Any other enclosing statement, such as if (M()) or while (M()), consumes the value.
        return true;
    }

    /// <summary>
    /// Return value categories; every member is listed by Enum.GetValues in
    /// CalculateGlobalUnusedRatio, so each one gets a per-kind share.
    /// </summary>
    private enum ReturnValueKind
    {
        Other = 0,
        Number = 1,
        Object = 2,
        String = 3,
        Boolean = 4,
        Interface = 5,
        SpecialComplexType = 6,
        ComplexType = 7,
        Char = 8,
        Enum = 9,
        Delegate = 10,
        Task = 11
    }
}
