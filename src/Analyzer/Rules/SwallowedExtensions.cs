/*
 * Classifies a catch clause by whether its caught exception is carried on: thrown again, wrapped,
 * filtered on, passed out or rethrown in an equivalent form. SuppressionFilter judges the clause's
 * overall shape: its declaration, its catch type and how many throws it has. LegalThrowPredicate
 * combines eight checks on how the variable named by a token reaches throw statements, filters,
 * arguments and out parameters. AggrFalsePositive covers AggregateException clauses separately.
 * Every check walks the catch block's syntax and resolves symbols through SemanticModelAdapter.
 * Most checks match the variable by its name text, not by symbol identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public static class SwallowedExtensions
{
	/// <summary>
	/// Number of throws for which no diagnostic is triggered. </summary>
	private const int ThrowThreshold = 4;

	/// <summary>
	/// Returns true when at least one of the eight checks finds that the exception named by the
	/// token is propagated. Each check is stored in a local before the OR, so all eight run even
	/// when an earlier one is already true.
	/// </summary>
	internal static readonly Func<CatchClauseSyntax, SemanticModelAdapter, SyntaxToken, bool>
		LegalThrowPredicate = (catch_, model, token) =>
								  {
									  // Yields the indexes of throws that pass the variable as an
									  // argument; only whether any exist matters here.
									  var sourceExceptionPassed = SourceExceptionPassed(catch_, model, token);
									  var sourceExceptionUsedInOtherEx = SourceExceptionUsedInOtherEx(catch_, model, token);
									  var useIndirect = UseIndirect(catch_, token);
									  var useIndirectAsOut = UseIndirectAsOut(catch_, model, token);
									  var useInFilter = UseInFilter(catch_, token);
									  var thrownAsInnerEx = ThrownAsInnerEx(catch_, model, token);
									  // Unlike the other checks, this one ignores the token: any
									  // exception-typed argument in a thrown creation or call
									  // counts.
									  var useInComlex = UseInComlex(catch_, model);
									  var sameRethrow = SameRethrow(catch_, model, token);

									  return sourceExceptionPassed.Length != 0
										  || sourceExceptionUsedInOtherEx
										  || useIndirect
										  || useIndirectAsOut
										  || useInFilter
										  || thrownAsInnerEx
										  || useInComlex
										  || sameRethrow;
								  };

	/// <summary>
	/// Returns true if the catch block meets one of the following conditions: <br/>
	/// 1) Catches a common Exception or contains at least <see cref="ThrowThreshold"/> throws. <br/>
	/// 2) Catches an unnamed exception. <br/>
	/// 3) Contains no throws, or all of its throws are simple, non-parameterized rethrows.
	/// </summary>
	/// <param name="catch"> Catch block for V3022. </param>
	/// <param name="model"> Type's snapshot of the file containing the @catch block. </param>
	/// <returns> True, if one of the conditions above is met, otherwise false. </returns>
	internal static readonly Func<CatchClauseSyntax, SemanticModelAdapter, bool>
		SuppressionFilter = (catch_, model) =>
								{
									var declaration = catch_.Declaration;
									var catchType = declaration?.Type;

									// A bare catch with no declaration has no type and is always
									// suppressed.
									if (catchType is null)
										return true;

									// The type name may be null if the symbol cannot be resolved;
									// then it only fails the System.Exception comparison.
									var catchTypeFullName = model.GetTypeSymbol(catchType)?.FullName();
									var throwCollection = catch_.Block.DescendantNodes().OfType<ThrowStatementSyntax>().ToArray();
									var fullyCatched = FullyCatched(catch_);
									var fullyRethrow = FullyRethrow(catch_);

									// For catch (IOException) the identifier token has kind None,
									// so an unnamed exception counts as a full check.
									var isFullCheck = declaration?.Identifier.IsKind(SyntaxKind.None)
												   ?? false;
									// The lambda reads CommonExFullName when it is invoked, not at
									// initialization, so that field's later declaration below does
									// not leave it null here.
									var isUniversalCheck = catchTypeFullName == CommonExFullName;
									// Three throw statements leave isTrivial true; four or more
									// make !isTrivial suppress the clause.
									var isTrivial = throwCollection.Length < ThrowThreshold;

									// The final two conditions are mutually exclusive, because
									// FullyRethrow requires at least one throw and FullyCatched
									// requires none.
									return isFullCheck || isUniversalCheck || !isTrivial || fullyCatched || fullyRethrow;
								};

	/// <summary>
	/// Walks a block and counts throw statements, separating bare rethrows from throws that carry
	/// an expression.
	/// </summary>
	private sealed class ThrowCollector(SyntaxWalkerDepth depth = SyntaxWalkerDepth.Node)
		: CSharpSyntaxWalker(depth)
	{
		internal int EmptyThrowsCount { get; private set; }
		internal int ThrowsCount { get; private set; }

		public override void VisitThrowStatement(ThrowStatementSyntax node)
		{
			// Only a bare throw; has exactly two tokens, the keyword and the semicolon, while
			// throw ex; already has three.
			var throwTokensArray = node.DescendantTokens().ToArray();

			if (throwTokensArray.Length == 2)
			{
				if (throwTokensArray[0].IsKind(SyntaxKind.ThrowKeyword)
				 && throwTokensArray[1].IsKind(SyntaxKind.SemicolonToken))
				 {
					 EmptyThrowsCount++;
				 }
			}

			// Every throw statement is counted, bare or not, so EmptyThrowsCount can never exceed
			// ThrowsCount.
			ThrowsCount++;
			// The base call keeps the walker descending through the rest of the subtree.
			base.VisitThrowStatement(node);
		}
	}

	private static readonly string CommonExFullName = typeof(Exception).FullName;

	/// <summary>
	/// True when some throw in the block creates an object or calls a method with an argument whose
	/// type IsSubclassOf reports as Exception. For example, throw new MyError("m", other) counts
	/// when other is exception-typed. Other throw expressions are given an empty argument list, so
	/// they never match.
	/// </summary>
	private static bool UseInComlex(this CatchClauseSyntax? node, SemanticModelAdapter model) =>
		node?.Block is not null
	 && node.Block.Statements.Count is not 0
	 && node.Block.Statements
			.SelectMany(stmt => stmt.DescendantNodesAndSelf())
			.OfType<ThrowStatementSyntax>()
			.Where(@throw => @throw is not null)
			.Select(@throw => @throw.Expression)
			.Where(throwExpr => throwExpr is not null)
			.Select(throwExpr => throwExpr!.SkipParenthesize())
			.Select(throwExpr => new { throwExpr, creation = throwExpr as ObjectCreationExpressionSyntax })
			.Select(a => new { a.throwExpr, a.creation, invocation = a.throwExpr as InvocationExpressionSyntax })
			.Select(a => a.creation is null
							 ? a.invocation is null
								   ? SyntaxFactory.ArgumentList()
								   : a.invocation.ArgumentList
							 : a.creation.ArgumentList)
			.Any(argumentList => argumentList is not null
							&& argumentList.Arguments.Count > 0
							&& argumentList.Arguments
										   .Where(a => a is not null)
										   .Select(arg => arg.Expression)
										   .Where(argExpr => argExpr is not null)
										   .Any(argExpr => model.GetTypeSymbol(argExpr)!
																.IsSubclassOf(model, typeof(Exception), true)));

	/// <summary>
	/// Determines if the catch block contains no throws.
	/// </summary>
	/// <param name="catch"> Catch block for analysis. </param>
	/// <returns> True, if there are no throws, otherwise false. </returns>
	private static bool FullyCatched(this CatchClauseSyntax @catch) =>
		!@catch.Block
			   .DescendantNodes()
			   .OfType<ThrowStatementSyntax>()
			   .Any();

	/// <summary>
	/// Determines if there are some throws and all of them are empty rethrows.
	/// </summary>
	/// <returns> True, if throws are all empty, otherwise false. </returns>
	private static bool FullyRethrow(this CatchClauseSyntax @catch)
	{
		var throwCollector = new ThrowCollector();
		@catch.Block.Accept(throwCollector);
		// With zero throws this returns false, leaving that case to FullyCatched.
		return throwCollector.ThrowsCount > 0
				   ? throwCollector.EmptyThrowsCount == throwCollector.ThrowsCount
				   : false;
	}

/// <summary>
/// Checks each throw statement with PassedIn and collects the zero-based positions of those that
/// pass the caught variable as an argument. For throw new X("m", ex) as the only throw, the result
/// is [0].
/// </summary>
private static int[] SourceExceptionPassed(this CatchClauseSyntax @catch, SemanticModelAdapter model, SyntaxToken errorObjectToken)
{
	var throwArray = @catch.Block.DescendantNodes().OfType<ThrowStatementSyntax>().ToArray();
	var indexes = new List<int>();
	for (var throwIndex = 0; throwIndex < throwArray.Length; throwIndex++)
	{
		if (PassedIn(throwArray[throwIndex], model, errorObjectToken))
		{
			indexes.Add(throwIndex);
		}
	}

	return indexes.ToArray();
}

/// <summary>
/// Covers a wrapper built in a local and thrown later. A local counts only when a throw expression
/// references it and its initializer is a creation or call. The caught variable must then appear
/// either among that initializer's arguments or among its tokens, compared by Value. For var w =
/// new X("m", ex); throw w; the argument check succeeds. For var w = ex.Wrap(); throw w; the token
/// ex is found in the invoked expression.
/// </summary>
private static bool SourceExceptionUsedInOtherEx(this CatchClauseSyntax @catch, SemanticModelAdapter model, SyntaxToken errorObjectToken) =>
	@catch.Block.DescendantNodes()
		  .Select(node => node as LocalDeclarationStatementSyntax)
		  .Where(localDecl => localDecl is not null
						   && localDecl.Declaration?.Variables is not null)
		  .Any(localDeclaration => localDeclaration!.Declaration
													.Variables
													.Where(variableDeclarator => variableDeclarator is not null)
													.Select(variableDeclarator => new
															{ variableDeclarator, declaredSymbol = model.GetSymbol(variableDeclarator) })
													.Select(a => new { a.variableDeclarator, a.declaredSymbol, throwSymbols = GetThrowSymbols(@catch, model) })
													.Where(a => a.declaredSymbol is not null
														 && a.throwSymbols.Contains(a.declaredSymbol))
													.Select(a => a.variableDeclarator.Initializer?.Value)
													.Select(expr => new { expr, creationExpr = expr as ObjectCreationExpressionSyntax })
													.Select(a => new { a.creationExpr, invocationExpr = a.expr as InvocationExpressionSyntax })
													.Select(a => new { a.creationExpr, a.invocationExpr, arguments = GetArguments(a.creationExpr, a.invocationExpr) })
													.Any(a => UsedAsArgument(a.arguments, model, errorObjectToken.Text)
														   || GetInvocationTokens(a.creationExpr, a.invocationExpr).Any(t => t.Value == errorObjectToken.Value))
	 );

/// <summary>
/// Only throw statements directly in the block are inspected, not nested ones. A match needs the
/// variable's text to be followed by a dot and not preceded by an open parenthesis. For throw new
/// X("m", ex.Data), ex follows a comma and matches. For throw new X(ex.Message), ex follows "(" and
/// does not.
/// </summary>
private static bool UseIndirect(this CatchClauseSyntax @catch, SyntaxToken errorObjectToken) =>
@catch.Block.Statements
	 .OfType<ThrowStatementSyntax>()
	 .Select(throwStatement => throwStatement.Expression?.DescendantTokens())
	 .Any(throwTokens => throwTokens is not null
					  && throwTokens.Where(throwToken => throwToken.Text == errorObjectToken.Text)
									.Select(throwToken => new { throwToken, nextToken = throwToken.GetNextToken() })
									.Select(a => new { a.throwToken, a.nextToken, previousToken = a.throwToken.GetPreviousToken() })
									.Where(a => a.nextToken.IsKind(SyntaxKind.DotToken)
										   && !a.previousToken.IsKind(SyntaxKind.OpenParenToken))
									.Select(a => a.nextToken)
									.Any());

/// <summary>
/// Matches a pattern like Exception w; Wrap(ex, out w); throw w;. The out target must be a local
/// declared in its own statement without an initializer and referenced in a throw. The same call or
/// creation must also pass the caught variable.
/// </summary>
private static bool UseIndirectAsOut(this CatchClauseSyntax @catch, SemanticModelAdapter model, SyntaxToken errorToken)
{
	var catchStatements = @catch.Block.DescendantNodes().ToArray();
	var unInitializedSymbols = GetUnInitializedSymbols(model, catchStatements);

	// Without an uninitialized local no out target can qualify, so the creation and invocation
	// scans are skipped.
	if (unInitializedSymbols.Count > 0)
	{
		var symbolComparer = EqualityComparer<ISymbol>.Default;
		var throwSymbols = GetThrowSymbols(@catch, model);
		var creations = catchStatements.OfType<ObjectCreationExpressionSyntax>();
		var invocations = catchStatements.OfType<InvocationExpressionSyntax>();

		if (UsedInOutInitializer(model, creations, errorToken, throwSymbols, symbolComparer, unInitializedSymbols)
		 || UsedInOutInitializer(model, invocations, errorToken, throwSymbols, symbolComparer, unInitializedSymbols))
		{
			return true;
		}
	}

	return false;
}

/// <summary>
/// True when the when-clause mentions an identifier with the variable's text, as in catch
/// (IOException e) when (Log(e)).
/// </summary>
private static bool UseInFilter(this CatchClauseSyntax @catch, SyntaxToken errorObjectToken)
{
	var filter = @catch.Filter;
	return filter is not null
	    && filter.FilterExpression
		         .DescendantTokens()
				 .Where(token => token.IsKind(SyntaxKind.IdentifierToken))
				 .Any(filterToken => errorObjectToken.Text == filterToken.Text);
}

/// <summary>
/// Matches a throw whose expression contains exactly two identifier names. The first must resolve
/// to a local named like the caught variable, and the second to a symbol named InnerException.
/// throw ex.InnerException; matches. throw new W(ex.InnerException) has three identifiers (W, ex,
/// InnerException) and does not.
/// </summary>
private static bool ThrownAsInnerEx(this CatchClauseSyntax @catch, SemanticModelAdapter model, SyntaxToken errorToken) =>
@catch.Block.DescendantNodes()
	 .OfType<ThrowStatementSyntax>()
	 .Where(@throw => @throw is not null)
	 .Select(@throw => @throw.Expression)
	 .Select(throwExpr => throwExpr?.SkipParenthesize())
	 .Select(throwExpr => throwExpr?.DescendantNodesAndSelf())
	 .Select(throwNodes => throwNodes?.OfType<IdentifierNameSyntax>().ToArray())
	 .Where(throwIdentifiers => throwIdentifiers is { Length: 2 })
	 .Select(throwIdentifiers => new { throwIdentifiers, sourceExIdentifier = throwIdentifiers[0] })
	 .Where(a => a.sourceExIdentifier is not null)
	 .Select(a => new { a.throwIdentifiers, a.sourceExIdentifier, sourceExSymbol = model.GetSymbol(a.sourceExIdentifier) })
	 .Where(a => a.sourceExSymbol is not null
			  && a.sourceExSymbol.Kind is SymbolKind.Local
			  && a.sourceExSymbol.Name == errorToken.Text
			  && a.throwIdentifiers[1] is not null)
	 .Select(a => new { a.throwIdentifiers, a.sourceExIdentifier, a.sourceExSymbol, innerExAccessIdentifier = a.throwIdentifiers[1] })
	 .Select(a => model.GetSymbol(a.innerExAccessIdentifier))
	 .Any(innerExAccessSymbol => innerExAccessSymbol is not null
							  && innerExAccessSymbol.Name == "InnerException");

	/// <summary>
	/// Collects the symbols of declarators without an initializer, e.g. both a and b in Exception
	/// a, b;. Variables declared inline, as with out var, are not local declaration statements and
	/// are not collected.
	/// </summary>
	private static IList<ISymbol> GetUnInitializedSymbols(SemanticModelAdapter model, IEnumerable<SyntaxNode> operations) =>
	operations.OfType<LocalDeclarationStatementSyntax>()
			  .Select(localDecl => localDecl.Declaration)
			  .Where(localDeclaration => localDeclaration is not null)
			  .SelectMany(localDeclaration => localDeclaration.Variables, (localDeclaration, variable) => new { localDeclaration, variable })
			  .Select(a => new { a.localDeclaration, a.variable, initializerExpr = a.variable.Initializer?.Value })
			  .Where(a => a.initializerExpr is null)
			  .Select(a => model.GetSymbol(a.variable))
			  .Where(variableSymbol => variableSymbol is not null)
			  .ToList();

	/// <summary>
	/// For each object creation, requires both an argument named like the caught variable and an
	/// out argument. That out argument must resolve to a local that appears in a throw and is in
	/// the uninitialized set. Creations without an argument list contribute an empty list.
	/// </summary>
	private static bool UsedInOutInitializer( SemanticModelAdapter model
											, IEnumerable<ObjectCreationExpressionSyntax> creations
											, SyntaxToken errorToken
											, IEnumerable<ISymbol> throwSymbols
											, IEqualityComparer<ISymbol> symbolComparer
											, IEnumerable<ISymbol> unInitializedSymbols) =>
	creations.Select(creation => creation.ArgumentList is null
									 ? default
									 : creation.ArgumentList.Arguments)
			 .Any(creationArguments => UsedAsArgument(creationArguments, model, errorToken.Text)
								   && creationArguments.Where(arg => arg is not null)
														.Where(creationArgument => creationArgument.RefOrOutKeyword.IsKind(SyntaxKind.OutKeyword))
														.Select(creationArgument => creationArgument.Expression)
														.Where(creationExpr => creationExpr is not null)
														.Select(creationExpr => model.GetSymbol(creationExpr))
														.Any(creationSymbol => creationSymbol is not null
																			&& throwSymbols.Contains(creationSymbol, symbolComparer)
																			&& unInitializedSymbols.Contains(creationSymbol, symbolComparer)));

/// <summary>
/// Applies the same test as the creation overload, to method invocations.
/// </summary>
private static bool UsedInOutInitializer( SemanticModelAdapter model
											, IEnumerable<InvocationExpressionSyntax> invocations
											, SyntaxToken errorToken
											, IEnumerable<ISymbol> throwSymbols
											, IEqualityComparer<ISymbol> symbolComparer
											, IEnumerable<ISymbol> unInitializedSymbols) =>
	invocations.Select(invocation => invocation.ArgumentList is null
									 ? default
									 : invocation.ArgumentList.Arguments)
			 .Any(invocationArguments => UsedAsArgument(invocationArguments, model, errorToken.Text)
									  && invocationArguments.Where(arg => arg is not null)
															.Where(invocationArgument => invocationArgument.RefOrOutKeyword.IsKind(SyntaxKind.OutKeyword))
															.Select(invocationArgument => invocationArgument.Expression)
															.Where(invocationExpr => invocationExpr is not null)
															.Select(invocationExpr => model.GetSymbol(invocationExpr))
															.Any(invocationSymbol => invocationSymbol is not null
																				  && throwSymbols.Contains(invocationSymbol, symbolComparer)
																				  && unInitializedSymbols.Contains(invocationSymbol, symbolComparer)));

/// <summary>
/// Gathers every local symbol resolved from any node inside any throw expression, the thrown
/// expression included. Duplicates are kept, and the catch variable itself is included when it is
/// thrown or referenced.
/// </summary>
private static IList<ISymbol> GetThrowSymbols(this CatchClauseSyntax @catch, SemanticModelAdapter semanticModel) =>
	@catch.Block.DescendantNodes()
				.OfType<ThrowStatementSyntax>()
				.Where(@throw => @throw.Expression is not null)
				.SelectMany(@throw => @throw.Expression!.DescendantNodesAndSelf(), (@throw, throwNode) => new { @throw, throwNode })
				.Where(a => a.throwNode is not null)
				.Select(a => semanticModel.GetSymbol(a.throwNode!))
				.Where(usedInThrowSymbol => usedInThrowSymbol is not null && usedInThrowSymbol.Kind is SymbolKind.Local)
				.ToList();

		/// <summary>
		/// True when a throw rethrows some other symbol whose expression type has the same full
		/// name as the catch type. An example is throwing a different IOException-typed local from
		/// catch (IOException e).
		/// </summary>
		private static bool SameRethrow(this CatchClauseSyntax @catch, SemanticModelAdapter model, SyntaxToken errorObjectToken)
		{
			var catchType = @catch.Declaration?.Type;
			var catchTypeFullName = model.GetTypeSymbol(catchType)?.FullName();

			return @catch.Block
						 .Statements
						 .SelectMany(statement => statement.DescendantNodesAndSelf())
						 .OfType<ThrowStatementSyntax>()
						 .Select(@throw => @throw.Expression)
						 .Select(throwExpr => throwExpr?.SkipParenthesize())
						 .Where(throwExpr => throwExpr is not null)
						 .Select(statement => new { statement, throwTargetType = model.GetTypeSymbol(statement)?.FullName() })
						 .Select(a => new { a, throwSymbol = model.GetSymbol(a.statement) })
						 .Any(a => a.throwSymbol is not null
							    && errorObjectToken.Text != a.throwSymbol.Name
								&& a.a.throwTargetType == catchTypeFullName);
		}

	/// <summary>
	/// Returns true only for a clause whose declared type is AggregateException and that never
	/// throws a symbol named like the caught variable. So throw ae.InnerException; yields true,
	/// while throw ae; yields false.
	/// </summary>
	internal static bool AggrFalsePositive(this CatchClauseSyntax @catch, SemanticModelAdapter model, SyntaxToken exToken, CatchDeclarationSyntax catchDeclaration)
	{
		var aggregateEx = typeof(AggregateException).FullName;
		var sameRethrowObject = SameRethrowObject(@catch, model, exToken);
		// A declaration without a type short-circuits to false before any symbol lookup.
		var isAggrEx = catchDeclaration.Type is not null && model.GetTypeSymbol(catchDeclaration.Type)?.FullName() == aggregateEx;

		return !sameRethrowObject && isAggrEx;
	}

	/// <summary>
	/// True if any throw, at any depth, throws an expression whose resolved symbol has the caught
	/// variable's name.
	/// </summary>
	private static bool SameRethrowObject(this CatchClauseSyntax @catch, SemanticModelAdapter model, SyntaxToken errorObjectToken) =>
		@catch.Block
			  .Statements
			  .SelectMany(statement => statement
										.DescendantNodesAndSelf()
										.OfType<ThrowStatementSyntax>())
			  .Select(@throw => @throw?.Expression?.SkipParenthesize())
			  .Where(throwExpr => throwExpr is not null)
			  .Select(throwExpr => model.GetSymbol(throwExpr!))
			  .Any(throwSymbol => throwSymbol is not null && errorObjectToken.Text == throwSymbol.Name);

/// <summary>
/// Looks inside one throw statement at every object creation and invocation. It returns true if any
/// of their argument lists passes a symbol named like the caught variable. A null node yields
/// false.
/// </summary>
private static bool PassedIn(this SyntaxNode? node, SemanticModelAdapter model, SyntaxToken errorObjectToken)
{
	if (node is null)
	{
		return false;
	}

	var nodeDescendants = node.DescendantNodes().ToArray();

	// Argument lists that are missing become empty lists, so only real arguments are tested.
	return nodeDescendants.OfType<ObjectCreationExpressionSyntax>()
						  .Select(objectCreationExpr => objectCreationExpr.ArgumentList is null
															? default
															: objectCreationExpr.ArgumentList.Arguments)
						  .Union(nodeDescendants.OfType<InvocationExpressionSyntax>()
												.Select(invocationExpr => invocationExpr.ArgumentList is null
																		   ? default
																		   : invocationExpr.ArgumentList.Arguments))
						  .Any(arg => UsedAsArgument(arg, model, errorObjectToken.Text));
}

/// <summary>
/// Arguments are matched by the resolved symbol's name only, so any symbol with the same name as
/// the variable counts.
/// </summary>
private static bool UsedAsArgument(SeparatedSyntaxList<ArgumentSyntax> separatedArgs, SemanticModelAdapter model, string errorObjectToken) =>
	separatedArgs.Where(argument => argument?.Expression is not null)
				 .Select(argument => model.GetSymbol(argument.Expression!))
				 .Any(argSymbol => argSymbol is not null && argSymbol.Name == errorObjectToken);

/// <summary>
/// Prefers the creation's arguments, then the invocation's, and gives an empty list when neither
/// has one.
/// </summary>
private static SeparatedSyntaxList<ArgumentSyntax> GetArguments(ObjectCreationExpressionSyntax? creationExpr, InvocationExpressionSyntax? invocationExpr) =>
	(creationExpr?.ArgumentList?.Arguments
		 ?? invocationExpr?.ArgumentList?.Arguments)
	.GetValueOrDefault();

/// <summary>
/// For a creation, yields the tokens of its object initializer, as in new X { Inner = ex }. For an
/// invocation, yields the tokens of the invoked expression, as in ex.Wrap. Otherwise it yields
/// nothing.
/// </summary>
private static IEnumerable<SyntaxToken> GetInvocationTokens(ObjectCreationExpressionSyntax? creationExpr, InvocationExpressionSyntax? invocationExpr) =>
	creationExpr is null
		? invocationExpr is null
			  ? Enumerable.Empty<SyntaxToken>()
			  : invocationExpr.Expression is not null
				? invocationExpr.Expression
								.DescendantTokens()
				: Enumerable.Empty<SyntaxToken>()
		: creationExpr.Initializer is not null
			  ? creationExpr.Initializer.DescendantTokens()
			  : Enumerable.Empty<SyntaxToken>();
}
