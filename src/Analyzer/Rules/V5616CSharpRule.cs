/*
 * Reports untrusted data that reaches process-launch sinks, and picks the weakness ID and the
 * message that the base taint rule reports. GetCWEId classifies the sink in three ways: by the
 * parameter a tainted argument fills in Process.Start, by assignment to an Arguments or FileName
 * property, or, when a previous infector is given, by walking up through concatenation,
 * interpolation and member-call chains to an enclosing assignment or ProcessStartInfo constructor
 * argument. The chosen ID then selects the wording in CreateBasicMessageInfo, GetDefaultMessage
 * and GetFormatMessageForVariable, where 88 gets argument-injection text and any other ID gets the
 * general text. The remaining overrides tell the base which annotations mark sinks and sanitizers,
 * and which nodes to highlight.
 */
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules;
using BelraVex.ObmeRix.Rules.Base;
using EvbenorReportsLibrary.AnalyzerReport.Enums;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
	public class V5616CSharpRule : TaintRuleBase, ISingleErrorCodeRule, ISASTRuleInfo
	{
		/// <summary>
		/// Fallback ID, returned whenever no more specific sink is recognised.
		/// </summary>
		private const uint CommandInjectionCommonCWE = 77;
		/// <summary>
		/// Returned for the "arguments" parameter or the Arguments property.
		/// </summary>
		private const uint ArgumentInjectionCWEId = 88;
		/// <summary>
		/// Returned for the "fileName" parameter or the FileName property.
		/// </summary>
		private const uint NotArgumentInjectionCWEId = 78;
		public string ErrorCode => "V5616";
		public uint Level => 2;
		public uint CWEId => CommandInjectionCommonCWE;
		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;
		public IEnumerable<string> SASTIds { get; } = [AnalysisResults.GetOWASPId(5, 3, 8)];

		protected override MessageInfo CreateBasicMessageInfo(string infectorStr, uint cwe)
		{
			// Only the argument-injection ID gets its own message pair; every other ID takes its
			// short text from GetDefaultMessage.
			if (cwe == ArgumentInjectionCWEId)
			{
				return new MessageInfo(
					AnalyzerResources.V5616MessageArgumentInjection,
					AnalyzerResources.V5616MessageArgumentInjectionVerbose,
					infectorStr
				);
			}

			return new MessageInfo(
					GetDefaultMessage(cwe),
					AnalyzerResources.V5616MessageVerbose,
					infectorStr
				);
		}
		protected override MessageInfo CreateInterproceduralMessageInfoWithInfector(string methodKindStr, string indexNumberAsString, string infectorStr, uint cwe)
		{
			return new MessageInfo(
					AnalyzerResources.V5616MessageInterprocedural,
					AnalyzerResources.V5616MessageInterproceduralVerbose,
					methodKindStr,
					indexNumberAsString,
					infectorStr
				);
		}

		/// <summary>
		/// With no infector, the same interprocedural text serves as both the short and the verbose
		/// form, filled only with the method kind and index.
		/// </summary>
		protected override MessageInfo CreateInterproceduralMessageInfoWithoutInfector(string methodKindStr, string indexNumberAsString, uint cwe)
		{
			return new MessageInfo(
					AnalyzerResources.V5616MessageInterprocedural,
					AnalyzerResources.V5616MessageInterprocedural,
					methodKindStr,
					indexNumberAsString
				);
		}

		protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithInfector(ExpressionSyntax property, string infectorStr)
		{
			return new MessageInfo(
					AnalyzerResources.V5616MessageInterproceduralProperty,
					AnalyzerResources.V5616MessageInterproceduralPropertyVerbose,
					infectorStr
				);
		}

		protected override MessageInfo CreateInterproceduralPropertyMessageInfoWithoutInfector(ExpressionSyntax property)
		{
			return new MessageInfo(
					AnalyzerResources.V5616MessageInterproceduralProperty
				);
		}

		protected override UtilizationEventType GetAttackTargetUtilizationEventType() => UtilizationEventType.CommandInjectionTarget;

		protected override uint GetCWEId(
			ExpressionSyntax infector,
			SemanticModelAdapter model,
			(SyntaxNode?, SyntaxNode?, int) interprocInfo = default,
			ExpressionSyntax? previousInfector = null)
		{
			// A default tuple (both nodes null, index zero) marks a direct flow; any non-default
			// part marks it as interprocedural.
			bool interprocedural = interprocInfo.Item1 != null || interprocInfo.Item2 != null || interprocInfo.Item3 != 0;
			if (!interprocedural)
			{
				// For Process.Start("cmd", tainted), the argument maps to "arguments" and yields
				// 88, while a tainted first argument maps to "fileName" and yields 78.
				if (infector.Parent is ArgumentSyntax argumentSyntax && TryRetreiveParameterNameForArgument(typeof(Process), nameof(Process.Start), argumentSyntax, model, out var name))
				{
					// A "startInfo" argument does not return here and falls through to the
					// property and previous-infector checks.
					if (name != "startInfo")
					{
						if (name == "arguments")
						{
							return ArgumentInjectionCWEId;
						}
						else if (name == "fileName")
						{
							return NotArgumentInjectionCWEId;
						}
						else
						{
							return CommandInjectionCommonCWE;
						}
					}
				}
			}
			// For example, psi.Arguments = tainted yields 88 and psi.FileName = tainted yields 78.
			if (!interprocedural && IsInfectorAssignedToKnownProperty(model, infector, out var id))
				return id!.Value;
			if (previousInfector != null)
			{
				var currentInfector = (SyntaxNode)previousInfector;
				if (currentInfector.Parent == null)
					return CommandInjectionCommonCWE;
				var expr = currentInfector.Parent;
				// Climbs from the previous infector through wrapping expressions. For new
				// ProcessStartInfo("cmd", "/c " + x), x climbs to the AddExpression, whose parent
				// is an argument, so the constructor check below finds "arguments" and returns 88.
				while (expr.IsKind(SyntaxKind.AddExpression) || expr.IsKind(SyntaxKind.InterpolatedStringExpression) || expr.IsKind(SyntaxKind.Interpolation)
					|| (expr as MemberAccessExpressionSyntax)?.Expression == currentInfector // uri.ToString()
					|| (expr as InvocationExpressionSyntax)?.Expression == currentInfector) // `uri.ToString(...)` and not `foo(uri)`
				{
					currentInfector = expr;
					// Running out of parents before reaching a recognised sink returns the
					// fallback ID.
					if (expr.Parent == null)
						return CommandInjectionCommonCWE;
					expr = expr.Parent;
				}
				if (IsInfectorAssignedToKnownProperty(model, currentInfector, out var id2))
					return id2!.Value;
				if (currentInfector.Parent is ArgumentSyntax argumentSyntax && TryRetreiveParameterNameForArgument(typeof(ProcessStartInfo), ".ctor", argumentSyntax, model, out var name))
				{
					if (name == "fileName")
						return NotArgumentInjectionCWEId;
					else if (name == "arguments")
						return ArgumentInjectionCWEId;
				}
			}

			return CommandInjectionCommonCWE;
		}

		/// <summary>
		/// Resolves the invoked method from the argument list's parent and requires both the
		/// containing type and the name to match. It then maps the argument by position to a
		/// parameter name, and an index outside the parameter list gives false.
		/// </summary>
		private bool TryRetreiveParameterNameForArgument(Type type, string methodName, ArgumentSyntax argument, SemanticModelAdapter model, out string? parameterName)
		{
			var argumentList = argument.Parent as ArgumentListSyntax;
			if (argumentList != null
				&& model.TryGetSymbol<IMethodSymbol>(argumentList.Parent, out var methodSymbol)
				&& TypeUtils.AreTypesEqual(methodSymbol.ContainingType, type)
				&& methodSymbol.Name == methodName)
			{
				int index = argumentList.Arguments.IndexOf(argument);
				if (index >= 0 && index < methodSymbol.Parameters.Length)
				{
					parameterName = methodSymbol.Parameters[index].Name;
					return true;
				}
			}
			parameterName = null;
			return false;
		}

		/// <summary>
		/// Applies only when the infector is the right-hand side of an assignment to a property.
		/// The property is matched by name alone, whatever its containing type.
		/// </summary>
		private bool IsInfectorAssignedToKnownProperty(SemanticModelAdapter model, SyntaxNode infector, out uint? cwe)
		{
			cwe = null;
			if (infector.Parent is AssignmentExpressionSyntax assignmentExpression && assignmentExpression.Right == infector
					&& model.TryGetSymbol(assignmentExpression.Left, out IPropertySymbol? propertySymbol))
			{
				if (propertySymbol.Name == nameof(ProcessStartInfo.Arguments))
				{
					cwe = ArgumentInjectionCWEId;
				}
				else if (propertySymbol.Name == nameof(ProcessStartInfo.FileName))
				{
					cwe = NotArgumentInjectionCWEId;
				}
			}

			return cwe != null;
		}

		protected override string GetDefaultMessage(uint cweId) =>
			cweId == ArgumentInjectionCWEId
				? AnalyzerResources.V5616MessageArgumentInjection
				: AnalyzerResources.V5616Message;

		protected override string GetFormatMessageForVariable(uint cweId) =>
			cweId == ArgumentInjectionCWEId
				? AnalyzerResources.V5616MessageArgumentInjectionVariableVerbose
				: AnalyzerResources.V5616MessageVariableVerbose;

		protected override bool IsArgAttackTarget(CSharpMethodArgumentAnnotation annotation)
			=> annotation.CommandInjectionTarget;

		protected override bool IsPropertyAttackTarget(CSharpPropertyAnnotation annotation)
			=> annotation.CommandInjectionTarget;

		/// <summary>
		/// A value counts as cleaned if it carries either unspecified or command-injection
		/// sanitization.
		/// </summary>
		protected override bool IsValueSanitized(TaintAnnotation annotation)
			=> annotation.IsSanitized(SanitizationType.Unspecified)
			|| annotation.IsSanitized(SanitizationType.CommandInjection);

		/// <summary>
		/// Nodes are ordered from infector through the optional previous infector to the source,
		/// and the interprocedural form inserts the call site just before the source.
		/// </summary>
		protected override SyntaxNode[] GetNodesArrayForPositions(ExpressionSyntax infector, SyntaxNode infectionSource, ExpressionSyntax? previousInfector = null)
			=> previousInfector == null
				? [infector, infectionSource]
				: [infector, previousInfector, infectionSource];

		protected override SyntaxNode[] GetNodesArrayForPositionsInterprocedural(ExpressionSyntax infector, SyntaxNode interprocSite, SyntaxNode infectionSource, ExpressionSyntax? previousInfector = null)
			=> previousInfector == null
				? [infector, interprocSite, infectionSource]
				: [infector, previousInfector, interprocSite, infectionSource];
	}
}
