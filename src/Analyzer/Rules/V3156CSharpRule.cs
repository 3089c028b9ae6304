/*
 * Reports arguments to method calls and constructors whose value is null or may be null where the
 * callee expects a non-null value. Each invocation or object creation takes one of two paths: if
 * an annotation with per-parameter NotNull flags exists, the arguments are matched against it;
 * otherwise each argument's virtual value is asked whether the callee records a not-null
 * expectation for it. Both paths share the same null test and the same exemptions (Path or File
 * callers, Array.Copy, catching argument-related exceptions, unit tests). The _isExtensionMethod
 * flag is set per invocation before any argument is checked and shifts positions by one for
 * reduced extension calls. _argumentsThatWereAppend keeps reported arguments so the same variable
 * is reported only once until a block's visit clears it.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.CommonTypes;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System.IO;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	/// <summary>
	/// <para>Class that represents the diagnostic V3156.</para>
	/// This diagnostic is classified as: 
	/// <para><see href="https://cwe.mitre.org/data/definitions/628.html">CWE-628</see></para>
	/// </summary>
	public class V3156CSharpRule : ISingleErrorCodeRule,
		IVisitInvocationExpressionRule,
		IVisitObjectCreationExpressionRule,
		IVisitBlockRule
	{
		public const string errorCode = "V3156";

		/// <summary>
		/// Used instead of Level when the argument is a literal null or a default of a reference
		/// type.
		/// </summary>
		private const uint DirectNullWarningLevel = 3;

		/// <summary>
		/// Reset at the start of each visit and set by ApplyRuleV3156ThisArgument, so it must be
		/// read only after that call within the same invocation.
		/// </summary>
		private bool _isExtensionMethod;

		public AnalyzerType AnalyzerType { get; } = AnalyzerType.CPP; // Hack

		public string ErrorCode { get; } = errorCode;
		public uint CWEId => 628;
		public uint Level { get; } = 2;

		/// <summary>
		/// Arguments already reported; NodeWasAppend compares against these by variable, not by
		/// node identity.
		/// </summary>
		private readonly List<SyntaxNode> _argumentsThatWereAppend = [];

		public void VisitInvocationExpression(SemanticModelAdapter model, VisitInfo visitInfo, InvocationExpressionSyntax node, AnalysisResults results)
		{
			_isExtensionMethod = false;

			// Stays null when the callee's body is found, which sends the call to the
			// inter-procedural check instead of the annotation check.
			CSharpMethodAnnotation? methodAnnotation = null;
			var methodBody = VirtualValuesUtils.GetBodyForExpression(model, node, false, out _, out _, out _);

			if (methodBody is null)
			{
				methodAnnotation = model.GetMethodAnnotation(node);
			}

			// Must run before ApplyRuleV3156 because it sets the extension flag that decides the
			// argument offset.
			ApplyRuleV3156ThisArgument(model, visitInfo, node, results);
			ApplyRuleV3156(model, visitInfo, node, results, node.ArgumentList, methodAnnotation?.Arguments);
		}

		public void VisitObjectCreationExpression(SemanticModelAdapter model, VisitInfo visitInfo, ObjectCreationExpressionSyntax node, AnalysisResults results)
		{
			// Constructors are never reduced extension calls, so positions are never shifted here.
			_isExtensionMethod = false;

			var objectCreationAnnotation = model.GetObjectCreationAnnotation(node);

			ApplyRuleV3156(model, visitInfo, node, results, node.ArgumentList, objectCreationAnnotation?.Arguments);
		}

		public void VisitBlock(SemanticModelAdapter model, VisitInfo visitInfo, BlockSyntax node, AnalysisResults results)
		{
			// Each visited block adds a handler that empties the whole list, so a duplicate report
			// is suppressed only until that event fires.
			visitInfo.AfterNodeVisit += (_, _) => _argumentsThatWereAppend.Clear();
		}

		private void ApplyRuleV3156(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ExpressionSyntax node,
			AnalysisResults results,
			ArgumentListSyntax? argumentList,
			List<CSharpMethodArgumentAnnotation>? argumentAnnotations)
		{
			// A call with no arguments still had its extension receiver checked in
			// ApplyRuleV3156ThisArgument.
			if (argumentList is null || argumentList.Arguments.Count is 0)
			{
				return;
			}

			if (argumentAnnotations is not null)
			{
				ApplyRuleV3156Standard(
					model,
					visitInfo,
					node,
					results,
					argumentAnnotations,
					argumentList.Arguments.Select(arg => arg.Expression).ToList());
				return;
			}

			for (var i = 0; i < argumentList.Arguments.Count; i++)
			{
				// For a reduced extension call s.Ext(a, b), a is parameter 1 and b parameter 2,
				// since the receiver s was checked as parameter 0.
				var index = _isExtensionMethod
					? i + 1
					: i;

				ApplyRuleV3156InterProcedural(model, visitInfo, node, argumentList.Arguments[i].Expression, results, index);
			}
		}

		private void ApplyRuleV3156Standard(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ExpressionSyntax invocationExpression,
			AnalysisResults results,
			List<CSharpMethodArgumentAnnotation> annotationArguments,
			List<ExpressionSyntax> expressionArguments)
		{
			// A reduced extension call has its receiver as annotated argument 0, which
			// ApplyRuleV3156ThisArgument checks, so the written arguments start at 1.
			var offset = _isExtensionMethod ? 1 : 0;
			// Optional parameters left out have no written argument to check.
			for (var i = offset; i < annotationArguments.Count && i - offset < expressionArguments.Count; i++)
			{
				// A params parameter is checked only when exactly one written argument fills it;
				// for annotations [x, params y] and arguments (a, b, c), i is 1 and the count 3
				// differs from 2, so the loop ends after checking a.
				if (annotationArguments[i].Params && expressionArguments.Count != i + 1 - offset)
				{
					return;
				}

				var argumentExpression = expressionArguments[i - offset];
				var virtualValue = VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, argumentExpression);
				// A literal null inside a lambda is skipped, while the same literal elsewhere is
				// reported with the higher warning level.
				if (annotationArguments[i].NotNull
					&& IsNullOrPotentialNull(virtualValue)
					&& !FindDiagnosticExceptions(model, invocationExpression)
					&& !IsDirectNullInsideLambda(model, argumentExpression)
					&& !NullDerefRuleBase.CheckConnectedVariablesException(virtualValue, argumentExpression))
				{
					var warningLevel = GetWarningLevel(model, argumentExpression);
					AppendErrorStandard(model, argumentExpression, invocationExpression, results, i, warningLevel);
				}
			}
		}

		private void ApplyRuleV3156InterProcedural(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			ExpressionSyntax invocationExpression,
			ExpressionSyntax argument,
			AnalysisResults results,
			int index)
		{
			// The first reference value carrying annotations from the argument is used; values of
			// other kinds are ignored.
			var finder = VirtualValuesFinder.Create(model, visitInfo, invocationExpression);
			var virtualValue = finder.GetVirtualValuesContainer(invocationExpression)
				.GetAnnotatedValuesFromArgument(model, invocationExpression, argument, visitInfo.ParentContainer.Walker.TimeoutAndGlobalCancellationToken)
				.OfType<ReferenceVirtualValue>()
				.FirstOrDefault();

			// The annotation exists only when something reachable from the callee needs this
			// argument to be non-null; its Site is the call where that need arises.
			var utilizationEventAnnotation = virtualValue?.FindAnnotation(UtilizationEventType.NotNullArgumentExpected, argument);
			if (utilizationEventAnnotation is null)
			{
				return;
			}

			// The exemptions are checked both at the visited call and at the call inside the
			// callee where the value is required.
			if (IsNullOrPotentialNull(VirtualValuesUtils.GetReferenceVirtualValue(model, visitInfo.ParentContainer, argument))
				&& !FindDiagnosticExceptions(model, invocationExpression)
				&& !FindDiagnosticExceptions(model, utilizationEventAnnotation.Site)
				&& !NullDerefRuleBase.CheckConnectedVariablesException(virtualValue, argument))
			{
				// No explicit warning level is passed here, unlike the annotation path.
				AppendErrorInterProcedural(model, argument, invocationExpression, utilizationEventAnnotation.Site, results, index);
			}
		}
		
		private void ApplyRuleV3156ThisArgument(
			SemanticModelAdapter model,
			VisitInfo visitInfo,
			InvocationExpressionSyntax invocation,
			AnalysisResults results)
		{
			// Only a reduced extension call written as receiver.Method() has its receiver checked,
			// as parameter index 0.
			if (invocation.Expression is MemberAccessExpressionSyntax access && model.IsReducedExtensionMethod(access))
			{
				_isExtensionMethod = true;
				ApplyRuleV3156InterProcedural(
					model, visitInfo, invocation,
					access.Expression, results, index: 0);
			}
			// After ?. the receiver is not null; the written arguments are shifted all the same.
			else if (invocation.Expression is MemberBindingExpressionSyntax binding
				&& model.GetSymbol(binding) is IMethodSymbol { MethodKind: MethodKind.ReducedExtension })
			{
				// The receiver after ?. has already been tested for null, so it is not checked,
				// but the flag is still set so the other arguments are shifted.
				_isExtensionMethod = true;
			}
		}

		private static bool IsNullOrPotentialNull(ReferenceVirtualValue? virtualValue)
		{
			// A value that has already been dereferenced is left to other diagnostics rather than
			// reported again here.
			if (virtualValue.FindAnnotation(UtilizationEventType.Dereference) is not null)
			{
				return false;
			}

			// A value marked with the null-forgiving operator is treated as non-null.
			if (virtualValue.IsNullSuppressedValue())
			{
				return false;
			}

			return virtualValue.IsNullOrPotentialNull;
		}

		private static bool FindDiagnosticExceptions(SemanticModelAdapter model, SyntaxNode? invocationExpression)
		{
			if (invocationExpression is null)
			{
				return false;
			}

			// Calls on Path or File, and calls to Array.Copy, are exempt.
			if (invocationExpression is InvocationExpressionSyntax invocation
				&& (SyntaxNodeUtils.IsCallerTypeAnyOf(invocation, model, _exceptionalClasses) == true
				|| SyntaxNodeUtils.IsCalleeMethodAnyOf(invocation, model, _exceptionTypeToMethodTuples) == true))
			{
				return true;
			}

			// A call inside a try block that catches Exception, SystemException, ArgumentException
			// or ArgumentNullException is exempt.
			if (invocationExpression.IsInsideTryCatch(model, _exceptionalExceptionTypes))
			{
				return true;
			}

			if (invocationExpression.IsInsideUnitTestMarked(model))
			{
				return true;
			}

			return false;
		}

		private static readonly Type[] _exceptionalClasses =
		[
			typeof(Path),
			typeof(File)
		];

		private static readonly (Type type, string methodName)[] _exceptionTypeToMethodTuples =
		[
			(typeof(System.Array), "Copy")
		];

		private static readonly Type[] _exceptionalExceptionTypes =
		[
			typeof(System.Exception),
			typeof(System.SystemException),
			typeof(System.ArgumentException),
			typeof(System.ArgumentNullException)
		];


		private bool IsDirectNullInsideLambda(SemanticModelAdapter model, SyntaxNode node) =>
			IsDirectNull(model, node) == true && node.IsInLambda();


		private uint GetWarningLevel(SemanticModelAdapter model, SyntaxNode node) =>
			IsDirectNull(model, node) == true ? DirectNullWarningLevel : Level;

		/// <summary>
		/// Returns null when the expression's type cannot be resolved; both callers treat that null
		/// as not a direct null.
		/// </summary>
		private static bool? IsDirectNull(SemanticModelAdapter model, SyntaxNode node)
		{
			if (node.IsKind(SyntaxKind.NullLiteralExpression))
			{
				return true;
			}

			var symbol = model.GetTypeSymbol(node);
			if (symbol is null)
			{
				return null;
			}

			// default and default(T) count as a direct null only when the type is a reference
			// type, so default(int) gives false.
			return (node.IsKind(SyntaxKind.DefaultExpression) || node.IsKind(SyntaxKind.DefaultLiteralExpression))
				&& symbol.IsReferenceType;
		}

		private void AppendErrorStandard(
			SemanticModelAdapter model,
			ExpressionSyntax argument,
			SyntaxNode useInNode,
			AnalysisResults results,
			int index,
			uint warningLevel)
		{
			var (usedInNodeName, usedInNodeType) = GetMethodOrConstructorNameAndType(useInNode);
			// Calls whose target is neither a plain name, a member access nor a member binding
			// give no name and are not reported.
			if (usedInNodeName is null)
			{
				return;
			}

			// The ordinal is one-based, so argument index 0 is written as position 1.
			var error = string.Format(AnalyzerResources.V3156Message,
				SyntaxNodeUtils.GetIndexNumberAsString(index + 1),
				usedInNodeName,
				usedInNodeType);
			// A literal null or default argument gets no verbose text.
			var verbose =
				IsNullExpression(argument)
					? string.Empty
					: string.Format(
						AnalyzerResources.V3156MessageVerbose,
						SyntaxNodeUtils.GetIndexNumberAsString(index + 1),
						usedInNodeName,
						usedInNodeType,
						argument.GetNormalizedText());

			// The argument is recorded only after it is reported, so later arguments holding the
			// same variable are skipped.
			if (!NodeWasAppend(model, argument))
			{
				results.AppendError(this, argument, error, verbose, warningLevel, null, AnalyzerResources.V3156MessageVerbose);
				_argumentsThatWereAppend.Add(argument);
			}
		}

		private void AppendErrorInterProcedural(
			SemanticModelAdapter model,
			ExpressionSyntax argument,
			SyntaxNode useInNode,
			SyntaxNode useInNodeInterProc,
			AnalysisResults results,
			int index)
		{
			var (usedInNodeName, usedInNodeType) = GetMethodOrConstructorNameAndType(useInNode);
			var (usedInNodeNameInterProc, usedInNodeTypeInterProc) = GetMethodOrConstructorNameAndType(useInNodeInterProc);
			// Both the visited call and the call inside the callee need a name, or nothing is
			// reported.
			if (usedInNodeName is null || usedInNodeNameInterProc is null)
			{
				return;
			}

			var error = string.Format(AnalyzerResources.V3156MessageInterProcedural,
				SyntaxNodeUtils.GetIndexNumberAsString(index + 1),
				usedInNodeName,
				usedInNodeType,
				usedInNodeNameInterProc,
				usedInNodeTypeInterProc);
			var verbose =
				IsNullExpression(argument)
					? string.Empty
					: string.Format(
						AnalyzerResources.V3156MessageInterProceduralVerbose,
						SyntaxNodeUtils.GetIndexNumberAsString(index + 1),
						usedInNodeName,
						usedInNodeType,
						usedInNodeNameInterProc,
						usedInNodeTypeInterProc,
						argument.GetNormalizedText());

			// The report points both at the argument and at the call inside the callee that needs
			// it non-null.
			var positions = new List<SourceFilePosition>
			{
				argument.GetPosition(),
				useInNodeInterProc.GetPosition()
			};

			if (!NodeWasAppend(model, argument))
			{
				results.AppendError(this, positions, error, verbose, null, null, AnalyzerResources.V3156MessageInterProceduralVerbose);
				_argumentsThatWereAppend.Add(argument);
			}
		}


		private bool NodeWasAppend(SemanticModelAdapter model, SyntaxNode node)
		{
			foreach (var appendNode in _argumentsThatWereAppend)
			{
				// CompareByValueAlways means two different syntax nodes that refer to the same
				// variable count as a match.
				if (SyntaxNodeUtils.AreNodesTheSameVariable(
					model, node, appendNode,
					SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the name shown in the message together with "method" or "constructor"; (null,
		/// null) for any other node.
		/// </summary>
		private static (string? name, string? type) GetMethodOrConstructorNameAndType(SyntaxNode node)
		{
			if (node is InvocationExpressionSyntax invocationExpression)
			{
				var name = invocationExpression.Expression switch
				{
					IdentifierNameSyntax identifier => identifier.GetNormalizedText(),
					MemberAccessExpressionSyntax memberAccess => memberAccess.Name.GetNormalizedText(),
					MemberBindingExpressionSyntax memberBinding => memberBinding.Name.GetNormalizedText(),
					_ => null
				};
				return (name, "method");
			}
			if (node is ObjectCreationExpressionSyntax typeCreationExpression)
			{
				return (typeCreationExpression.Type.GetNormalizedText(), "constructor");
			}

			return (null, null);
		}

		/// <summary>
		/// Only the syntax kind is checked, so a variable holding null does not count here.
		/// </summary>
		private bool IsNullExpression(ExpressionSyntax argument) =>
			argument.IsKindEqual([SyntaxKind.NullLiteralExpression, SyntaxKind.DefaultLiteralExpression, SyntaxKind.DefaultExpression]);
	}
}
