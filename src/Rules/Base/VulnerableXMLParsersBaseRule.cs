/*
 * Reports XML parsing where a parser object is in a state that the subclass's
 * `IsXmlReaderStateVulnerable` judges dangerous and the data it parses carries a taint annotation.
 * There are two paths. `VisitInvocationExpression` handles calls whose method annotation says
 * which expression is the parser and which argument is the XML source. `ApplyRuleInterprocedural`
 * handles non-annotated calls, object creations and assignments: it uses virtual values and
 * `TaintRoom` substitution to find a parser argument and a tainted argument. Both reporting paths
 * that involve a parser consult `_methodNodeToReadersSymbols`, so a reader symbol is reported at
 * most once per enclosing function for the lifetime of this rule instance. Message wording depends
 * on whether nodes are plain variables and whether parser and data share an argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.CommonTypes;

using BelraVex.ObmeRix.Analyzer;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;

using Enums = EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Rules.Base
{
    /// <summary>
    /// Abstract base for XML-parser taint rules. Subclasses supply the severity, CWE and SAST
    /// identifiers, the acronym used in messages, the utilization event type checked on arguments
    /// in the second interprocedural pass, and the predicate that decides whether a set of reader
    /// state annotations is vulnerable.
    /// </summary>
    public abstract class VulnerableXMLParsersBaseRule : ISASTRuleInfo, IVisitInvocationExpressionRule, IVisitObjectCreationExpressionRule,
                                                         IVisitImplicitObjectCreationExpressionRule, IVisitAssignmentExpressionRule
    {
        /// <summary>
        /// EVBENOR-Studio severity [1..3] (the higher - the more serious).
        /// </summary>
        public abstract uint Level { get; }

        /// <summary>
        /// Acronym to refer to specific type of vulnerable xml parser
        /// </summary>
        protected abstract string VulnerabilityAcronymForMessage { get; }

        /// <summary>
        /// Event type that we will look for in xml parser.
        /// </summary>
        protected abstract UtilizationEventType VulnerableXMLParserType { get; }

        /// <summary>
        /// Rule's error code
        /// </summary>
        public abstract string ErrorCode { get; }

        /// <summary>
        /// CWE Id for vulnerability
        /// </summary>
        public abstract uint CWEId { get; }

        /// <summary>
        /// List of corresponding SAST IDs
        /// </summary>
        public abstract IEnumerable<string> SASTIds { get; }

        /// <summary>
        /// Check whether xml reader is in vulnerable state
        /// </summary>
        /// <param name="model"></param>
        /// <param name="xmlReaderStateInfo"></param>
        /// <returns></returns>
        protected abstract bool IsXmlReaderStateVulnerable(SemanticModelAdapter model, IEnumerable<XmlReaderStateAnnotation> xmlReaderStateInfo);

        /// <summary>
        /// Type of rule
        /// </summary>
        public Enums.AnalyzerType AnalyzerType => Enums.AnalyzerType.CSharp;

        // Holds method nodes and unique symbols for xmlReaders, that are object creation expressions or variable declaration statement
        // This is to prevent coping with interprocedural duplication.
        private readonly IDictionary<SyntaxNode, HashSet<ISymbol>> _methodNodeToReadersSymbols =
            new Dictionary<SyntaxNode, HashSet<ISymbol>>();

        #region IVisitInvocationExpressionRule

        /// <summary>
        /// Explicit `new T(...)` expressions share the same handling as implicit `new(...)` through
        /// `ProcessObjectCreationExpression`.
        /// </summary>
        public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node,
                                                  AnalysisResults results)
        {
            ProcessObjectCreationExpression(model, visitInfo, node, results);
        }

        /// <summary>
        /// Creation expressions have no method annotation to consult here, so they always go
        /// through the interprocedural path, which inspects their constructor arguments.
        /// </summary>
        private void ProcessObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, BaseObjectCreationExpressionSyntax node,
                                                     AnalysisResults results)
        {
            // Code marked as unit test is ignored, so no warnings are produced inside such tests.
            if (node.IsInsideUnitTestMarked(model))
            {
                return;
            }

            this.ApplyRuleInterprocedural(node, model, visitInfo, results);
        }

        /// <summary>
        /// Target-typed `new(...)` is routed through the same helper, since both syntax kinds
        /// derive from `BaseObjectCreationExpressionSyntax`.
        /// </summary>
        public void VisitImplicitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ImplicitObjectCreationExpressionSyntax node,
                                                          AnalysisResults results)
        {
            ProcessObjectCreationExpression(model, visitInfo, node, results);
        }

        /// <summary>
        /// Assignments are analysed interprocedurally, like calls to methods without annotations;
        /// the argument list comes from `GetArgumentExpressions` on the assignment node.
        /// </summary>
        public void VisitAssignmentExpression(SemanticModelAdapter model, VisitInfo visitInfo, AssignmentExpressionSyntax node,
                                              AnalysisResults results)
        {
            if (node.IsInsideUnitTestMarked(model))
            {
                return;
            }

            this.ApplyRuleInterprocedural(node, model, visitInfo, results);
        }


        /// <summary>
        /// Entry point for method calls. A call to an annotated method is checked directly from its
        /// annotation; any other call is delegated to `ApplyRuleInterprocedural`.
        /// </summary>
        public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node,
                                              AnalysisResults results)
        {
            if (node.IsInsideUnitTestMarked(model))
            {
                return;
            }

            // `skipImportanceCheck: true` asks for the annotation regardless of the importance
            // filtering that the lookup might otherwise apply.
            CSharpMethodAnnotation? annotation = model.GetMethodAnnotation(node,
                skipImportanceCheck: true);

            // Invocation of non-annotated method
            if (annotation == null)
            {
                // No annotation means this rule cannot tell which argument is the parser, so the
                // argument-by-argument interprocedural search is used instead.
                ApplyRuleInterprocedural(node, model, visitInfo, results);
                return;
            }

            // Argument expressions are taken in syntax order; `TryGetXmlSourceArgumentIndex`
            // returns a position that is used directly as an index into this array.
            ExpressionSyntax[] arguments = node.ArgumentList.Arguments.Select(static arg => arg.Expression).ToArray();

            // Deconstruct method call
            // Find xml parser expression, and expression that may be tainted
            ExpressionSyntax? exprToParse = null;
            ExpressionSyntax? parser = null;

            // The receiver itself is the parser, as in `reader.Load(source)`. In that case the XML
            // source is either a flagged argument or, when there are no arguments, the receiver's
            // own content.
            if (annotation.CallerIsXMLParser)
            {
                parser = node.GetCaller();
                var args = node.ArgumentList.Arguments;

                // With no arguments, the parser and the document are the same expression.
                // `GetMessages` relies on this reference equality to choose its "same node"
                // wording.
                if (args.Count == 0)
                {
                    exprToParse = parser;
                }
                else if (TryGetXmlSourceArgumentIndex(annotation, out int targetIndex) && arguments.Length > targetIndex)
                {
                    // The length check guards against annotations that describe more parameters
                    // than the call actually passes. If the check fails, `exprToParse` stays null
                    // and nothing is reported.
                    exprToParse = arguments[targetIndex];
                }
            }
            else if (TryGetXmlSourceArgumentIndex(annotation, out int targetArgumentIndex) && arguments.Length > targetArgumentIndex)
            {
                // For a non-receiver parser, such as a static helper, the flagged argument serves
                // as both parser and source. Its virtual value is checked for both vulnerable
                // state and taint.
                exprToParse = arguments[targetArgumentIndex];
                parser = arguments[targetArgumentIndex];
            }

            // Rule check: Does the parser have vulnerable state and the parsed document is infected?
            if (exprToParse != null && parser != null
                                    && this.IsXmlReaderStateVulnerable(parser, model, visitInfo, out XmlReaderStateAnnotation[] xmlReaderStateAnnotations)
                                    && TryGetTaintAnnotation(exprToParse, model, visitInfo, out TaintAnnotation taintAnnotation))
            {
                // Evaluation is short-circuited: the taint lookup runs only after the reader state
                // is found vulnerable. The taint annotation's `Site` becomes the infection source
                // shown in the report.
                this.ReportError(results, model, visitInfo, node, parser, exprToParse, taintAnnotation.Site, xmlReaderStateAnnotations);
            }
        }

        /// <summary>
        /// Makes two passes over the call's arguments. The first pass looks for one argument
        /// annotated as an XML parser and one argument whose interprocedural substitution yields a
        /// taint annotation. If both are found and the parser's state is vulnerable, a full report
        /// is made. The second pass reports every other argument that delivers taint to a
        /// `VulnerableXMLParserType` use inside the callee.
        /// </summary>
        private void ApplyRuleInterprocedural(
            ExpressionSyntax invocation,
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            AnalysisResults results)
        {
            List<ExpressionSyntax> arguments = invocation.GetArgumentExpressions(model);
            // A call or creation with no arguments cannot pass a parser or tainted data into a
            // callee, so it is skipped.
            if (arguments.Count == 0)
                return;

            // One virtual-values container is built per analysed expression and reused for every
            // argument in both passes.
            var container = VirtualValuesFinder
                           .Create(model, visitInfo.ParentContainer, invocation, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                           .GetVirtualValuesContainer(invocation);

            // The indices stay 0 and the nodes stay null until the first pass finds a match. They
            // are read only after both `annotationAboutParsing` and `xmlToProcessNode` have been
            // set.
            int xmlParserExprIndex = 0;
            int xmlToProcessExprIndex = 0;
            ExpressionSyntax? xmlParserExprExpr = null;
            SyntaxNode? xmlToProcessNode = null;
            ExpressionSyntax? xmlToProcessExpr = null;
            SyntaxNode? xmlParserNode = null;
            VariableAnnotation<UtilizationEventType>? annotationAboutParsing = null;

            // Holds at most the single index reported by the first pass, so that the second pass
            // does not report the same argument twice.
            var argumentIndicesWithStateAnnotations = new HashSet<int>();

            for (int i = 0; i < arguments.Count; i++)
            {
                // Once both a parser argument and a tainted source node are known, the remaining
                // arguments are not needed for the first pass.
                if (annotationAboutParsing != null && xmlToProcessNode != null)
                {
                    break;
                }

                ExpressionSyntax arg = arguments[i];
                if (annotationAboutParsing == null)
                {
                    // Only the first reference value among the argument's annotated values is
                    // checked for the XML-parser annotation.
                    ReferenceVirtualValue? returnValue = VirtualValuesUtils.GetAnnotatedValuesFromArgument(model, container, invocation, arg, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
                                                           .OfType<ReferenceVirtualValue>()
                                                           .FirstOrDefault();

                    // The first argument carrying an `XMLParser` annotation is taken as the
                    // parser, and later arguments are not checked for it.
                    annotationAboutParsing = returnValue?.FindAnnotation(UtilizationEventType.XMLParser);

                    if (annotationAboutParsing != null)
                    {
                        xmlParserExprExpr = arg;
                        xmlParserExprIndex = i;
                    }
                }

                if (xmlToProcessNode == null)
                {
                    UtilizationEventType utilizationEventType = UtilizationEventType.XMLSourceToParse;
                    // If this same argument was just found to be the parser, substitution is asked
                    // about its parser use rather than its use as a source. For example, a reader
                    // passed as argument 0 is checked as `XMLParser`, while a string passed as
                    // argument 1 is checked as `XMLSourceToParse`.
                    if (arg == xmlParserExprExpr)
                    {
                        utilizationEventType = UtilizationEventType.XMLParser;
                    }
                    // On success, `Item1` supplies the annotations of the substituted value and
                    // `Item2.Site` is kept as the utilization node shown in the report.
                    if (TaintRoom.TrySubstituteInterproceduralTaintInfo(invocation,
                            arg,
                            utilizationEventType,
                            model,
                            visitInfo,
                            container,
                            out var substitutedValue))
                    {
                        // Recorded even if no suitable taint annotation follows. In that case
                        // `xmlToProcessNode` stays null, so a later argument can overwrite this
                        // value.
                        xmlToProcessExpr = arg;
                        foreach (TaintAnnotation taintAnnotation in substitutedValue.Item1?.Annotations?.OfType<TaintAnnotation>() ?? Enumerable.Empty<TaintAnnotation>())
                        {
                            if (!IsTaintAnnotationSuitable(taintAnnotation))
                                continue;
                            xmlToProcessNode = taintAnnotation.Site;
                            xmlParserNode = substitutedValue.Item2.Site;
                            xmlToProcessExprIndex = i;
                            // Only the first suitable taint annotation of an argument is used for
                            // the report.
                            break;
                        }
                    }
                }
            }

            // `xmlParserExprExpr` is non-null here because it is assigned in the same step that
            // sets `annotationAboutParsing`. The parser's state annotations collected here are
            // also passed on to appear in the report.
            if (annotationAboutParsing != null && xmlToProcessNode != null && IsXmlReaderStateVulnerable(xmlParserExprExpr!, model, visitInfo,  out var xmlReaderStateAnnotations))
            {
                argumentIndicesWithStateAnnotations.Add(xmlToProcessExprIndex);
                ReportErrorInterproc(results, model, visitInfo, xmlReaderStateAnnotations, invocation, xmlParserExprExpr!, xmlParserExprIndex, xmlToProcessExpr!,
                                     xmlToProcessExprIndex, xmlToProcessNode, xmlParserNode!);
            }

            for (int i = 0; i < arguments.Count; i++)
            {
                // Skips the argument already covered by the full parser-and-taint report, so it is
                // not reported again as taint-only.
                if (argumentIndicesWithStateAnnotations.Contains(i))
                    continue;
                ExpressionSyntax arg = arguments[i];
                // Unlike the first pass, every argument is tested against the subclass's
                // `VulnerableXMLParserType`. This finds tainted data flowing into a vulnerable
                // parser use inside the callee even when no parser argument was found.
                if (TaintRoom.TrySubstituteInterproceduralTaintInfo(invocation,
                        arg,
                        VulnerableXMLParserType,
                        model,
                        visitInfo,
                        container,
                        out var substitutedValue))
                {
                    xmlToProcessExpr = arg;
                    foreach (TaintAnnotation taintAnnotation in substitutedValue.Item1?.Annotations?.OfType<TaintAnnotation>() ?? Enumerable.Empty<TaintAnnotation>())
                    {
                        if (!IsTaintAnnotationSuitable(taintAnnotation))
                            continue;
                        xmlToProcessNode = taintAnnotation.Site;
                        xmlParserNode = substitutedValue.Item2.Site;
                        xmlToProcessExprIndex = i;
                        // When `TaintRoom` decides that a warning based on this parameter may be
                        // reduced, the next taint annotation of the same argument is tried
                        // instead.
                        if (TaintRoom.IsParamBasedWarnMayBeReduced(xmlToProcessNode, invocation, model, results))
                        {
                            continue;
                        }
                        if (xmlToProcessNode != null)
                        {
                            ReportErrorInterproc(results, model, invocation, xmlToProcessExpr, xmlToProcessExprIndex, xmlToProcessNode, xmlParserNode!, visitInfo);
                            // At most one taint-only report is made per argument.
                            break;
                        }
                    }
                }
            }
        }

        #endregion

        #region protected

        // Finds the argument that holds the XML source to parse;
        // Yields index of argument to be checked

        internal static bool TryGetXmlSourceArgumentIndex(CSharpMethodAnnotation annotation, out int targetIndex)
        {
            // Returns the first parameter flagged `XMLSourceToParse`. For example, flags `[false,
            // true, true]` give index 1; no flagged parameter leaves `-1` and the method returns
            // false.
            targetIndex = -1;
            int length = annotation.Arguments.Count;
            for (int i = 0; i < length; i++)
            {
                if (annotation.Arguments[i].XMLSourceToParse)
                {
                    targetIndex = i;
                    break;
                }
            }

            return targetIndex != -1;
        }

        // Check whether the xml reader behind the expression is in vulnerable state.
        private bool IsXmlReaderStateVulnerable(ExpressionSyntax exprToCheck, SemanticModelAdapter model, VisitInfo visitInfo, out XmlReaderStateAnnotation[] xmlReaderStateAnnotations)
        {
            // The `true` flag is passed through to `GetReferenceVirtualValue` unchanged. The
            // collected state annotations are returned to callers so that their originating nodes
            // can be shown in the report.
            var xmlReaderVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, exprToCheck, true);
            xmlReaderStateAnnotations = xmlReaderVirtualValue.GetXmlReaderStateAnnotations().ToArray();
            return IsXmlReaderStateVulnerable(model, xmlReaderStateAnnotations);
        }

        /// <summary>
        /// Resolves the expression's virtual value and returns its first suitable taint annotation,
        /// or null with false when there is none.
        /// </summary>
        private static bool TryGetTaintAnnotation(ExpressionSyntax exprToCheck, SemanticModelAdapter model, VisitInfo visitInfo, out TaintAnnotation? taintAnnotation)
        {
            var value = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, exprToCheck, true);
            return IsValueInfected(value, out taintAnnotation);
        }

        /// <summary>
        /// The single filter applied to every taint annotation in this class. Currently any
        /// non-null annotation is accepted.
        /// </summary>
        private static bool IsTaintAnnotationSuitable(TaintAnnotation? taintAnnotation)
        {
            return taintAnnotation != null;
        }


        /// <summary>
        /// Scans the value's annotations in order, and the first taint annotation passing
        /// `IsTaintAnnotationSuitable` wins. This is also the predicate used to find the expression
        /// that infected a reader.
        /// </summary>
        private static bool IsValueInfected(ReferenceVirtualValue value, out TaintAnnotation? taintAnnotation)
        {
            foreach (TaintAnnotation taintAnnotation1 in value
                                                        .Annotations
                                                        .OfType<TaintAnnotation>())
            {
                if (!IsTaintAnnotationSuitable(taintAnnotation1))
                    continue;
                taintAnnotation = taintAnnotation1;
                return true;
            }

            // The out value is null whenever the result is false, so callers must check the return
            // value before using it.
            taintAnnotation = null!;
            return false;
        }

        /// <summary>
        /// Taint-only report from the second interprocedural pass. It does no per-function
        /// deduplication and takes no reader state into account; it only points at the call, the
        /// use inside the callee and the source of the taint.
        /// </summary>
        private void ReportErrorInterproc(AnalysisResults results,
                                          SemanticModelAdapter model,
                                          ExpressionSyntax invocation,
                                          ExpressionSyntax taintedDataArg,
                                          int taintedDataArgIndex,
                                          SyntaxNode infectionSource,
                                          SyntaxNode utilizationSite,
                                          VisitInfo visitInfo)
        {
            // The severity is computed by `TaintRoom` from the infection source, starting from the
            // subclass's `Level`.
            uint level = TaintRoom.GetWarningLevel(model, infectionSource: infectionSource, Level,
                visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

            // The positions are listed in a fixed order: the analysed expression, then the
            // utilization site, then the infection source.
            IEnumerable<SourceFilePosition> nodePositions = new SyntaxNode[] { invocation, utilizationSite, infectionSource }
                                                           .Select(static p => p.GetPosition());

            var msgInfo = this.GetMessagesInterproc(invocation, model, taintedDataArg, taintedDataArgIndex);

            results.AppendError(
                this,
                positions: nodePositions,
                message: msgInfo.Message,
                verboseMessage: msgInfo.VerboseMessage,
                level: level,
                cweId: (uint?)this.CWEId,
                verbMsgFormatString: msgInfo.VerboseMessageFormat
            );
        }

        /// <summary>
        /// Full interprocedural report for a call that passes a vulnerable parser together with
        /// tainted data. It adds the reader's state-setting nodes and, if one is found, the
        /// expression that infected the reader.
        /// </summary>
        private void ReportErrorInterproc(AnalysisResults results, SemanticModelAdapter model, VisitInfo visitInfo,  XmlReaderStateAnnotation[] xmlReaderStateAnnotations, ExpressionSyntax invocation, ExpressionSyntax xmlParserArg, int xmlParserArgIndex, ExpressionSyntax taintedDataArg, int taintedDataArgIndex,  SyntaxNode infectionSource, SyntaxNode utilizationSite)
        {
            // If an xml reader has already been reported in this function - don't report interprocedurally in order to
            // avoid duplication
            if (CheckReaderAlreadyReportedInFunction(model, xmlParserArg) != false)
            {
                // Reached both when the reader symbol was already recorded for this function
                // (true) and when the symbol or its enclosing function could not be resolved
                // (null), because the test is `!= false`.
                return;
            }
            uint level = TaintRoom.GetWarningLevel(model, infectionSource: infectionSource, Level, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

            // The boolean result is ignored; when no infector is found, `xmlReaderInfector` is
            // null and the messages and navigation list simply leave it out.
            TryGetXmlReaderInfector(xmlParserArg, model, visitInfo, out var xmlReaderInfector);

            var nodesToNavigate = GetNodesToNavigate(invocation, infectionSource, xmlReaderInfector,
                xmlReaderStateAnnotations,
                utilizationSite);

            var msgInfo = this.GetMessagesInterproc(invocation, model, xmlParserArg, xmlParserArgIndex, taintedDataArg, taintedDataArgIndex, xmlReaderInfector);

            results.AppendError(
                this,
                nodes: nodesToNavigate,
                message: msgInfo.Message,
                verboseMessage: msgInfo.VerboseMessage,
                level: level,
                cweId: (uint?)this.CWEId,
                verbMsgFormatString: msgInfo.VerboseMessageFormat
            );
        }

        /// <summary>
        /// Report for a directly annotated call. It uses the same deduplication and severity steps
        /// as the full interprocedural report, but there is no separate utilization site inside a
        /// callee.
        /// </summary>
        private void ReportError(AnalysisResults results, SemanticModelAdapter model, VisitInfo visitInfo, ExpressionSyntax mainNode,
                                 ExpressionSyntax xmlParserNode, ExpressionSyntax taintedExpr, SyntaxNode infectionSource, XmlReaderStateAnnotation[] xmlReaderStateAnnotations)
        {
            // If an xml reader has already been reported in this function - don't report interprocedurally in order to
            // avoid duplication
            if (CheckReaderAlreadyReportedInFunction(model, xmlParserNode) != false)
            {
                return;
            }
            uint level = TaintRoom.GetWarningLevel(model, infectionSource: infectionSource, Level, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken);

            TryGetXmlReaderInfector(xmlParserNode, model, visitInfo, out var xmlReaderInfector);

            var nodesToNavigate = GetNodesToNavigate(mainNode, infectionSource, xmlReaderInfector, xmlReaderStateAnnotations);

            // The tuple holds the short message, the detailed message and the format string used
            // for the detailed message.
            var (message, verboseMessage, verboseMessageFormat) = this.GetMessages(xmlParserNode, taintedExpr, xmlReaderInfector);

            results.AppendError(
                this,
                nodes: nodesToNavigate,
                message: message,
                verboseMessage: verboseMessage,
                level: level,
                cweId: (uint?)this.CWEId,
                verboseMessageFormat
            );
        }

        /// <summary>
        /// Builds the navigation chain in this order: the main node, the utilization site if given,
        /// the origins of explicitly set reader state, the reader infector if any, and finally the
        /// infection source. For example, a direct call with two explicit settings and no infector
        /// yields four nodes.
        /// </summary>
        private static IEnumerable<SyntaxNode> GetNodesToNavigate(SyntaxNode mainNode, SyntaxNode infectionSource, SyntaxNode? xmlReaderInfector, XmlReaderStateAnnotation[] xmlReaderStateAnnotations, SyntaxNode? utilizationSite = null)
        {
            List<SyntaxNode> nodes = new() { mainNode };
            if (utilizationSite != null)
            {
                nodes.Add(utilizationSite);
            }
            // Only state annotations marked `IsExplicitlySet` contribute nodes; all other state
            // annotations are omitted from navigation.
            nodes.AddRange(xmlReaderStateAnnotations
                               .Where(static ann => ann.IsExplicitlySet)
                               .Select(static ann => (SyntaxNode)ann.OriginatingNode)
            );

            if (xmlReaderInfector != null)
            {
                nodes.Add(xmlReaderInfector);
            }

            nodes.Add(infectionSource);

            return nodes;
        }

        /// <summary>
        /// For an XML reader symbol, checks whether it has already been reported in the current function.
        /// Never hides more unique warnings. Hides if it detects multiple fields in the same constructor (even in different CFGs).
        /// </summary>
        /// <returns>returns null if doesn't know</returns>
        private bool? CheckReaderAlreadyReportedInFunction(SemanticModelAdapter model, ExpressionSyntax xmlReaderNode)
        {
            // Deduplication is keyed by symbol, so without a symbol (for example, a non-symbolic
            // expression) the method reports "unknown".
            ISymbol? readerSymbol = model.GetSymbol(xmlReaderNode);

            if (readerSymbol == null)
            {
                return null;
            }

            // Walks up from the reader expression to the nearest enclosing lambda, anonymous
            // function, local function, accessor or member declaration. That node serves as the
            // "function" key in the dictionary.
            SyntaxNode? methodLikeNode = xmlReaderNode.Parent;
            while (methodLikeNode != null
                &&  methodLikeNode is not (
                          LambdaExpressionSyntax
                       or MemberDeclarationSyntax
                       or LocalFunctionStatementSyntax
                       or AnonymousFunctionExpressionSyntax
                       or AccessorDeclarationSyntax
                   )
            )
            {
                methodLikeNode = methodLikeNode.Parent;
            }

            // An expression with no such ancestor has no function key, so null ("unknown") is
            // returned.
            if (methodLikeNode == null)
            {
                return null;
            }
            if (_methodNodeToReadersSymbols.TryGetValue(methodLikeNode, out var readersSymbols))
            {
                // `HashSet.Add` returns false for a symbol already present, so this returns true
                // for a repeat. A first occurrence is recorded as a side effect and returns false.
                return !readersSymbols.Add(readerSymbol);
            }
            // The set uses `SymbolEqualityComparer.Default` so that different `ISymbol` instances
            // for the same reader compare equal. The first reader seen in a function is registered
            // here.
            _methodNodeToReadersSymbols.Add(methodLikeNode,
            new HashSet<ISymbol>(SymbolEqualityComparer.Default){readerSymbol});
            return false;
        }

        private static bool TryGetXmlReaderInfector(ExpressionSyntax xmlReader, SemanticModelAdapter model, VisitInfo visitInfo, out ExpressionSyntax? xmlReaderInfector)
        {
            xmlReaderInfector = null;
            // The `true` flag is passed through to `GetReferenceVirtualValue` unchanged. The
            // infector is looked for in the expression that produced the reader value.
            var xmlReaderVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, xmlReader, true);

            // Climbs parent virtual values until one is tied to a contract expression, that is,
            // the assignment or declaration that gave the reader its value.
            while (xmlReaderVirtualValue != null && xmlReaderVirtualValue.ContractExpression == null)
            {
                xmlReaderVirtualValue = xmlReaderVirtualValue.Parent as ReferenceVirtualValue;
            }

            // For `r = Create(src)` the right-hand side `Create(src)` is taken, and for `var r =
            // Create(src)` the initializer value is taken. Any other contract kind gives null and
            // no infector.
            ExpressionSyntax? expr =
                xmlReaderVirtualValue?.ContractExpression switch
                {
                    AssignmentExpressionSyntax assignment    => assignment.Right,
                    VariableDeclaratorSyntax  variableDecl   => variableDecl.Initializer!.Value,
                    _                                        => null
                } ;

            if (expr == null)
                return false;

            // Delegates to `TaintRoom`, which uses `IsValueInfected` as its test for whether a
            // value within the expression is tainted.
            return TaintRoom.TryGetInfectorFromExpression(model, visitInfo.ParentContainer, expr, static value => IsValueInfected(value, out _), out xmlReaderInfector);
        }

        /// <summary>
        /// The short message always uses only the acronym. The detailed message and its format are
        /// filled only when the parser expression is a plain variable; otherwise both stay empty.
        /// </summary>
        private (string message, string verboseMessage, string verboseMessageFormat) GetMessages(
            ExpressionSyntax xmlParserNode, SyntaxNode taintedExpr, ExpressionSyntax? xmlReaderInfector)
        {
            string verboseMessage = string.Empty;
            string verboseMessageFormat = string.Empty;

            string message = string.Format(
                AnalyzerResources.VulnerableXMLParsersMsg,
                this.VulnerabilityAcronymForMessage
            );

            if (xmlParserNode.IsNodeAVariable())
            {
                // Reference equality holds when the parser and the parsed data were taken as the
                // same expression, either a receiver called with no arguments or the single
                // flagged argument of a non-receiver parser.
                if (xmlParserNode == taintedExpr)
                {
                    // If the expression that infected the reader is known, it is named in the
                    // message. The wording depends on whether the infector is a variable or a
                    // general expression.
                    if (xmlReaderInfector != null)
                    {
                        verboseMessageFormat = xmlReaderInfector.IsNodeAVariable()
                            ? AnalyzerResources.VulnerableXMLParsersMsgVerboseSeparateTaintVar
                            : AnalyzerResources.VulnerableXMLParsersMsgVerboseSeparateTaintExpr;

                        verboseMessage = string.Format(
                            verboseMessageFormat,
                            this.VulnerabilityAcronymForMessage,
                            xmlParserNode.GetNormalizedText(),
                            xmlReaderInfector.GetNormalizedText()
                        );
                    }
                    else
                    {
                        verboseMessageFormat = AnalyzerResources.VulnerableXMLParsersMsgVerbose;

                        verboseMessage = string.Format(
                            verboseMessageFormat,
                            this.VulnerabilityAcronymForMessage,
                            xmlParserNode.GetNormalizedText()
                        );
                    }
                }
                else
                {
                    // The parser and the data are different expressions, so both are named. The
                    // wording depends on whether the tainted expression is a variable.
                    verboseMessageFormat = taintedExpr.IsNodeAVariable()
                        ? AnalyzerResources.VulnerableXMLParsersMsgVerboseSeparateTaintVar
                        : AnalyzerResources.VulnerableXMLParsersMsgVerboseSeparateTaintExpr;

                    verboseMessage = string.Format(
                        verboseMessageFormat,
                        this.VulnerabilityAcronymForMessage,
                        xmlParserNode.GetNormalizedText(),
                        taintedExpr.GetNormalizedText()
                    );
                }
            }

            return (message, verboseMessage, verboseMessageFormat);
        }

        /// <summary>
        /// Builds the messages for a taint-only interprocedural report. A property assignment
        /// produces property-specific wording that names the tainted data. Every other case names a
        /// constructor or method and the argument position, counted from 1.
        /// </summary>
        private MessageInfo GetMessagesInterproc(ExpressionSyntax interprocInvocation, SemanticModelAdapter model, ExpressionSyntax taintedData, int taintedDataIndex)
        {
            string verbose = string.Empty;
            string message = string.Empty;
            string verboseMessageFormat = string.Empty;
            if (interprocInvocation is AssignmentExpressionSyntax assignment)
            {
                // Assignments to fields, locals or unresolved targets are not properties, so they
                // fall through to the argument-position wording below.
                if (model.GetSymbol(assignment.Left)?.Kind == SymbolKind.Property)
                {
                    verbose = string.Format(
                        AnalyzerResources.VulnerableXMLParsersMsgInterprocOnlyTaintProp,
                        this.VulnerabilityAcronymForMessage);

                    verboseMessageFormat = assignment.Right.IsNodeAVariable()
                        ? AnalyzerResources.VulnerableXMLParsersMsgInterprocOnlyTaintPropVerbVar
                        : AnalyzerResources.VulnerableXMLParsersMsgInterprocOnlyTaintPropVerb;

                    message = string.Format(
                        verboseMessageFormat,
                        this.VulnerabilityAcronymForMessage,
                        taintedData.GetNormalizedText());

                    return new MessageInfo(verbose, message, verboseMessageFormat);
                }
            }

            // Only an explicit `ObjectCreationExpressionSyntax` maps to "constructor"; implicit
            // `new()`, non-property assignments and everything else map to "method".
            string methodType = interprocInvocation switch
            {
                ObjectCreationExpressionSyntax => "constructor",
                InvocationExpressionSyntax => "method",
                _ => "method"
            };

            // The zero-based index is converted to a one-based position before formatting. For
            // example, index 0 is passed as 1 to `GetIndexNumberAsString`.
            string indexString = (taintedDataIndex + 1).GetIndexNumberAsString();

            verbose = string.Format(
                AnalyzerResources.VulnerableXMLParsersMsgInterprocOnlyTaint,
                this.VulnerabilityAcronymForMessage,
                methodType,
                indexString);

            verboseMessageFormat = AnalyzerResources.VulnerableXMLParsersMsgInterprocOnlyTaintVerb;
            message = string.Format(
                verboseMessageFormat,
                this.VulnerabilityAcronymForMessage,
                methodType,
                indexString,
                taintedData.GetNormalizedText());

            return new MessageInfo(verbose, message, verboseMessageFormat);
        }

        /// <summary>
        /// Builds the messages for a full interprocedural report. There are three cases: property
        /// assignment, parser and data in the same argument, and parser and data in separate
        /// arguments. Detailed wording appears only where the parser expression is a variable, or
        /// where an infector is known in the same-argument case.
        /// </summary>
        private MessageInfo GetMessagesInterproc(ExpressionSyntax interproceduralInvocation, SemanticModelAdapter model, ExpressionSyntax xmlParserExpr, int xmlParserArgIndex, ExpressionSyntax exprToParse, int xmlToProcessArgIndex, ExpressionSyntax? xmlReaderInfector)
        {
            string verbose = string.Empty;
            string message = string.Empty;
            string verboseMessageFormat = string.Empty;

            if (interproceduralInvocation is AssignmentExpressionSyntax assignment)
            {
                if (model.GetSymbol(assignment.Left)?.Kind == SymbolKind.Property)
                {
                    // For property assignments, the first string depends only on the acronym. The
                    // detailed string stays empty unless the parser expression is a variable.
                    verbose = string.Format(
                        AnalyzerResources.VulnerableXMLParsersMsgInterprocProp,
                        this.VulnerabilityAcronymForMessage
                        );

                    if (xmlParserExpr.IsNodeAVariable())
                    {
                        if (xmlReaderInfector != null)
                        {
                            verboseMessageFormat =
                                xmlReaderInfector.IsNodeAVariable()
                                    ? AnalyzerResources.VulnerableXMLParsersMsgInterprocPropVerbTaintVar
                                    : AnalyzerResources.VulnerableXMLParsersMsgInterprocPropVerbTaint;
                            message = string.Format(verboseMessageFormat, this.VulnerabilityAcronymForMessage, xmlParserExpr.GetNormalizedText(), xmlReaderInfector.GetNormalizedText());
                        }
                        else
                        {
                            verboseMessageFormat = AnalyzerResources.VulnerableXMLParsersMsgInterprocPropVerb;
                            message = string.Format(verboseMessageFormat, this.VulnerabilityAcronymForMessage, xmlParserExpr.GetNormalizedText());
                        }
                    }

                    return new MessageInfo(verbose, message, verboseMessageFormat);
                }
            }

            // Both argument positions are converted from zero-based indices to one-based ones. For
            // example, a parser at index 0 and data at index 2 are formatted from 1 and 3.
            string indexArgumentString = (xmlParserArgIndex + 1).GetIndexNumberAsString();
            string exprIndexArgumentString = (xmlToProcessArgIndex + 1).GetIndexNumberAsString();
            // Any `BaseObjectCreationExpressionSyntax`, explicit or implicit, is called a
            // "constructor"; everything else is called a "method".
            string methodType = interproceduralInvocation is BaseObjectCreationExpressionSyntax ? "constructor" : (interproceduralInvocation is InvocationExpressionSyntax ? "method" : "method");
            // Equal indices mean that the single argument passed is both the parser and the
            // tainted data, so only one position is mentioned.
            if (xmlParserArgIndex == xmlToProcessArgIndex)
            {
                // A known infector takes precedence and is named even when the parser argument is
                // not a variable. Otherwise the detailed string is produced only for a variable
                // parser.
                if (xmlReaderInfector != null)
                {
                    verboseMessageFormat = xmlReaderInfector.IsNodeAVariable() ? AnalyzerResources.VulnerableXMLParsersMsgInterprocVerbTaintVar : AnalyzerResources.VulnerableXMLParsersMsgInterprocVerbTaint;
                    message = string.Format(verboseMessageFormat, this.VulnerabilityAcronymForMessage, methodType, xmlParserExpr.GetNormalizedText(), indexArgumentString, xmlReaderInfector.GetNormalizedText());
                }
                else if (xmlParserExpr.IsNodeAVariable())
                {
                    verboseMessageFormat = AnalyzerResources.VulnerableXMLParsersMsgInterprocVerb;
                    message = string.Format(verboseMessageFormat, this.VulnerabilityAcronymForMessage, methodType, xmlParserExpr.GetNormalizedText(), indexArgumentString);
                }

                verbose = string.Format(AnalyzerResources.VulnerableXMLParsersMsgInterproc, this.VulnerabilityAcronymForMessage, methodType, indexArgumentString);
            }
            else
            {
                // With separate arguments, the detailed message names the parser, both positions
                // and the parsed expression, but only when the parser is a variable.
                if (xmlParserExpr.IsNodeAVariable())
                {
                    verboseMessageFormat = AnalyzerResources.VulnerableXMLParsersMsgInterprocSeparateArgsVerb;
                    message = string.Format(verboseMessageFormat, this.VulnerabilityAcronymForMessage, methodType, xmlParserExpr.GetNormalizedText(), indexArgumentString, exprIndexArgumentString, exprToParse.GetNormalizedText());
                }

                verbose = string.Format(AnalyzerResources.VulnerableXMLParsersMsgInterprocSeparateArgs, this.VulnerabilityAcronymForMessage, methodType, indexArgumentString, exprIndexArgumentString);
            }

            return new MessageInfo(verbose, message, verboseMessageFormat);
        }

        #endregion
    }
}
