/*
 * Flags a property setter whose last reference to its implicit value parameter is the left side of
 * an assignment. VisitPropertyDeclaration picks that reference, and CheckCurrentValueIden walks
 * its ancestors up to the setter body. The walk gives up when the chain passes a call, a condition
 * that reads value, or a non-block node that names value more than once.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;
using EvbenorReportsLibrary.AnalyzerReport.Enums;

namespace BelraVex.ObmeRix.Analyzer.Rules {
	public class V3143CSharpRule : ISingleErrorCodeRule, IVisitPropertyDeclarationRule {
		public string ErrorCode => "V3143";
		public uint Level => 2;
		public uint CWEId => 0;
		public AnalyzerType AnalyzerType => AnalyzerType.CSharp;

		private const string ValueWord = "value";

		public void VisitPropertyDeclaration(SemanticModelAdapter model, VisitInfo visitInfo, PropertyDeclarationSyntax node, AnalysisResults results) {
			if (node.AccessorList == null)
				return;

			var propSetter = node.AccessorList.Accessors.FirstOrDefault(x => x.Kind() == SyntaxKind.SetAccessorDeclaration);

			if (propSetter == null)
				return;

			// Only identifiers whose symbol is implicitly declared count, so this.value or another
			// member that is merely named value is ignored.
			var idns = propSetter.DescendantNodes().Where(x => x is IdentifierNameSyntax id && id.Identifier.Text == ValueWord && model.GetSymbol(x)?.IsImplicitlyDeclared == true);

			if (!idns.Any())
				return;

			// Only the last such reference is judged.
			var idn = idns.Last();


			if (CheckCurrentValueIden(idn, propSetter)) {
				results.AppendError(this, idn, AnalyzerResources.V3143Message);
			}

		}

		private bool CheckCurrentValueIden(SyntaxNode value, SyntaxNode setter) {
			SyntaxNode current = value;
			bool result = false;

			// For set { value = 5; } the walk visits the assignment, whose left side is value,
			// which sets result. It then visits the expression statement and the block, whose
			// parent is the setter, so the loop ends and true is returned.
			while (current.Parent != setter) {
				current = current.Parent;
        
				if (current.IsKind(SyntaxKind.Block))
					continue;

				if (current is InvocationExpressionSyntax)
					return false;

				// Blocks were skipped above, so this count covers one statement or expression at a
				// time, and any identifier spelled value counts, implicit or not.
				if (current.DescendantNodes().Count(x => x is IdentifierNameSyntax id && id.Identifier.Text == ValueWord) > 1) {
					return false;
				}

				if (current.IsKind(SyntaxKind.IfStatement) || current.IsKind(SyntaxKind.ConditionalExpression)) {

					ExpressionSyntax cond;


          if (current is IfStatementSyntax ifs) {
						cond = ifs.Condition;
					}
					else if (current is ConditionalExpressionSyntax cens) {
						cond = cens.Condition;
					}
					else {
						continue;
					}

					if(cond.DescendantNodesAndSelf().Any(x => x is IdentifierNameSyntax id && id.Identifier.Text == ValueWord)) {
						return false;
					}
				}


        if (current is AssignmentExpressionSyntax aes && aes.Left is IdentifierNameSyntax idn) {
					if (idn.Identifier.Text == ValueWord) {
						result = true;
					}
				}

			}

			return result;
		}

	}
}
