/*
 * Decides which instance fields, and properties accepted by the trivial-property helper, hold
 * disposable objects that the class itself creates. GetInfoClass must run first. It builds a
 * per-class box whose lazily computed lists of members, assignments, ref/out arguments and
 * invocations are shared by every later check. GetAllVariableDeclarators then checks fields before
 * properties, and the property pass removes the entry of any backing field it wraps, so each
 * stored object is listed once. A candidate is dropped when its type falls in an ignorable group,
 * when it is assigned from outside or from mixed sources, or when it can be written from outside
 * while uninitialized. AppendError turns the tokens collected in the box's Accumulate list into
 * one error naming the class and a length-limited list of members.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Rules.RulesUtils;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    /// <summary>
    /// Concrete rules supply the error code, level, analyzer type and CWE id through the abstract
    /// properties below, and inherit the candidate checks and error formatting.
    /// </summary>
    public abstract class DisposeFunctionCSharpRuleBase : DisposableCSharpRuleBase, ISingleErrorCodeRule
    {
        /// <summary>
        /// Character budget for member names in an error message: AppendError stops adding names
        /// once the running total of name lengths exceeds this value.
        /// </summary>
        private const int maxCountSymbolsMemberName = 50;
        /// <summary>
        /// Matched exactly with Contains, so sub-namespaces of these four are not covered.
        /// System.Threading is handled separately with StartsWith, which does cover its
        /// sub-namespaces.
        /// </summary>
        private static readonly string[] ignoreNamespaces = { "System.Collections.Generic", "System.Collections.Concurrent", "System.Windows.Forms", "System.Web.UI.WebControls" };

        public abstract string ErrorCode { get; }
        public abstract uint Level { get; }
        public abstract AnalyzerType AnalyzerType { get; }
        public abstract uint CWEId { get; }

        /// <summary>
        /// Get helper structure
        /// </summary>
        protected BoxDisposableCSharp GetInfoClass(SemanticModelAdapter model, ClassDeclarationSyntax сlassDeclaration, ITypeSymbol classSymbol)
        {
            // The lambdas below capture the box rather than the parameters, so each lazy list
            // reads box.ClassSymbol only when first evaluated and is then cached for the life of
            // the box.
            var box = new BoxDisposableCSharp();
            box.ClassDeclaration = сlassDeclaration;
            box.ClassSymbol = classSymbol;
            box.Model = model;

            box.AllMethods = new Lazy<ImmutableArray<IMethodSymbol>>(() => box.ClassSymbol.GetAllMethods());

            // Only the first syntax reference of each member is kept, and members with no source
            // declaration are dropped by the null filter.
            box.DeclaredAllMembers = new Lazy<List<SyntaxNode>>(() =>
                box.ClassSymbol.GetMembers()
                    .Select(ms => ms.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax())
                    .Where(m => m != null)
                    .ToList());

            // Field initializers are not scanned here; CheckVariableDeclarators and
            // CheckPropertyDeclarators pass them to CheckAssignmentExpression separately as the
            // initializer argument.
            box.AssignmentExpressions = new Lazy<List<AssignmentExpressionSyntax>>(() =>
                box.DeclaredAllMembers.Value
                    .Where(m => m is ConstructorDeclarationSyntax or MethodDeclarationSyntax or PropertyDeclarationSyntax)
                    .SelectMany(GetAssigmentExpressions)
                    .ToList());

            // Built from the source of every method in AllMethods. It combines the member nodes
            // found by SyntaxNodeUtils with the values of every using statement inside those
            // methods.
            box.AllInvocations = new Lazy<List<SyntaxNode>>(() =>
            {
                var allMembers = box.AllMethods
                    .Value
                    .Select(ms => ms.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax())
                    .Where(m => m != null)
                    .ToList();

                return allMembers.SelectMany(nd => SyntaxNodeUtils.GetMemberNodes(model, nd, SyntaxNodeUtils.FindMemberOptions.Method | SyntaxNodeUtils.FindMemberOptions.AlwaysParseArguments))
                    .Concat(allMembers.SelectMany(nd => nd.DescendantNodes().OfType<UsingStatementSyntax>().SelectMany(us => GetUsingValues(us))))
                    .ToList();
            });

            // A field or property passed with ref or out counts as one initialization of that
            // member in the declarator checks.
            box.RefOutArguments = new Lazy<List<ArgumentSyntax>>(() =>
            {
                return box.DeclaredAllMembers.Value
                    .Where(m => m is ConstructorDeclarationSyntax or MethodDeclarationSyntax or PropertyDeclarationSyntax)
                    .SelectMany(GetRefArguments)
                    .ToList();
            });
            return box;

            // Picks the block body first, then a method's expression body, then the whole property
            // declaration, so that accessors are included. When none applies, an empty list is
            // returned.
            static IEnumerable<AssignmentExpressionSyntax> GetAssigmentExpressions(SyntaxNode a) =>
                        ((a as BaseMethodDeclarationSyntax)?.Body as SyntaxNode ?? (SyntaxNode)(a as MethodDeclarationSyntax)?.ExpressionBody ?? a as PropertyDeclarationSyntax)?.DescendantNodesAndSelf().OfType<AssignmentExpressionSyntax>() ?? new List<AssignmentExpressionSyntax>();

            // Uses the same body selection as GetAssigmentExpressions, but collects only
            // invocation arguments marked ref or out.
            static IEnumerable<ArgumentSyntax> GetRefArguments(SyntaxNode a) => ((a as BaseMethodDeclarationSyntax)?.Body as SyntaxNode ?? (SyntaxNode)(a as MethodDeclarationSyntax)?.ExpressionBody ?? a as PropertyDeclarationSyntax)?.DescendantNodesAndSelf()
                    .OfType<InvocationExpressionSyntax>()
                    .SelectMany(ie => ie.ArgumentList.Arguments.Where(arg => arg.RefOrOutKeyword.IsKindEqual(SyntaxKind.RefKeyword, SyntaxKind.OutKeyword)))
                    ?? new List<ArgumentSyntax>();
        }

        /// <summary>
        /// Retrieve list of initializers.
        /// </summary>
        protected List<VariableDeclaratorInfo> GetAllVariableDeclarators(BoxDisposableCSharp box)
        {
            // Fields must be collected first, because GetPropertyDeclarators removes from this
            // same list the field entries that back properties. The final filter keeps accepted
            // entries and drops those assigned from a property setter.
            var variableDeclarators = GetVariableDeclarators(box);
            var propertyDeclarators = GetPropertyDeclarators(box, variableDeclarators);

            return variableDeclarators.Concat(propertyDeclarators).Where(vd => vd.Correct && !vd.IsAssingmentInProperty).ToList();
        }

        /// <summary>
        /// Retrieve variable initializers.
        /// </summary>
        private List<VariableDeclaratorInfo> GetVariableDeclarators(BoxDisposableCSharp box)
        {
            var variableDeclarators = new List<VariableDeclaratorInfo>();

            foreach (var field in box.ClassDeclaration.Members.OfType<FieldDeclarationSyntax>())
            {
                // Static fields are still added but marked not Correct, and the && skips their
                // checks. A property wrapping a static field is then rejected when it finds this
                // entry.
                var isStatic = field.Modifiers.Any(mod => mod.IsKind(SyntaxKind.StaticKeyword));
                foreach (var variableDeclarator in field.Declaration.Variables)
                {
                    var info = new VariableDeclaratorInfo();
                    info.VariableDeclarator = variableDeclarator;
                    info.Correct = !isStatic && CheckVariableDeclarators(box, info);
                    variableDeclarators.Add(info);
                }
            }
            return variableDeclarators;
        }

        /// <summary>
        /// Retrieve property initializers.
        /// </summary>
        private List<VariableDeclaratorInfo> GetPropertyDeclarators(BoxDisposableCSharp box, List<VariableDeclaratorInfo> variableDeclarators)
        {
            var propertyDeclarators = new List<VariableDeclaratorInfo>();
            // Unlike fields, a property whose check fails is not recorded at all.
            foreach (var propertyDeclaration in box.ClassDeclaration.Members.OfType<PropertyDeclarationSyntax>())
            {
                var info = new VariableDeclaratorInfo();
                info.PropertyDeclaration = propertyDeclaration;
                info.Correct = CheckPropertyDeclarators(box, info, variableDeclarators);
                if (info.Correct)
                {
                    propertyDeclarators.Add(info);
                }
            }
            return propertyDeclarators;
        }

        /// <summary>
        /// Check for a dispose method.
        /// </summary>
        private bool IsDisposeMethod(IMethodSymbol symbol) =>
             (symbol.Name == "Dispose" || symbol.Name == "Close") && symbol.Parameters.Length == 0;

        /// <summary>
        /// Check if the method is explicit Dispose a method.
        /// </summary>
        private bool IsExplicitDisposeImplementation(IMethodSymbol symbol) =>
             symbol.ExplicitInterfaceImplementations.Any(
                 impl => impl.Name == "Dispose" && impl.ContainingType != null && impl.ContainingType.Name == "IDisposable");

        /// <summary>
        /// Check initializers for declaration
        /// </summary>
        protected bool CheckVariableDeclarators(BoxDisposableCSharp box, VariableDeclaratorInfo variableDeclaratorInfo)
        {
            // Check class implements IDisposable
            // Check class is not a fictional IDisposable
            // Check initialization and assignments in constructors, methods

            var variableDeclarator = variableDeclaratorInfo.VariableDeclarator;
            // Steps run in a fixed order: type filter, explicit-only disposal filter, ref/out
            // marking, initializer and assignment check, initializer type check, then the exposure
            // check for uninitialized fields. Each step can reject the field by returning false.
            var symbol = box.Model.GetSymbol(variableDeclarator!) as IFieldSymbol;
            var type = symbol?.Type;
            if (type == null || !type.IsSubclassOf(box.Model, "System", "IDisposable")
                             || type.FullName().IsFictionalDisposeClass())
                return false;

            var allMethods = type.GetMembers().OfType<IMethodSymbol>();
            // GetMembers returns only members declared on the type itself. A type that declares an
            // explicit IDisposable.Dispose but no parameterless Dispose or Close of its own is
            // rejected.
            if (!allMethods.Any(m => IsDisposeMethod(m)) && allMethods.Any(m => IsExplicitDisposeImplementation(m)))
                return false;

            // Marked before CheckAssignmentExpression runs, so a field passed by ref/out and also
            // assigned or initialized is seen as initialized twice, and is then rejected.
            if (box.RefOutArguments.Value.Any(roi => SyntaxNodeUtils.AreNodesTheSameVariable(box.Model, roi.Expression, variableDeclarator, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile)))
            {
                variableDeclaratorInfo.IsInitialized = true;
            }

            // An initializer such as = null or = (Stream)null, after casts and parentheses are
            // stripped, is treated as no initializer at all.
            var initializer = variableDeclarator.Initializer?.Value;
            if (initializer?.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs | WrappingExpressions.Parenthesize)?.IsKind(SyntaxKind.NullLiteralExpression) == true)
            {
                initializer = null;
            }
            // True means the assignments are mixed, duplicated with ref/out, confined to using
            // statements, or come from an ignorable source, so the field is rejected.
            if (CheckAssignmentExpression(box, variableDeclaratorInfo, initializer))
                return false;

            // When the declared type is ignorable but itself declares a concrete parameterless
            // Dispose, the field is rejected.
            var isInitializerType = CheckInitializerType(box.Model, type);
            if (isInitializerType)
            {
                if (type.GetMembers().OfType<IMethodSymbol>().Any(b => !b.IsAbstract && b.Name == "Dispose" && b.Parameters.Length == 0))
                    return false;
            }

            // Only a field that was never assigned reaches this check. It is rejected if it is
            // public or internal, because it can then be set from outside, or if its concrete
            // declared type is ignorable.
            if (!variableDeclaratorInfo.IsInitialized)
            {
                if (CheckPublicVariableDeclarator(box.Model, variableDeclarator) ||
                    !type.IsAbstract && isInitializerType)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Check the properties for declaration
        /// </summary>
        protected bool CheckPropertyDeclarators(BoxDisposableCSharp box, VariableDeclaratorInfo variableDeclaratorInfo, List<VariableDeclaratorInfo> variableDeclarators)
        {
            var propertyDeclaration = variableDeclaratorInfo.PropertyDeclaration;
            // Static and abstract properties are skipped. The trivial-property helper must return
            // exactly true, and it also yields the backing variable; null and false both reject.
            if (propertyDeclaration.Modifiers.Any(mod => mod.IsKind(SyntaxKind.StaticKeyword) || mod.IsKind(SyntaxKind.AbstractKeyword))
                || TypeUtils.IsTrivialProperty(box.Model, box.Model.GetSymbol(propertyDeclaration) as IPropertySymbol, out var variableDeclarator, true) != true)
                return false;

            if (variableDeclarator != null)
            {
                // A backing declarator with a constant value rejects the property.
                if (box.Model.GetConstantValue(variableDeclarator).HasValue)
                    return false;
            }

            var isInitializedSelf = false;
            var vd = variableDeclarator as VariableDeclaratorSyntax;
            if (vd != null)
            {
                // The backing declarator must be usable with this semantic model and, below,
                // belong to the class under analysis. A field inherited from a base class rejects
                // the property.
                if (!box.Model.IsValidForNode(vd))
                    return false;

                var vdClass = box.Model.GetSymbol(vd);
                if (vdClass == null || !vdClass.ContainingSymbol.EqualsSymbol(box.ClassSymbol))
                    return false;

                var found = false;
                // Searches the field entries backwards and removes the matching one, so the stored
                // object is reported through this property rather than twice. The field's
                // initialization state carries over as isInitializedSelf. The removal happens
                // before the Correct test, so a rejected field still disappears from the list.
                for (var index = variableDeclarators.Count - 1; 0 <= index; index--)
                {
                    var value = variableDeclarators[index];
                    if (value.VariableDeclarator == vd)
                    {
                        variableDeclarators.Remove(value);
                        isInitializedSelf = value.IsInitialized;
                        if (!value.Correct)
                            return false;
                        found = true;
                        break;
                    }
                }

                // Not found: for example, when a second property wraps the same field, the first
                // property has already removed the entry. The field is then checked afresh with a
                // new entry.
                if (!found && !CheckVariableDeclarators(box, new VariableDeclaratorInfo() { VariableDeclarator = vd }))
                    return false;
            }

            // The property's own type must pass the same IDisposable and explicit-implementation
            // filters as a field's type.
            var propertyClass = box.Model.GetSymbol(propertyDeclaration) as IPropertySymbol;
            var type = propertyClass?.Type;
            if (type == null || !type.IsSubclassOf(box.Model, "System", "IDisposable")
                || type.FullName().IsFictionalDisposeClass())
                return false;

            var allMethods = type.GetMembers().OfType<IMethodSymbol>();
            if (!allMethods.Any(m => IsDisposeMethod(m)) && allMethods.Any(m => IsExplicitDisposeImplementation(m)))
                return false;

            // A ref/out use of the property counts as an initialization. If the backing field was
            // already initialized, this is a second source and the property is rejected.
            if (box.RefOutArguments.Value.Any(roi => SyntaxNodeUtils.AreNodesTheSameVariable(box.Model, roi.Expression, propertyDeclaration, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile)))
            {
                if (isInitializedSelf)
                    return false;
                variableDeclaratorInfo.IsInitialized = true;
            }

            // An expression body such as => expr is treated like an initializer. A null literal is
            // again treated as no initializer.
            var initializer = propertyDeclaration.Initializer?.Value ?? propertyDeclaration.ExpressionBody?.Expression;
            if (initializer?.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs | WrappingExpressions.Parenthesize)?.IsKind(SyntaxKind.NullLiteralExpression) == true)
            {
                initializer = null;
            }

            // An initializer that refers to a member of this class counts as an initialization
            // rather than as a creation to analyse. If the property was already initialized
            // through ref/out, it is rejected.
            if (initializer?.IsMemberThisClass(box.Model) == true)
            {
                if (variableDeclaratorInfo.IsInitialized)
                    return false;
                variableDeclaratorInfo.IsInitialized = true;
                initializer = null;
            }

            // At this point VariableDeclarator is still null, so CheckAssignmentExpression matches
            // assignments against the property declaration itself, not the backing field.
            if (CheckAssignmentExpression(box, variableDeclaratorInfo, initializer))
                return false;

            var isInitializerType = CheckInitializerType(box.Model, type);
            if (isInitializerType)
            {
                if (type.GetMembers().OfType<IMethodSymbol>().Any(b => !b.IsAbstract && b.Name == "Dispose" && b.Parameters.Length == 0))
                    return false;
            }

            // From here on, ForeachValue can match either the backing field or the property.
            variableDeclaratorInfo.VariableDeclarator = vd;
            // Initialized both through the field and through the property means two sources, so
            // the property is rejected. Otherwise the field's state is merged in.
            if (isInitializedSelf && variableDeclaratorInfo.IsInitialized)
                return false;
            variableDeclaratorInfo.IsInitialized |= isInitializedSelf;

            if (!variableDeclaratorInfo.IsInitialized)
            {
                // An uninitialized property is rejected when it is public or internal with a
                // setter that is not private or protected, or when its concrete type is ignorable.
                if (CheckPublicVariableDeclarator(box.Model, propertyDeclaration) ||
                    !type.IsAbstract && isInitializerType)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Check assignments
        /// </summary>
        protected bool CheckAssignmentExpression(BoxDisposableCSharp box, VariableDeclaratorInfo variableDeclaratorInfo, ExpressionSyntax initializer)
        {
            // Collects the right-hand sides of assignments to this member. The Where lambda also
            // sets IsAssingmentInProperty as a side effect, which ToList forces to run.
            var assignmentExpressions = box.AssignmentExpressions
                .Value
                .Where(ae =>
                {
                    if (!SyntaxNodeUtils.AreNodesTheSameVariable(box.Model, ae.Left, variableDeclaratorInfo.VariableDeclarator ?? (SyntaxNode)variableDeclaratorInfo.PropertyDeclaration, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile))
                        return false;

                    // Assignments of null, for example clearing the member after disposal, are not
                    // counted as sources.
                    var assignRight = ae.Right.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs | WrappingExpressions.Parenthesize);
                    if (assignRight?.IsKind(SyntaxKind.NullLiteralExpression) == true)
                    {
                        return false;
                    }

                    // When the right side resolves to a symbol contained in a property setter,
                    // such as a setter's value, the member is flagged. GetAllVariableDeclarators
                    // later drops flagged entries.
                    var containingSymbol = box.Model.GetSymbol(ae.Right)?.ContainingSymbol as IMethodSymbol;
                    if (containingSymbol?.MethodKind == MethodKind.PropertySet)
                    {
                        variableDeclaratorInfo.IsAssingmentInProperty = true;

                        return false;
                    }
                    return true;
                })
                .Select(ae => { return ae.Right.SkipParenthesize(); })
                .ToList();

            // The initializer is appended after the assignments, so it is the first source only
            // when there are no assignments.
            if (initializer != null)
                assignmentExpressions.Add(initializer);

            // Any source counts as an initialization. If ref/out or the backing field had already
            // set IsInitialized, there are two routes and true is returned.
            if (assignmentExpressions.Count > 0)
            {
                if (variableDeclaratorInfo.IsInitialized)
                {
                    return true;
                }
                variableDeclaratorInfo.IsInitialized = true;
            }

            // Every pair of sources must be either two object creations, or two invocations of the
            // same method with arguments ignored. For example, _s = new A() with _s = new B()
            // passes, but _s = new A() with _s = Create() returns true.
            for (int index = 0; index < assignmentExpressions.Count; index++)
            {
                for (int jindex = index + 1; jindex < assignmentExpressions.Count; jindex++)
                {
                    if (assignmentExpressions[index] is BaseObjectCreationExpressionSyntax && assignmentExpressions[jindex] is BaseObjectCreationExpressionSyntax)
                        continue;

                    if (!(assignmentExpressions[index] is InvocationExpressionSyntax leftIe &&
                        assignmentExpressions[jindex] is InvocationExpressionSyntax rightIe &&
                        SyntaxNodeUtils.AreNodesTheSameVariable(box.Model, leftIe, rightIe,
                           SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile | SyntaxNodeUtils.NodesComparrisonOptions.IgnoreArguments)))
                    {
                        return true;
                    }
                }
            }

            // RemoveAll returns how many it removed. When every source sits directly in a using
            // statement's header, as in using (_s = new X()), true is returned. Otherwise only
            // those sources are removed and the rest are examined.
            if (assignmentExpressions.Count != 0 && assignmentExpressions.Count == assignmentExpressions.RemoveAll(ae => ae.ParentSkippingParenthesized()?.ParentSkippingParenthesized() is UsingStatementSyntax))
                return true;

            // With no remaining source, the member is not rejected here.
            var expression = assignmentExpressions.FirstOrDefault();
            if (expression == null)
                return false;

            // Only the first remaining source decides. Casts, element access and parentheses are
            // stripped first.
            var right = expression.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs | WrappingExpressions.ElementAccess | WrappingExpressions.Parenthesize);
            ISymbol symbol = null;
            ITypeSymbol typeSymbol = null;

            // For an awaited call, the type comes from the first type argument of the call's
            // return type. For example, await CreateAsync() returning Task<Stream> gives Stream. A
            // non-named return type gives a null type, which CheckInitializerType treats as
            // ignorable.
            if (!(right is AwaitExpressionSyntax))
            {
                symbol = box.Model.GetSymbol(right);
                typeSymbol = box.Model.GetTypeSymbol(right);
            }
            else
            {
                right = ((AwaitExpressionSyntax)right).Expression;
                right = right.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs | WrappingExpressions.ElementAccess | WrappingExpressions.Parenthesize);
                symbol = box.Model.GetSymbol(right);
                typeSymbol = ((symbol as IMethodSymbol)?.ReturnType as INamedTypeSymbol)?.TypeArguments[0];
            }

            // A created object is judged only by its type.
            if (right is BaseObjectCreationExpressionSyntax)
                return CheckInitializerType(box.Model, typeSymbol);

            // The != false also holds when the symbol is null. Sources from parameters,
            // properties, fields or unresolved expressions, such as _s = stream from a constructor
            // argument, are treated as not owned and reject the member.
            if (symbol?.IsKindEqual(SymbolKind.Parameter, SymbolKind.Property, SymbolKind.Field) != false)
                return true;

            // Any other source, such as a method call, is judged by the type it yields.
            return CheckInitializerType(box.Model, typeSymbol);
        }

        /// <summary>
        /// If the type of the expression being created fits the conditions not to show the error
        /// </summary>
        protected bool CheckInitializerType(SemanticModelAdapter model, ITypeSymbol initializerTypeSymbol)
        {
            // True means the type is ignorable. An unknown type is treated as ignorable.
            if (initializerTypeSymbol == null)
                return true;

            var ns = initializerTypeSymbol.ContainingNamespace?.GetCachedSymbolString();
            if (ns != null)
            {
                // The excluded namespaces are matched by full namespace name of the type.
                if (ignoreNamespaces.Contains(ns) || ns.Equals("System.Threading") || ns.StartsWith("System.Threading.")
                    || ns.Equals("Ninject") || ns.StartsWith("Ninject."))
                    return true;

                // Concrete types from System namespaces that declare no member named Dispose of
                // their own are ignorable.
                if (ns.Equals("System") || ns.StartsWith("System."))
                {
                    if (!initializerTypeSymbol.IsAbstract && !initializerTypeSymbol.GetMembers().Any(b => b.Kind == SymbolKind.Method && b.Name == "Dispose"))
                        return true;
                }

                // For the listed UI, web and image base types, only a false verdict keeps the
                // type. A null verdict, meaning no parameterless Dispose with a block body, is
                // also ignorable.
                if (initializerTypeSymbol.IsSubclassOf(model, "System.Windows.Interop", "HwndSource")
                    || initializerTypeSymbol.IsSubclassOf(model, "System.Web.Mvc", "Controller")
                    || initializerTypeSymbol.IsSubclassOf(model, "System.Windows.Forms", "Control")
                    || initializerTypeSymbol.IsSubclassOf(model, "System.Drawing", "Image"))
                {
                    var checkResult = CheckMembersDisposeDeclaration(model, GetAllDisposeMethods(initializerTypeSymbol));
                    return checkResult != false;
                }
            }

            // Any other type is ignorable only when its Dispose methods are shown to do nothing.
            return CheckMembersDisposeDeclaration(model, GetAllDisposeMethods(initializerTypeSymbol)) == true;
        }

        protected List<IMethodSymbol> GetAllDisposeMethods(ITypeSymbol typeSymbol)
        {
            // Returns every Dispose overload, whatever its parameters.
            return typeSymbol.GetAllMethods()
                   .Where(b => b.Kind == SymbolKind.Method && b.Name == "Dispose")
                   .ToList();
        }

        /// <summary>
        /// If true there is no members, Dispose(bool) is the only method, Dispose() is empty.
        /// </summary>
        protected bool? CheckMembersDisposeDeclaration(SemanticModelAdapter model, IEnumerable<IMethodSymbol> members)
        {
            // Returns a three-valued verdict. Methods without a source block body are skipped. The
            // first parameterless Dispose whose block is empty gives true. One with exactly two
            // statements gives true only if one calls an empty single-argument Dispose and the
            // other is GC.SuppressFinalize. If none decides, the result is null when no
            // parameterless bodied Dispose was seen, and false otherwise.
            var hasContructor = true;
            foreach (var member in members)
            {
                var syntax = member.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as MethodDeclarationSyntax;
                if (syntax?.Body == null)
                    continue;

                var @params = syntax.ParameterList.Parameters;
                // Example that gives true: Dispose() { Dispose(true); GC.SuppressFinalize(this); }
                // together with an empty Dispose(bool). Any other statement count leaves the loop
                // running, so a later parameterless overload can still decide.
                if (@params.Count == 0)
                {
                    hasContructor = false;
                    var count = syntax.Body.ChildNodes().ToList();
                    if (count.Count == 0)
                        return true;

                    if (count.Count == 2)
                        return count.Any(n => FindCallElementaryDisposeMethod(model, n, members))
                            && count.Any(n => CheckSuppressOrGC(n));
                }
            }

            return hasContructor ? null : false;
        }

        private static bool FindCallElementaryDisposeMethod(SemanticModelAdapter model, SyntaxNode node, IEnumerable<IMethodSymbol> allMethods)
        {
            // Only a statement that is a call with exactly one argument can qualify.
            if (node is not ExpressionStatementSyntax { Expression: InvocationExpressionSyntax { ArgumentList.Arguments.Count: 1 } invocationExpression })
                return false;

            var methodDispose = model.GetSymbol(invocationExpression) as IMethodSymbol;
            IMethodSymbol method = null;
            // An unresolved call falls back to the first member taking a single System.Boolean
            // parameter. A resolved call must equal one of the given members, so
            // GC.SuppressFinalize(this) matches none and yields false.
            if (methodDispose == null)
            {
                method = allMethods.FirstOrDefault(m => m.Parameters.Length == 1 && m.Parameters[0].Type.FullName() == typeof(bool).FullName);
            }
            else
            {
                method = allMethods.FirstOrDefault(m => SyntaxNodeUtils.EqualMethodSymbol(m, methodDispose));
            }

            // The matched method must have a block body with no statements.
            return method != null
                && (method.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as MethodDeclarationSyntax)?.Body is BlockSyntax body
                && body.ChildNodes().Count() == 0;
        }

        private static bool CheckSuppressOrGC(SyntaxNode n)
        {
            // Recognizes GC.SuppressFinalize(x) by token names only, without resolving symbols.
            var invocation = (n as ExpressionStatementSyntax)?.Expression as InvocationExpressionSyntax;
            if (invocation != null)
            {
                if (invocation.ArgumentList.Arguments.Count == 1)
                {
                    var token = invocation.GetTokenName();
                    if (token == "SuppressFinalize")
                    {
                        return (invocation.Expression as MemberAccessExpressionSyntax)?.Expression.GetTokenName() == "GC";
                    }
                }
            }
            return false;
        }

        protected static bool CheckPublicVariableDeclarator(SemanticModelAdapter model, SyntaxNode variableDeclarator)
        {
            // Only public or internal members can be set from outside here; any other
            // accessibility returns false.
            var symbol = model.GetSymbol(variableDeclarator);
            if (symbol == null || (symbol.DeclaredAccessibility != Accessibility.Public && symbol.DeclaredAccessibility != Accessibility.Internal))
                return false;
            // Any public or internal field counts as writable from outside.
            if (variableDeclarator is VariableDeclaratorSyntax)
                return true;
            // A property needs an accessor list with a set accessor that is not private or
            // protected. An expression-bodied property has no accessor list and returns false.
            if (variableDeclarator is PropertyDeclarationSyntax propertyDeclarationSyntax && propertyDeclarationSyntax.AccessorList != null)
            {
                return propertyDeclarationSyntax.AccessorList.Accessors.Any(a => a.IsKind(SyntaxKind.SetAccessorDeclaration) && !a.Modifiers.Any(m => m.IsKind(SyntaxKind.PrivateKeyword) || m.IsKind(SyntaxKind.ProtectedKeyword)));
            }
            return false;
        }

        /// <summary>
        /// Check the method for members calls in the class and this method.
        /// </summary>
        protected static bool CheckDescendantMethod(BoxDisposableCSharp box, InvocationExpressionSyntax invocationExpression, ref MethodDeclarationSyntax methodDeclaration)
        {
            // Resolves a call on this class to its method declaration through the ref parameter.
            // The early returns leave methodDeclaration unchanged, while a final lookup failure
            // sets it to null.
            if (!invocationExpression.IsMemberThisClass(box.Model))
            {
                return false;
            }
            var declaringNode = box.Model.GetSymbol(invocationExpression)?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
            if (declaringNode == null)
            {
                return false;
            }
            var subMethodSymbolDeclaring = box.Model.GetSymbol(declaringNode) as IMethodSymbol;

            if (subMethodSymbolDeclaring == null)
                return false;

            // Unless the call goes through base, the resolved symbol is replaced by the matching
            // entry of AllMethods when one exists, falling back to the resolved symbol.
            if (!(invocationExpression.GetExpression().GetLowestDescendantByAccess(false) is BaseExpressionSyntax))
            {
                subMethodSymbolDeclaring = box.AllMethods.Value.FirstOrDefault(m => SyntaxNodeUtils.EqualMethodSymbol(m, subMethodSymbolDeclaring)) ?? subMethodSymbolDeclaring;
            }

            methodDeclaration = subMethodSymbolDeclaring.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as MethodDeclarationSyntax;

            return methodDeclaration != null;
        }

        /// <summary>
        /// Identify method invocation.
        /// </summary>
        protected static bool CheckInvocationAndUsing(BoxDisposableCSharp box, VariableDeclaratorInfo variableDeclarator, SyntaxNode invocationExpression)
        {
            // The node is replaced by the result of GetUpperDescendantByAccess before it is
            // resolved. Nothing is matched when it has no symbol.
            invocationExpression = invocationExpression.GetUpperDescendantByAccess();
            var symbol = box.Model.GetSymbol(invocationExpression);
            if (symbol == null)
                return false;

            var temporaryExcludeNode = invocationExpression;

            if (symbol.Kind == SymbolKind.Method)
            {
                // For a method, the receiver is compared instead of the call itself. For example,
                // in _s.Dispose() the invocation's expression is _s.Dispose, and its expression is
                // _s.
                temporaryExcludeNode = (invocationExpression as InvocationExpressionSyntax)?.GetExpression()?.GetExpression()
                                ?? (invocationExpression as MemberAccessExpressionSyntax)?.GetExpression();

                temporaryExcludeNode = temporaryExcludeNode?.SkipParenthesizeAndCast();
            }

            // The receiver must be the same variable as the tracked field or its property.
            // Otherwise the call is not about this member.
            if (!variableDeclarator.ForeachValue(value => SyntaxNodeUtils.AreNodesTheSameVariable(box.Model, value, temporaryExcludeNode, SyntaxNodeUtils.NodesComparrisonOptions.IgnoreVolatile | SyntaxNodeUtils.NodesComparrisonOptions.IgnoreOverride)))
            {
                return false;
            }

            // Check invocation the function for field annotation
            if (invocationExpression is InvocationExpressionSyntax invocationExpressionSyntax)
            {
                // Calls and method groups count only when the method's annotation marks it as
                // disposing.
                return box.Model.CheckMethodAnnotation(invocationExpressionSyntax, annotation => annotation.Disposing);
            }
            else if (invocationExpression is MemberAccessExpressionSyntax memberAccessExpressionSyntax)
            {
                if (box.Model.GetSymbol(memberAccessExpressionSyntax)?.IsKindEqual(SymbolKind.Method) == true)
                {
                    return box.Model.CheckMethodAnnotation(memberAccessExpressionSyntax, annotation => annotation.Disposing);
                }
            }

            // A matching access that is neither a call nor a method group counts as a use.
            return true;
        }

        /// <summary>
        /// Add result of rule.
        /// </summary>
        protected void AppendError(BoxDisposableCSharp box, string message, AnalysisResults results)
        {
            // Nothing is reported when no member tokens were collected.
            if (box.Accumulate.Count == 0)
                return;

            // Example: with tokens of lengths 30, 15 and 10, the totals 30 and 45 fit but 55
            // exceeds 50, so two names are shown and the message ends with "...".
            var countAccamulateElements = 0;
            var countSymbols = 0;
            foreach (var item in box.Accumulate)
            {
                countSymbols += item.ToString().Length;
                if (countSymbols > maxCountSymbolsMemberName)
                    break;
                countAccamulateElements++;
            }

            // A single name longer than the budget breaks the loop at once, so at least one name
            // is always shown.
            countAccamulateElements = Math.Max(1, countAccamulateElements);

            // Lines reported: the class identifier's line, then one line per shown member. The
            // message format receives the class identifier, the comma-joined names, and "." or
            // "..." depending on whether names were cut off.
            results.AppendError(
                this,
                new List<int>() { box.ClassDeclaration.Identifier.GetLineNumber() }.Concat(box.Accumulate.Take(countAccamulateElements).Select(a => a.GetLineNumber())),
                string.Format(message, box.ClassDeclaration.Identifier, string.Join(", ", box.Accumulate.Take(countAccamulateElements)), box.Accumulate.Count <= countAccamulateElements ? "." : "..."),
                level: box.ResultLevel);
        }

        /// <summary>
        /// Per-class state shared by every check for one class. Each Lazy list is computed at most
        /// once, and Accumulate is the list of member tokens that AppendError reports.
        /// </summary>
        protected class BoxDisposableCSharp
        {
            /// <summary>
            /// Class declaration.
            /// </summary>
            public ClassDeclarationSyntax ClassDeclaration { get; set; }

            /// <summary>
            /// All symbols of the class.
            /// </summary>
            public ITypeSymbol ClassSymbol { get; set; }

            /// <summary>
            /// Miscellaneous information of role rule.
            /// </summary>
            public List<SyntaxToken> Accumulate { get; } = new List<SyntaxToken>();

            /// <summary>
            /// Informationa about symbols of type class.
            /// </summary>
            public SemanticModelAdapter Model { get; set; }

            /// <summary>
            /// List of all methods.
            /// </summary>
            public Lazy<ImmutableArray<IMethodSymbol>> AllMethods { get; set; }

            /// <summary>
            /// List of all members of the class declaration.
            /// </summary>
            public Lazy<List<SyntaxNode>> DeclaredAllMembers { get; set; }

            /// <summary>
            /// List of assignment expressions.
            /// </summary>
            public Lazy<List<AssignmentExpressionSyntax>> AssignmentExpressions { get; set; }

            /// <summary>
            /// List of all method invocations.
            /// </summary>
            public Lazy<List<SyntaxNode>> AllInvocations { get; set; }

            /// <summary>
            /// List if ref or out arguments in method or constractor.
            /// </summary>
            public Lazy<List<ArgumentSyntax>> RefOutArguments { get; set; }

            /// <summary>
            /// Result level.
            /// </summary>
            public uint ResultLevel { get; set; } = 3;
        }

        /// <summary>
        /// Candidate entry for one field or property. A property entry can also carry its backing
        /// field in VariableDeclarator, so either one can be matched.
        /// </summary>
        protected class VariableDeclaratorInfo
        {
            /// <summary>
            /// Correct holds the check verdict. IsInitialized records that one initialization route
            /// has been seen, and a second route rejects the member. IsAssingmentInProperty marks
            /// members assigned from a setter.
            /// </summary>
            public bool Correct { get; set; }
            public bool IsInitialized { get; set; }
            public bool IsAssingmentInProperty { get; set; }
            public VariableDeclaratorSyntax VariableDeclarator { get; set; }
            public PropertyDeclarationSyntax PropertyDeclaration { get; set; }

            /// <summary>
            /// Tries the field first, then the property, and stops at the first match. It returns
            /// false when neither is set.
            /// </summary>
            public bool ForeachValue(Func<SyntaxNode, bool> method)
            {
                return (VariableDeclarator != null && method(VariableDeclarator)) || (PropertyDeclaration != null && method(PropertyDeclaration));
            }
        }
    }
}
