/*
 * Helpers for analyzing serialization code in Roslyn syntax trees. They recognize a
 * GetObjectData(SerializationInfo, StreamingContext) method, collect the non-private fields,
 * properties and methods a type inherits from non-serializable bases, and trace which member
 * declarations feed the values passed to SerializationInfo.AddValue. Member collection walks the
 * base chain first, then drops inherited members that a current member matches by signature. Value
 * tracing follows each AddValue argument or returned expression through the adapter's
 * variable-value information, recursing over last assignments until it reaches field or property
 * declarations. The class keeps no state, and every lookup goes through the SemanticModelAdapter
 * passed in.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules.Base
{
    public static class GetObjectDataUtils
    {
        public const string AddValueMethodName = "AddValue";
        /// <summary>
        /// This evaluates to System.Runtime.Serialization.ISerializable.GetObjectData, the
        /// interface's full name joined to the method name, which is the name Roslyn gives an
        /// explicit implementation. It can use ImplicitGetObjectDataName declared below because
        /// that is a const.
        /// </summary>
        public static readonly string ExplicitGetObjectDataName = $"{typeof(System.Runtime.Serialization.ISerializable)}.{ImplicitGetObjectDataName}";
        public const string ImplicitGetObjectDataName = "GetObjectData";

        /// <summary>
        /// The name is checked first. Then there must be exactly two parameters whose full type
        /// names are the StreamingContext and SerializationInfo names, in either order. A method
        /// with two SerializationInfo parameters passes the count but fails the StreamingContext
        /// check.
        /// </summary>
        public static bool IsGetObjectDataMethod(this SemanticModelAdapter model, MethodDeclarationSyntax node)
        {
            var mthdName = node.Identifier.ValueText;

            if (!mthdName.Equals(ImplicitGetObjectDataName))
                return false;

            var prmsTypes = node.ParameterList.Parameters.Select(
                param =>
                {
                    var typeSmb = model.GetTypeSymbol(param);
                    if (typeSmb == null)
                        return null;

                    return typeSmb.FullName();
                }).ToList();

            // This is checked only in debug builds; in release an unresolved parameter type stays
            // null in the list and cannot match either name.
            Debug.Assert(prmsTypes.All(type => type != null));

            return prmsTypes.Count == 2 &&
                prmsTypes.Contains(SerializationUtils.StreamingContextName) &&
                prmsTypes.Contains(SerializationUtils.SerializationInfoName);
        }

        /// <summary>
        /// Returns true only for a block body holding exactly one statement that is a throw. An
        /// expression-bodied method such as =&gt; throw ... has no Body and returns false.
        /// </summary>
        public static bool IsOnlyThrowStatementAtBody(MethodDeclarationSyntax node)
        {
            if (node.Body == null)
                return false;

            if (node.Body.Statements.Count == 1)
                return node.Body.Statements[0].IsKind(SyntaxKind.ThrowStatement);

            return false;
        }

        /// <summary>
        /// Combines the current type's fields, properties and methods with the non-private ones
        /// inherited up to the first serializable base, then removes inherited members that match a
        /// current member.
        /// </summary>
        public static List<ISymbol> GetAllMembers(SemanticModelAdapter model,
                                                  List<ISymbol> typeMembers,
                                                  ITypeSymbol typeSmb)
        {
            var currentMembers = typeMembers.Where(IsInterestedMember);
            var baseMembers = new List<ISymbol>();
            GetBaseNonSerializableTypeMembers(typeSmb.BaseType, ref baseMembers);
            return GetAllMembersExceptOverriden(model, currentMembers, baseMembers);
        }

        private static void GetBaseNonSerializableTypeMembers(ITypeSymbol typeSmb,
                                                              ref List<ISymbol> members)
        {
            // Recursion ends past the top of the chain, at System.Object, or at the first base
            // implementing ISerializable, whose members are left out along with everything above
            // it.
            if (typeSmb == null)
                return;

            if (typeSmb.IsImplementInterface(SerializationMembersUtils.ISerializableName, false) ||
                typeSmb.FullName().Equals(SerializationMembersUtils.ObjectName))
            {
                return;
            }

            members.AddRange(typeSmb.GetMembers().Where(mem => mem.DeclaredAccessibility != Accessibility.Private
                                                               && IsInterestedMember(mem)));

            GetBaseNonSerializableTypeMembers(typeSmb.BaseType, ref members);
        }

        private static List<ISymbol> GetAllMembersExceptOverriden(SemanticModelAdapter model,
                                                                  IEnumerable<ISymbol> currentMembers,
                                                                  IEnumerable<ISymbol> baseMembers)
        {
            // Starts from the union and removes each base member matched by any current member.
            // For example, a current property Name and an inherited property Name leave only the
            // current one.
            var all = currentMembers.Concat(baseMembers).ToList();
            foreach (var current in currentMembers)
            {
                foreach (var bm in baseMembers)
                {
                    if (AreEqualSignatures(current, bm))
                        all.Remove(bm);
                }
            }
            return all;
        }

        /// <summary>
        /// Members match on kind and name. Methods also compare parameter count and type parameters
        /// but not parameter types, so Foo(int) and Foo(string) count as equal.
        /// </summary>
        private static bool AreEqualSignatures(ISymbol lhs, ISymbol rhs)
        {
            if (lhs.Kind != rhs.Kind || !lhs.Name.Equals(rhs.Name))
                return false;

            if (lhs.Kind == SymbolKind.Method)
            {
                var lm = lhs as IMethodSymbol;
                var rm = rhs as IMethodSymbol;

                return lm.Parameters.Length == rm.Parameters.Length &&
                    lm.TypeParameters.Equals(rm.TypeParameters);
            }

            return true;
        }

        /// <summary>
        /// Serves as a null-tolerant filter, both on GetMembers results and on symbols resolved
        /// from arbitrary expressions, which may not resolve.
        /// </summary>
        private static bool IsInterestedMember(ISymbol smb)
        {
            if (smb == null)
                return false;

            return smb.Kind == SymbolKind.Field || smb.Kind == SymbolKind.Property || smb.Kind == SymbolKind.Method;
        }

        /// <summary>
        /// For every AddValue call on the method's SerializationInfo parameter, resolves the value
        /// argument to the declarations of the members it reads and concatenates them; duplicates
        /// across calls are kept.
        /// </summary>
        public static List<SyntaxNode> GetDecsUsedAtGetObjectData(SemanticModelAdapter model,
                                                                  MethodDeclarationSyntax methodDecl)
        {
            // Single throws unless exactly one parameter has the SerializationInfo type, so the
            // method should first pass IsGetObjectDataMethod.
            var serInfoParamSmb = model.GetSymbol(methodDecl.ParameterList.Parameters.
                                                  Single(param => model.GetTypeSymbol(param).FullName().Equals(SerializationUtils.SerializationInfoName)));

            // The block body is searched when present; for an expression-bodied method the arrow
            // clause is searched instead.
            var usedMemsExprs = ((SyntaxNode) methodDecl.Body ?? methodDecl.ExpressionBody).DescendantNodes().
                                OfType<InvocationExpressionSyntax>().
                                Where(inv => IsAddValueMethod(model, inv, serInfoParamSmb));

            var result = new List<SyntaxNode>();
            foreach (var exprUsedMembers in usedMemsExprs)
            {
                // Index 1 is the value in AddValue(name, value). Casts and as-casts are stripped,
                // so info.AddValue("x", (object)_x) is traced from _x.
                var expr = exprUsedMembers.ArgumentList.Arguments[1].Expression.RetrieveExpression(WrappingExpressions.Cast | WrappingExpressions.CastAs);

                var memberFlags     = SyntaxNodeUtils.FindMemberOptions.AllMembers;
                Func<SyntaxNode, bool> predicate = null;

                // When the whole object is stored, as in info.AddValue("self", this), only the
                // this expression itself is looked up instead of all members.
                if (expr.IsKind(SyntaxKind.ThisExpression))
                {
                    memberFlags = SyntaxNodeUtils.FindMemberOptions.Self;
                    predicate = node => node.IsKind(SyntaxKind.ThisExpression);
                }

                var members     = SyntaxNodeUtils.GetMemberNodes(model, expr, memberFlags, predicate);
                var usedMembers = new List<SyntaxNode>(members.Length);

                foreach (var usedMem in members)
                {
                    // An invocation contributes the declarations of fields, properties or methods
                    // passed as arguments. It also adds either the receiver member, as _list in
                    // _list.Clear(), or the called method itself for an unqualified call such as
                    // Compute().
                    if (usedMem.IsKind(SyntaxKind.InvocationExpression))
                    {
                        var invExpr = (InvocationExpressionSyntax) usedMem;

                        usedMembers.AddRange(invExpr.ArgumentList.Arguments.              // x.Func(a,b,c)
                                             Select(argSyntax => model.GetSymbol(argSyntax.Expression)).
                                             Where(IsInterestedMember).Select(SerializationUtils.GetNodeDeclaration));

                        if (invExpr.Expression is MemberAccessExpressionSyntax)            // = x.Func...; this.x.m();
                        {
                            var mbmbAccExpr = (MemberAccessExpressionSyntax) invExpr.Expression;

                            var exprSmb = model.GetSymbol(mbmbAccExpr.Expression);
                            if (IsInterestedMember(exprSmb))     // x.UsedField.m();
                                usedMembers.Add(SerializationUtils.GetNodeDeclaration(exprSmb));
                        }
                        else
                        {
                            usedMembers.Add(SerializationUtils.GetNodeDeclaration(model.GetSymbol(invExpr))); // =m();
                        }
                    }
                    else
                    {                   // if (x.someCondition) :)
                        // Other nodes are traced through their recorded value information down to
                        // field or property declarations.
                        var varInfo        = model.GetVariableValueInfo(usedMem, true);
                        GetUsedMembers(model, varInfo, ref usedMembers, SymbolKind.Field, SymbolKind.Property);
                    }
                }

                result.AddRange(usedMembers);
            }

            return result.ToList();
        }

        private static bool IsAddValueMethod(SemanticModelAdapter model,
                                             InvocationExpressionSyntax node,
                                             ISymbol serInfoParamSmb
                                            )
        {
            // Only qualified calls count: the receiver must resolve to the same symbol as the
            // SerializationInfo parameter and the name must be AddValue. So info.AddValue(...)
            // matches, but a call through a local copy of info does not.
            if (!(node.Expression is MemberAccessExpressionSyntax))
                return false;

            var smbNode   = (MemberAccessExpressionSyntax) node.Expression;
            var objSmb    = model.GetSymbol(smbNode.Expression);

            if (!objSmb.EqualsSymbol(serInfoParamSmb))
                return false;

            return smbNode.Name.Identifier.ValueText.Equals(AddValueMethodName);
        }

        public static List<VariableDeclaratorSyntax> GetAssociatedFields(this SemanticModelAdapter model, SyntaxNode node)
        {
            // Each returned expression is turned into variable value information and traced down
            // to the field declarations it depends on.
            var returnedExprsVars = GetReturnedExpressions(model, node).Select(expr => model.GetVariableValueInfo(expr, true));

            var fields = new List<VariableDeclaratorSyntax>();
            foreach (var returnedVar in returnedExprsVars)
                fields.AddRange(GetUsedFields(model, returnedVar));

            return fields;
        }

        private static List<ExpressionSyntax> GetReturnedExpressions(SemanticModelAdapter model, SyntaxNode node)
        {
            var returnedExprs = new List<ExpressionSyntax>();

            // Only block-bodied methods yield anything, since GetReturnedSubExprs returns nothing
            // for a null Body; node kinds other than methods and properties give an empty list.
            if (node.IsKind(SyntaxKind.MethodDeclaration))
            {
                var propDecl = (MethodDeclarationSyntax) node;
                returnedExprs.AddRange(GetReturnedSubExprs(model, propDecl.Body));
            }
            else if (node.IsKind(SyntaxKind.PropertyDeclaration))
            {
                var propDecl = node as PropertyDeclarationSyntax;
                if (propDecl.AccessorList == null)     // => b.m().Field;
                {
                    // Descends only into the arrow clause and simple member accesses, so for =>
                    // b.m().Field it yields Field, but b and m inside the invocation are not
                    // visited.
                    returnedExprs.AddRange(propDecl.ExpressionBody.
                                            DescendantNodes(dn => dn == propDecl.ExpressionBody || dn.IsKind(SyntaxKind.SimpleMemberAccessExpression)).
                                            OfType<IdentifierNameSyntax>());
                }
                else
                {
                    // Single throws when the property has no get accessor.
                    var getter = propDecl.AccessorList.Accessors.
                                 Single(ads => ads.IsKind(SyntaxKind.GetAccessorDeclaration));

                    returnedExprs.AddRange(GetReturnedSubExprs(model, getter));
                }
            }

            return returnedExprs;
        }

        private static IEnumerable<ExpressionSyntax> GetReturnedSubExprs(SemanticModelAdapter model, SyntaxNode node)
        {
            if (node == null)
                return Enumerable.Empty<ExpressionSyntax>();

            // Every return statement below the node is included, so returns inside nested lambdas
            // or local functions are collected too.
            return node.DescendantNodes().
                OfType<ReturnStatementSyntax>().
                SelectMany(rss => SyntaxNodeUtils.GetMemberNodes(model, rss));
        }

        private static List<VariableDeclaratorSyntax> GetUsedFields(SemanticModelAdapter model,
                                                                     VariableValueInfo varInfo)
        {
            var foundFields = new List<SyntaxNode>();
            GetUsedMembers(model, varInfo, ref foundFields, SymbolKind.Field);
            // Cast throws if a found declaration is not a VariableDeclaratorSyntax.
            return foundFields.Cast<VariableDeclaratorSyntax>().ToList();
        }

        private static void GetUsedMembers(SemanticModelAdapter model,
                                           VariableValueInfo varInfo,
                                           ref List<SyntaxNode> usedMembers,
                                           params SymbolKind[] memberKinds)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack when
            // assignment chains recurse too deeply.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            if (varInfo.IsKind(VariableKind.Member))
            {
                // A member with no recorded assignment falls back to every identifier in its
                // environment node whose symbol has one of the requested kinds.
                if (varInfo.LastAssignments.Length == 0)
                {
                    usedMembers.AddRange(varInfo.EnvironmentNode.DescendantNodesAndSelf().
                                         OfType<IdentifierNameSyntax>().
                                         Select(identifier => model.GetSymbol(identifier)).
                                         Where(smb => memberKinds.Any(mk => smb?.Kind == mk)).
                                         Select(SerializationUtils.GetNodeDeclaration));
                    return;
                }
            }

            // Without this check, a variable listing itself would recurse forever; its other
            // assignments are then not followed either.
            if (varInfo.LastAssignments.Any(la => la == varInfo))   // Because of variables with changing value(s++)
                return;

            // Each remaining last assignment is traced recursively, adding to the same list.
            foreach (var lastAss in varInfo.LastAssignments)
                GetUsedMembers(model, lastAss, ref usedMembers, memberKinds);
        }
    }
}
