/*
 * Static helpers for taint analysis. They clear taint from argument values based on an
 * annotation's validation flags, and decide whether a parameter-sourced warning involves a call
 * into an analysed source file. They also re-read interprocedural taint info with caches bypassed,
 * and find which subexpression of a tainted expression carries the taint. Finally, they grade a
 * warning's level by whether its source is a controller action parameter or the entry-point Main.
 * The helpers are independent of each other; the only shared state is three read-only name lists
 * used by the warning-level check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;

namespace BelraVex.ObmeRix.Analyzer.Core.Utils
{
    internal static class TaintRoom
    {
        /// <summary>
        /// Maps each validation flag on the annotation to a SanitizationType bit, OR-ing them into
        /// one value, then applies that value to every referenced variable. It returns true only
        /// when the annotation is non-null, at least one variable is given, and at least one flag
        /// is set. In every other case nothing is mutated and false is returned.
        /// </summary>
        public static bool SanitizeArgumentIfNecessary(
            CSharpMethodArgumentAnnotation? argumentAnnotation,
            IEnumerable<ReferenceVariable> argRefVariables)
        {
            if (argumentAnnotation is not null && argRefVariables.Any())
            {
                var sanitizationTypeFlag = SanitizationType.None;
                if (argumentAnnotation.SQLITaintValidation)
                    sanitizationTypeFlag |= SanitizationType.SQLI;
                if (argumentAnnotation.XSSITaintValidation)
                    sanitizationTypeFlag |= SanitizationType.XSS;
                if (argumentAnnotation.PathTraversalValidation)
                    sanitizationTypeFlag |= SanitizationType.PathTraversal;
                if (argumentAnnotation.SSRFValidation)
                    sanitizationTypeFlag |= SanitizationType.SSRF;
                if (argumentAnnotation.LDAPTaintValidation)
                    sanitizationTypeFlag |= SanitizationType.LDAPI;
                if (argumentAnnotation.OpenRedirectValidation)
                    sanitizationTypeFlag |= SanitizationType.OpenRedirect;
                if (argumentAnnotation.ConfigurationAttackValidation)
                    sanitizationTypeFlag |= SanitizationType.ConfigurationAttack;
                if (argumentAnnotation.UnspecifiedValidation)
                    sanitizationTypeFlag |= SanitizationType.Unspecified;
                if (argumentAnnotation.RegexValidation)
                    sanitizationTypeFlag |= SanitizationType.FormatStringInjection;
                if (argumentAnnotation.InsecureDeserializationValidation)
                    sanitizationTypeFlag |= SanitizationType.InsecureDeserialization;
                if (argumentAnnotation.CommandInjectionValidation)
                    sanitizationTypeFlag |= SanitizationType.CommandInjection;
                if (argumentAnnotation.LogInjectionValidation)
                    sanitizationTypeFlag |= SanitizationType.LogInjection;
                if (argumentAnnotation.XPathInjectionValidation)
                    sanitizationTypeFlag |= SanitizationType.XPathInjection;
                if (argumentAnnotation.NoSQLInjectionValidation)
                    sanitizationTypeFlag |= SanitizationType.NoSQLInjection;
                if (argumentAnnotation.ReDosValidation)
                    sanitizationTypeFlag |= SanitizationType.ReDos;
                if (argumentAnnotation.ZipSlipValidation)
                    sanitizationTypeFlag |= SanitizationType.ZipSlip;

                // With no bits set, no variable is touched and false is returned, so the caller
                // can tell that no sanitization took place.
                if (sanitizationTypeFlag != SanitizationType.None)
                {
                    foreach (var variable in argRefVariables)
                        variable.Value.SanitizeTaintInfo(sanitizationTypeFlag);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when all of these hold: the taint source is a parameter, the call is an
        /// invocation or object creation resolving to an externally accessible method, and that
        /// method is declared in one of the files this analysis run covers.
        /// </summary>
        public static bool IsParamBasedWarnMayBeReduced(
            SyntaxNode infectionSource,
            SyntaxNode interprocInvocation,
            SemanticModelAdapter model,
            AnalysisResults results)
        {
            if (infectionSource is ParameterSyntax &&
                (interprocInvocation is InvocationExpressionSyntax or BaseObjectCreationExpressionSyntax) &&
                model.GetSymbol(interprocInvocation) is IMethodSymbol methodSymbol &&
                TypeUtils.IsMethodExternalyAccessible(methodSymbol))
            {
                // Methods known only from metadata have no declaring syntax, so they yield false.
                if (!methodSymbol.DeclaringSyntaxReferences.IsEmpty)
                {
                    // Only the first declaring reference is checked, so a method split across
                    // several declarations is matched by one file path.
                    var declaringRefsPath = methodSymbol.DeclaringSyntaxReferences[0].SyntaxTree.FilePath;

                    // The path comparison uses the comparer from EnvironmentUtils rather than an
                    // ordinal string match.
                    return results
                        .EnumeratePathsOfAnalysedFiles()
                        .Contains(declaringRefsPath, EnvironmentUtils.OSDependentPathComparer);
                }
            }

            return false;
        }

        /// <summary>
        /// Two-pass lookup. The first pass allows interprocedural caches and only decides whether
        /// the callee's value at this argument site carries a taint annotation. If it does, the
        /// argument value, annotation and callee value are fetched again with the caches ignored,
        /// and those second-pass results are returned.
        /// </summary>
        public static bool TrySubstituteInterproceduralTaintInfo(
            ExpressionSyntax invocation,
            ExpressionSyntax argExpr,
            UtilizationEventType utilizationEventType,
            SemanticModelAdapter model,
            VisitInfo visitInfo,
            VirtualValuesContainer container,
            out (
                ReferenceVirtualValue ArgumentRefVirtValue,
                VariableAnnotation<UtilizationEventType> lastUtilizationAnnotation,
                ReferenceVirtualValue TaintReferenceValueFromCallee
            ) interprocTaintInfo)
        {
            // Takes the first ReferenceVirtualValue among the annotated values of the argument, or
            // null when there is none; the walker's timeout and global cancellation token bounds
            // the work.
            ReferenceVirtualValue? GetArgumentReferenceValue(ExpressionSyntax e, bool ignoreInterproceduralCaches)
                => VirtualValuesUtils
                    .GetAnnotatedValuesFromArgument(
                        model, container, invocation, e, 
                        visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken,
                        ignoreInterproceduralCaches)
                    .OfType<ReferenceVirtualValue>()
                    .FirstOrDefault();

            ReferenceVirtualValue? argValue = GetArgumentReferenceValue(argExpr, false);

            // The annotation is looked up by utilization event type at this specific argument
            // expression; the callee-side value is the one recorded at that site.
            var taintAnnotation = argValue?.FindAnnotation(utilizationEventType, argExpr, typeof(ReferenceVirtualValue));
            ReferenceVirtualValue? refValueFromCallee = taintAnnotation?.ValueAtSite as ReferenceVirtualValue;

            // A missing argument value, annotation or callee value all fall here as well, leaving
            // the out tuple at its default.
            if (refValueFromCallee?.GetTaintAnnotation() == null)
            {
                interprocTaintInfo = default;
                return false;
            }

            argValue = GetArgumentReferenceValue(argExpr, true);
            taintAnnotation = argValue?.FindAnnotation(utilizationEventType, argExpr, typeof(ReferenceVirtualValue));
            refValueFromCallee = taintAnnotation?.ValueAtSite as ReferenceVirtualValue;

            interprocTaintInfo = (argValue!, taintAnnotation!, refValueFromCallee);
            return true;
        }

        /// <summary>
        /// Builds a list of candidate subexpressions according to the shape of the infected
        /// expression, then reports the first candidate whose reference value passes
        /// infectionChecker. Candidate order therefore decides which infector wins. Unhandled
        /// expression shapes produce no candidates and return false with a null infector.
        /// </summary>
        public static bool TryGetInfectorFromExpression(
            SemanticModelAdapter model,
            VisitInfoContainer container,
            ExpressionSyntax infectedExpr,
            Func<ReferenceVirtualValue, bool> infectionChecker,
            out ExpressionSyntax? infector)
        {
            // For each parameter annotation at index i that transfers annotations to the return
            // value or created object, adds argument i; for a params parameter it adds every
            // argument from i on. Example: annotations [no transfer, params transfer] with four
            // arguments add arguments 1, 2 and 3. Arguments are matched by position only.
            void AppendInfectorCandidatesFromArgs(
                IEnumerable<CSharpMethodArgumentAnnotation> paramsAnnotations,
                IReadOnlyList<ArgumentSyntax> args,
                List<ExpressionSyntax> infectorCandidates)
            {
                foreach (var paramToCheck in paramsAnnotations.Select((argAnnotation, index) => (argAnnotation, index)))
                {
                    if (paramToCheck.argAnnotation.AnnotationsTransferToReturnValue ||
                        paramToCheck.argAnnotation.AnnotationTransferToCreatedObject)
                    {
                        if (paramToCheck.argAnnotation.Params)
                        {
                            infectorCandidates.AddRange(args
                                .Where((_, i) => i >= paramToCheck.Item2)
                                .Select(arg => arg.Expression));
                        }
                        else if (paramToCheck.Item2 < args.Count)
                        {
                            var arg = args[paramToCheck.Item2].Expression;
                            infectorCandidates.Add(arg);
                        }
                    }
                }
            }

            infector = null;
            // Parentheses are stripped so that (x) is handled like x.
            infectedExpr = infectedExpr.SkipParenthesize();
            var infectorCandidates = new List<ExpressionSyntax>();

            // Plain references are their own candidate; the checker decides whether they are
            // tainted.
            if (infectedExpr
                is IdentifierNameSyntax
                or MemberAccessExpressionSyntax
                or MemberBindingExpressionSyntax
                or ElementAccessExpressionSyntax)
            {
                infectorCandidates.Add(infectedExpr);
            }
            else if (infectedExpr is InterpolatedStringExpressionSyntax interpolatedStrExpr)
            {
                // Only the interpolation holes are candidates; literal text is ignored. Example:
                // $"a{x}b{y.Z}" yields x and y.Z, in that order.
                var expressions = interpolatedStrExpr.Contents
                    .OfType<InterpolationSyntax>()
                    .Select(interpolationSyntax => interpolationSyntax.Expression);

                infectorCandidates.AddRange(expressions);
            }
            else if (infectedExpr is InvocationExpressionSyntax invocation &&
                model.GetMethodAnnotation(invocation, skipTaintSources: true) is { } annotation)
            {
                // A call whose return value is itself a taint source is treated as the infector.
                if (annotation.ReturnValue.TaintedDataSource)
                {
                    infectorCandidates.Add(infectedExpr);
                }
                else if (annotation.ReturnValue.AnnotationsTransferFromCaller ||
                         annotation.ReturnValue.TaintAnnotationTransferDependsOnCaller)
                {
                    // Only a member-access receiver counts as the caller: s.Trim() yields s, while
                    // a bare Foo() or a conditional access adds nothing.
                    var callerExpr =
                        (invocation.Expression as MemberAccessExpressionSyntax)?.Expression;

                    if (callerExpr is not null)
                        infectorCandidates.Add(callerExpr);
                }
                else if (annotation.ReturnValue.AnnotationsTransferDependsOnAllArgs)
                {
                    // Every argument is a candidate, in source order.
                    infectorCandidates.AddRange(invocation.ArgumentList.Arguments.Select(arg => arg.Expression));
                }
                else
                {
                    AppendInfectorCandidatesFromArgs(annotation.Arguments, invocation.ArgumentList.Arguments, infectorCandidates);
                }
            }
            else if (infectedExpr is BinaryExpressionSyntax binaryExpr && binaryExpr.IsKind(SyntaxKind.CoalesceExpression))
            {
                // For ?? the left operand is searched first, and a match there short-circuits the
                // right; this branch returns directly and skips the candidate loop below.
                return
                    TryGetInfectorFromExpression(model, container, binaryExpr.Left, infectionChecker, out infector) ||
                    TryGetInfectorFromExpression(model, container, binaryExpr.Right, infectionChecker, out infector);
            }
            else if (infectedExpr is BaseObjectCreationExpressionSyntax objectCreation)
            {
                // Only initializer assignments to properties whose annotation transfers to the
                // caller are searched, recursively on the assigned value. An infector found there
                // is added and checked again in the final loop.
                if (objectCreation.Initializer is not null)
                {
                    foreach (var expr in objectCreation.Initializer.Expressions)
                    {
                        if (expr is AssignmentExpressionSyntax assignment &&
                            model.TryGetSymbol<IPropertySymbol>(assignment.Left, out var prop) &&
                            model.GetPropertyAnnotation(prop)?.AnnotationsTransferToCaller == true &&
                            TryGetInfectorFromExpression(model, container, assignment.Right, infectionChecker, out var initializerInfector))
                        {
                            infectorCandidates.Add(initializerInfector);
                        }
                    }
                }

                // Initializer candidates come before any found through the constructor annotation.
                if (model.GetObjectCreationAnnotation(objectCreation, true) is { } objAnnotation)
                {
                    if (objAnnotation.TaintedDataSource)
                    {
                        infectorCandidates.Add(objectCreation);
                    }
                    else
                    {
                        // The argument list is null for creations written with only an
                        // initializer, so an empty list is used.
                        AppendInfectorCandidatesFromArgs(
                            objAnnotation.Arguments,
                            objectCreation.ArgumentList?.Arguments ?? [],
                            infectorCandidates);
                    }
                }
            }

            // Stops at the first candidate the checker accepts.
            foreach (var candidate in infectorCandidates)
            {
                var refValue = VirtualValuesUtils.GetReferenceVirtualValue(model, container, candidate, true);
                if (infectionChecker(refValue))
                {
                    infector = candidate;
                    break;
                }
            }

            return infector is not null;

        }

        /// <summary>
        /// Computes a warning level. A maxLevel of 3 is returned unchanged without any symbol
        /// lookup. For a parameter source, an accessible controller action gives 2, the
        /// compilation's entry-point Main gives the larger of 1 and maxLevel, and any other
        /// parameter gives 3. Any other source gives maxLevel. Example: maxLevel 0 with a parameter
        /// of a public ASP.NET Core action yields 2.
        /// </summary>
        public static uint GetWarningLevel(
            SemanticModelAdapter model,
            SyntaxNode infectionSource,
            uint maxLevel,
            CancellationToken cancellationToken)
        {
            if (maxLevel == 3u)
                return maxLevel;

            // An action must be public, sit in a type accessible from other assemblies, and carry
            // none of the NonAction attributes before any framework-specific rule is tried.
            bool IsAccessibleControllerAction(SemanticModelAdapter o, IMethodSymbol methodSymbol)
            {
                if (methodSymbol.DeclaredAccessibility != Accessibility.Public)
                    return false;

                var controller = methodSymbol.ContainingType;
                if (controller is null || !TypeUtils.IsAccessibleFromExternalAssemblies(controller))
                    return false;

                if (methodSymbol
                      .GetAttributes()
                      .Any(attribute => nonActionAttributes.Contains(attribute.AttributeClass?.FullName())))
                {
                    return false;
                }

                // ASP.NET Core rules run for every target framework except .NET Framework,
                // including when the framework info is unknown.
                if (o.TFInfo?.Type != TargetFrameworkType.NETFramework)
                {
                    var hasControllerAttribute = false;
                    foreach (var attr in controller.GetAttributes())
                    {
                        switch (attr.AttributeClass?.FullName())
                        {
                            // NonController rejects the type immediately, even if a Controller
                            // attribute was seen earlier in the loop.
                            case "Microsoft.AspNetCore.Mvc.NonControllerAttribute":
                                return false;
                            case "Microsoft.AspNetCore.Mvc.ControllerAttribute":
                                hasControllerAttribute = true;
                                break;
                            default:
                                continue;
                        }
                    }

                    if (hasControllerAttribute)
                        return true;

                    // Without an explicit Controller attribute, the type must derive from
                    // Microsoft.AspNetCore.Mvc.ControllerBase.
                    if (controller.BaseType.IsSubclassOf(o, "Microsoft.AspNetCore.Mvc",
                        "ControllerBase"))
                    {
                        return true;
                    }
                }

                // Classic MVC and Web API rules run for every target framework except .NET Core.
                // When the framework info is null, both this block and the ASP.NET Core block are
                // tried.
                if (o.TFInfo?.Type != TargetFrameworkType.NETCore)
                {
                    if (controller.BaseType.IsSubclassOf(o, "System.Web.Mvc",
                        "ControllerBase"))
                    {
                        return true;
                    }

                    // Web API controllers count only for actions whose name starts with an HTTP
                    // verb (GetUser matches "Get") or that carry one of the System.Web.Http verb
                    // attributes.
                    if (controller.BaseType.IsSubclassOf(o, "System.Web.Http",
                        "ApiController"))
                    {
                        if (availableHttpMethodPrefixes.Any(methodSymbol.Name.StartsWith) ||
                            methodSymbol
                                .GetAttributes()
                                .Any(attribute => availableHttpMethodAttributes.Contains(attribute.AttributeClass?.FullName())))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            if (infectionSource is ParameterSyntax paramSyntax)
            {
                // A parameter's parent is its parameter list, whose parent must be a method
                // declaration. Parameters of constructors, lambdas or local functions fail this
                // test and get level 3.
                if (paramSyntax.Parent?.Parent is MethodDeclarationSyntax methodDeclaration &&
                    model.TryGetSymbol<IMethodSymbol>(methodDeclaration, out var methodSymbol))
                {
                    if (IsAccessibleControllerAction(model, methodSymbol))
                    {
                        return 2u;
                    }

                    // The cheap name check comes before asking the compilation for its entry
                    // point, which is then compared by symbol equality.
                    if (methodSymbol.Name == "Main")
                    {
                        var entryPoint = model.Compilation.GetEntryPoint(cancellationToken);
                        if (entryPoint is not null && methodSymbol.EqualsSymbol(entryPoint))
                            return Math.Max(1u, maxLevel);
                    }
                }

                // Any other parameter source, including a Main that is not the entry point, gets
                // level 3.
                return 3u;
            }

            return maxLevel;
        }

        /// <summary>
        /// Verb prefixes that make a Web API method name count as an action.
        /// </summary>
        private static readonly List<string> availableHttpMethodPrefixes =
        [
            "Get",
            "Post",
            "Put",
            "Patch",
            "Delete",
            "Head",
            "Options",
        ];

        /// <summary>
        /// Web API verb attributes, matched by full type name, that make a method count as an
        /// action whatever its name.
        /// </summary>
        private static readonly List<string> availableHttpMethodAttributes =
        [
            "System.Web.Http.HttpGetAttribute",
            "System.Web.Http.HttpPostAttribute",
            "System.Web.Http.HttpPutAttribute",
            "System.Web.Http.HttpPatchAttribute",
            "System.Web.Http.HttpDeleteAttribute",
            "System.Web.Http.HttpHeadAttribute",
            "System.Web.Http.HttpOptionsAttribute",
        ];

        /// <summary>
        /// Attributes that exclude a method from being an action, under both ASP.NET Core and
        /// classic ASP.NET.
        /// </summary>
        private static readonly List<string> nonActionAttributes =
        [
            "Microsoft.AspNetCore.Mvc.NonActionAttribute",
            "System.Web.Http.NonActionAttribute",
            "System.Web.Mvc.NonActionAttribute",
        ];
    }
}
