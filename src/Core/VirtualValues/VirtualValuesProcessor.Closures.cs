/*
 * Provides small helper classes for VirtualValuesProcessor. Each one bundles the processor, a
 * syntax node and a container, so that its methods can be passed as predicates, callbacks or event
 * handlers while syntax is walked. Their work covers several cases: an awaited Unity Awaitable
 * traced to a parameter gets one utilization event per await site, invocations get analysis events
 * and use-after-dispose checks, and an invocation's indirect results can be merged only after its
 * enclosing assignment is visited. Other helpers check for missing bodies, join variables after an
 * if, and test switch sections and callers. Apart from SwitchJumpContext's cached delegate, these
 * methods only read their fields, which the caller must set first.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core.Annotations;
using BelraVex.ObmeRix.Analyzer.Core.Utils;
using BelraVex.ObmeRix.Analyzer.Core.Walkers;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public partial class VirtualValuesProcessor
	{
		private sealed partial class og
		{
			/// <summary>
			/// Acts only when awaitedExpression's type, or one of its base types, is named
			/// Awaitable and lives in the UnityEngine namespace. The match is by name and namespace
			/// string, so a type of the same name in another namespace is ignored.
			/// </summary>
			internal void ProcessUnityAwaitable()
			{
				ITypeSymbol typeSymbol = epg.Model.GetTypeSymbol(awaitedExpression);
				// A null type from the semantic model ends the method with no effect.
				if ((object)typeSymbol != null && typeSymbol.GetAllBaseTypesAndSelf().Any<ITypeSymbol>(delegate(ITypeSymbol baseType)
				{
					return baseType.Name == "Awaitable" && baseType.ContainingNamespace.ToString() == "UnityEngine";
				}))
				{
					// The lookup gets the walker's TimeoutAndGlobalCancellationToken. A null
					// result ends the method silently.
					ReferenceVirtualValue referenceVirtualValue = VirtualValuesUtils.GetReferenceVirtualValue(epg.Model, container, awaitedExpression, true, epg.Walker.TimeoutAndGlobalCancellationToken, true, true);
					if (referenceVirtualValue == (ReferenceVirtualValue)null)
					{
						return;
					}
					// Only values with a Parameter origin annotation go on, so an awaitable
					// created inside the method gets no event here.
					if (referenceVirtualValue.FindAnnotation<OriginType>(OriginType.Parameter, null) == null)
					{
						return;
					}
					// IsSameAwaitSite keeps the event unique per await expression. Awaiting one
					// parameter at two await sites adds two events, while visiting the same await
					// twice adds only one.
					if (!referenceVirtualValue.FindAnnotations<UtilizationEventType>(UtilizationEventType.AwaitedUnityAwatableObject, null).Any(IsSameAwaitSite))
					{
						referenceVirtualValue.AppendUtilizationEvent(awaitExpression, UtilizationEventType.AwaitedUnityAwatableObject, awaitExpression, referenceVirtualValue.Clone(false));
					}
				}
			}

			/// <summary>
			/// Compares by reference, so only the very node stored in awaitExpression matches, not
			/// an equivalent node elsewhere.
			/// </summary>
			internal bool IsSameAwaitSite(VariableAnnotation<UtilizationEventType> a)
			{
				return (object)a.Site == awaitExpression;
			}
		}

		/// <summary>
		/// Carries one invocation, the container it is analysed in and the reachability flag. Its
		/// methods append events for that invocation or pass these values on to
		/// MergeInvocationIndirectResults.
		/// </summary>
		private sealed class InvocationContext
		{
			public VirtualValuesProcessor processor;

			public InvocationExpressionSyntax invocation;

			public VirtualValuesContainer parentContainer;

			public bool calculateReachability;

			public InvocationContext()
			{
			}

			/// <summary>
			/// The frequency comes from the calculator on top of EventFrequencyCalculators, so the
			/// calculator for the current scope must already be pushed when this runs.
			/// </summary>
			internal void AppendAllocCastEvent(string swapName)
			{
				processor.AppendEvent(new AllocCastEvent(invocation, processor.EventFrequencyCalculators.Peek().CalculateFrequency(invocation), swapName));
			}

			internal void AppendSwitchingThreadEvent(SwitchingThreadInAsyncUnityCodeEvent.SwitchingTargetKind kind)
			{
				// Only the Thread kind produces an event; every other SwitchingTargetKind is
				// ignored.
				if (kind == SwitchingThreadInAsyncUnityCodeEvent.SwitchingTargetKind.Thread)
				{
					processor.AppendEvent(new SwitchingThreadInAsyncUnityCodeEvent(invocation, kind));
				}
			}

			/// <summary>
			/// True for a thread-switch event whose site contains this invocation, where Contains
			/// includes the site itself. Any UsingPotentialThreadUnsafeUnityAPIEvent also returns
			/// true, whatever its site.
			/// </summary>
			internal bool IsThreadEventForInvocation(IEvent e)
			{
				SwitchingThreadInAsyncUnityCodeEvent switchingThreadInAsyncUnityCodeEvent2 = e as SwitchingThreadInAsyncUnityCodeEvent;
				return (switchingThreadInAsyncUnityCodeEvent2 != null && switchingThreadInAsyncUnityCodeEvent2.Site.Contains(invocation)) || e is UsingPotentialThreadUnsafeUnityAPIEvent;
			}

			internal void AppendThreadUnsafeApiEvent()
			{
				processor.AppendEvent(new UsingPotentialThreadUnsafeUnityAPIEvent(invocation));
			}

			internal void AppendCreationOrDestructionEvent(bool isCreation)
			{
				// isCreation distinguishes creation from destruction; the frequency is taken the
				// same way as in AppendAllocCastEvent.
				processor.AppendEvent(new CreationOrDestructionUnityObjectEvent(invocation, isCreation, processor.EventFrequencyCalculators.Peek().CalculateFrequency(invocation)));
			}

			internal void MergeIndirectResultsAfterAssignment()
			{
				// When its handler is attached to AfterNodeVisit, the AssignmentContext outlives
				// this call. It therefore keeps this context as owner and reads the processor,
				// invocation, container and flag from it later.
				AssignmentContext context = new AssignmentContext();
				context.owner = this;
				// The ancestor search stops at the first statement, so only an assignment or
				// declarator within the same statement is found. When none matches,
				// FirstAncestorOrSelf returns null and the merge runs at once.
				context.assignmentNode = invocation.FirstAncestorOrSelf(delegate(SyntaxNode anc)
				{
					// An assignment matches only if the invocation lies in its right side, so in
					// Foo().Bar = y the assignment is passed over. Failing that, a declarator
					// matches when its initializer holds the invocation, as in var x = Foo();.
					AssignmentExpressionSyntax assignmentExpressionSyntax = anc as AssignmentExpressionSyntax;
					if (assignmentExpressionSyntax == null || !((SyntaxNode)assignmentExpressionSyntax.Right).Contains(invocation))
					{
						VariableDeclaratorSyntax variableDeclaratorSyntax2 = anc as VariableDeclaratorSyntax;
						return variableDeclaratorSyntax2 != null && ((SyntaxNode)variableDeclaratorSyntax2.Initializer).Contains(invocation);
					}
					return true;
				}, (SyntaxNode node) => !(node is StatementSyntax));
				// The else branch is reached when no assignment or declarator encloses the
				// invocation.
				if ((object)context.assignmentNode != null)
				{
					// Looks for the VisitInfo whose node is this same assignment node, by
					// reference. If none is found, neither the handler is attached nor the merge
					// run in this branch.
					VisitInfo visitInfo = processor.VisitInfoContainer.FirstOrDefault(context.IsAssignmentVisit);
					if (visitInfo != null)
					{
						// Deferring to AfterNodeVisit makes the merge run once the whole
						// assignment is visited, with IsNotAssignedVariable as the filter. For x =
						// Foo(a), the filter returns false for x.
						visitInfo.AfterNodeVisit += context.OnAfterAssignmentVisit;
					}
				}
				else
				{
					// With no assignment around the invocation, the merge runs right away and is
					// given a null filter.
					processor.MergeInvocationIndirectResults(invocation, parentContainer, calculateReachability, null, false);
				}
			}

			/// <summary>
			/// Applies the same rule as the ancestor lambda in MergeIndirectResultsAfterAssignment:
			/// right side of an assignment, or initializer of a declarator.
			/// </summary>
			internal bool IsAssignmentOfInvocation(SyntaxNode anc)
			{
				AssignmentExpressionSyntax assignmentExpressionSyntax = anc as AssignmentExpressionSyntax;
				if (assignmentExpressionSyntax == null || !((SyntaxNode)assignmentExpressionSyntax.Right).Contains(invocation))
				{
					VariableDeclaratorSyntax variableDeclaratorSyntax2 = anc as VariableDeclaratorSyntax;
					return variableDeclaratorSyntax2 != null && ((SyntaxNode)variableDeclaratorSyntax2.Initializer).Contains(invocation);
				}
				return true;
			}

			/// <summary>
			/// Uses its invocation parameter, not the field. A method annotated as Disposing or
			/// CanBeUsedAfterDispose skips the check, while a null annotation lets it proceed.
			/// </summary>
			internal void CheckUsageAfterDispose(InvocationExpressionSyntax invocation, CSharpMethodAnnotation methodAnnotation = null)
			{
				if (methodAnnotation != null && (methodAnnotation.Disposing || methodAnnotation.CanBeUsedAfterDispose))
				{
					return;
				}
				ExpressionSyntax caller = SyntaxNodeUtils.GetCaller(invocation);
				// A null caller, or a caller whose type fails IsClassForDisposeStateCheck, skips
				// the check.
				if ((object)caller != null && TypeUtils.IsClassForDisposeStateCheck(processor.Model.GetTypeSymbol(caller)))
				{
					// The caller's variable is looked up in parentContainer's reference variables;
					// no variable, or no value, ends the check.
					ReferenceVariable referenceVariable = VirtualValuesUtils.FindVirtualVariable<ReferenceVariable>(processor.Model, parentContainer.ReferenceVariables, caller, null);
					ReferenceVirtualValue referenceVirtualValue = referenceVariable?.Value;
					if (referenceVirtualValue == (ReferenceVirtualValue)null)
					{
						return;
					}
					// The event is added only for a PotentiallyDisposed value that has no
					// UsedAfterDispose yet and no NotDisposed origin. The first use after a
					// dispose is recorded; later uses of the same value add nothing.
					if (referenceVirtualValue.ContainsAnnotation<UtilizationEventType>(UtilizationEventType.PotentiallyDisposed) && !referenceVirtualValue.ContainsAnnotation<UtilizationEventType>(UtilizationEventType.UsedAfterDispose) && !referenceVirtualValue.ContainsAnnotation<OriginType>(OriginType.NotDisposed))
					{
						referenceVirtualValue.AppendUtilizationEvent(caller, UtilizationEventType.UsedAfterDispose, invocation, referenceVirtualValue.Clone(false));
					}
				}
			}

			/// <summary>
			/// Walks the Value-origin annotations of the invocation's value and appends to
			/// delegateAnnotations. A member-access site yields its method annotation, as does a
			/// declarator whose initializer is a member access, as in Action a = obj.Run;. Other
			/// sites are skipped.
			/// </summary>
			internal void CollectDelegateAnnotations(ReferenceVirtualValue invocationVirtualValue, List<CSharpMethodAnnotation> delegateAnnotations)
			{
				foreach (VariableAnnotation<OriginType> item3 in invocationVirtualValue.FindAnnotations<OriginType>(OriginType.Value, null))
				{
					if (item3.Site is MemberAccessExpressionSyntax item)
					{
						delegateAnnotations.Add(processor.Model.GetMethodAnnotation(item));
					}
					else
					{
						if (!(item3.Site is VariableDeclaratorSyntax variableDeclaratorSyntax))
						{
							continue;
						}
						if (variableDeclaratorSyntax.Initializer.Value is MemberAccessExpressionSyntax item2)
						{
							delegateAnnotations.Add(processor.Model.GetMethodAnnotation(item2));
						}
					}
				}
			}
		}

		/// <summary>
		/// Created by MergeIndirectResultsAfterAssignment and kept alive by the AfterNodeVisit
		/// subscription. assignmentNode is either an assignment expression or a variable
		/// declarator.
		/// </summary>
		private sealed class AssignmentContext
		{
			public SyntaxNode assignmentNode;

			public InvocationContext owner;

			public Func<IVirtualVariable, bool> variableFilter;

			internal bool IsAssignmentVisit(VisitInfo vi)
			{
				// Reference comparison: only the VisitInfo for the exact assignment node matches.
				return (object)vi.Node == assignmentNode;
			}

			internal void OnAfterAssignmentVisit(object sender, AfterBlockVisitEventArgs e)
			{
				// Ignores sender and event args and merges with the owner's stored values, passing
				// IsNotAssignedVariable as the filter.
				owner.processor.MergeInvocationIndirectResults(owner.invocation, owner.parentContainer, owner.calculateReachability, IsNotAssignedVariable, false);
			}

			/// <summary>
			/// The target is the assignment's left side, or the declarator itself. For any other
			/// node kind there is no target, so every variable returns true.
			/// </summary>
			internal bool IsNotAssignedVariable(IVirtualVariable var)
			{
				SyntaxNode syntaxNode = null;
				if (assignmentNode is AssignmentExpressionSyntax assignmentExpressionSyntax)
				{
					syntaxNode = assignmentExpressionSyntax.Left;
				}
				else if (assignmentNode is VariableDeclaratorSyntax variableDeclaratorSyntax)
				{
					syntaxNode = variableDeclaratorSyntax;
				}
				if ((object)syntaxNode == null)
				{
					return true;
				}
				// AreNodesEqual uses the semantic model, so the variable written by the assignment
				// returns false and all others return true.
				return !VirtualValuesUtils.AreNodesEqual(owner.processor.Model, syntaxNode, var.GetNode());
			}
		}

		/// <summary>
		/// Holds predicates over a ReferenceVirtualValue for one invocation expression. The
		/// HasNoBody methods ignore the value and return true when GetBodyForExpression returns
		/// null for invocation. The other predicates combine that lookup with a test on the value.
		/// Each call repeats the lookup; no result is kept between calls.
		/// </summary>
		private sealed class InvocationChecks
		{
			public VirtualValuesProcessor processor;

			public ExpressionSyntax invocation;

			public Func<ReferenceVirtualValue, bool> checkCache1;

			public Func<ReferenceVirtualValue, bool> checkCache2;

			public Func<ReferenceVirtualValue, bool> checkCache3;

			public Func<ReferenceVirtualValue, bool> checkCache4;

			public Func<ReferenceVirtualValue, bool> checkCache5;

			public Func<ReferenceVirtualValue, bool> checkCache6;

			public Func<ReferenceVirtualValue, bool> checkCache7;

			public Func<ReferenceVirtualValue, bool> checkCache8;

			public Func<ReferenceVirtualValue, bool> checkCache9;

			public Func<ReferenceVirtualValue, bool> checkCache10;

			public Func<ReferenceVirtualValue, bool> checkCache11;

			public Func<ReferenceVirtualValue, bool> checkCache12;

			public Func<ReferenceVirtualValue, bool> checkCache13;

			public Func<ReferenceVirtualValue, bool> checkCache14;

			public Func<ReferenceVirtualValue, bool> checkCache15;

			public Func<ReferenceVirtualValue, bool> checkCache16;

			public Func<ReferenceVirtualValue, bool> checkCache17;

			public Func<ReferenceVirtualValue, bool> checkCache18;

			public Func<ReferenceVirtualValue, bool> checkCache19;

			public Func<ReferenceVirtualValue, bool> checkCache20;

			public Func<ReferenceVirtualValue, bool> checkCache21;

			public Func<ReferenceVirtualValue, bool> checkCache22;

			public Func<ReferenceVirtualValue, bool> checkCache23;

			public Func<ReferenceVirtualValue, bool> checkCache24;

			/// <summary>
			/// The bodies, tokens and constructor initializer returned through out parameters are
			/// discarded; only a null result matters.
			/// </summary>
			internal bool HasNoBody1(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody2(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody3(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody4(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			/// <summary>
			/// The body lookup runs only for a value that is null, potentially null or in
			/// NullCondition state, and only when NeedToPreventDereferenceAddition is false. Any
			/// other value returns false without a lookup.
			/// </summary>
			internal bool IsNullDereferenceWithoutBody(ReferenceVirtualValue value)
			{
				if (value.IsNullOrPotentialNull || value.State == VirtualState.NullCondition)
				{
					if (!VirtualValuesUtils.NeedToPreventDereferenceAddition(value, invocation))
					{
						List<SyntaxNode> bodies;
						SyntaxTokenList tokens;
						ConstructorInitializerSyntax mainCtorInitializer;
						return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
					}
				}
				return false;
			}

			internal bool HasNoBody5(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody6(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody7(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody8(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody9(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody10(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody11(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			/// <summary>
			/// The XEE test runs first, and the &amp;&amp; stops the body lookup when it fails.
			/// </summary>
			internal bool IsXeeVulnerableWithoutBody(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return XmlParsersAnalysisUtils.IsXMLParserVulnerableToXEE(value) && VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			/// <summary>
			/// Same order as the XEE predicate, using the XXE test instead.
			/// </summary>
			internal bool IsXxeVulnerableWithoutBody(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return XmlParsersAnalysisUtils.IsXMLParserVulnerableToXXE(value) && VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody12(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody13(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody14(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			/// <summary>
			/// The SensitiveData annotation is checked before the body lookup, so values without it
			/// cost no lookup.
			/// </summary>
			internal bool IsSensitiveDataWithoutBody(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return value.ContainsAnnotation(OriginType.SensitiveData) && VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody15(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody16(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody17(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			internal bool HasNoBody18(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}

			/// <summary>
			/// Here the body lookup runs first and the TaintedObject annotation is checked only
			/// when no body is found.
			/// </summary>
			internal bool IsTaintedWithoutBody(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null && value.ContainsAnnotation(OriginType.TaintedObject);
			}

			internal bool HasNoBody19(ReferenceVirtualValue value)
			{
				List<SyntaxNode> bodies;
				SyntaxTokenList tokens;
				ConstructorInitializerSyntax mainCtorInitializer;
				return VirtualValuesUtils.GetBodyForExpression(processor.Model, invocation, false, out bodies, out tokens, out mainCtorInitializer) == null;
			}
		}

		/// <summary>
		/// Binds the processor and container so that GetVirtualValue can be used as a one-argument
		/// function over expressions.
		/// </summary>
		private sealed class VirtualValueGetter
		{
			public VirtualValuesProcessor processor;

			public VirtualValuesContainer parentContainer;

			internal T GetVirtualValue<T>(ExpressionSyntax expr) where T : class, IVirtualValue
			{
				// The lookup gets the walker's TimeoutAndGlobalCancellationToken.
				return VirtualValuesUtils.GetVirtualValue<T>(processor.Model, parentContainer, expr, true, processor.Walker.TimeoutAndGlobalCancellationToken, true);
			}
		}

		/// <summary>
		/// Gathers the variables to keep after an if statement. getNewVariable builds each kept
		/// variable from the old one's node, its owner and its value cast to F.
		/// </summary>
		private sealed class IfJoinContext<T, F> where T : class, IVirtualVariable where F : IVirtualValue
		{
			public IfStatementSyntax ifStatement;

			public Func<SyntaxNode, ExpressionSyntax, F, T> getNewVariable;

			/// <summary>
			/// When isJump is set, contracts bound to this if's condition are settled before
			/// deciding what to keep. A value whose ContractExpression is the condition node
			/// itself, and whose contract is not OwnerNotNull, becomes Assigned. For reference
			/// variables the Count value's contract is checked next, and a matching OwnerNotNull
			/// value is reset before being marked Assigned.
			/// </summary>
			internal void JoinVariables(IEnumerable<T> varsToJoin, List<T> joinedNonSymVars, bool isJump)
			{
				foreach (T item in varsToJoin)
				{
					if (isJump)
					{
						if ((object)item.GetValue().ContractExpression == ifStatement.Condition && item.GetValue().ContractType != ContractType.OwnerNotNull)
						{
							item.GetValue().Assigned = true;
						}
						else if (item is ReferenceVariable referenceVariable)
						{
							if ((object)referenceVariable.Value.Count.ContractExpression == ifStatement.Condition)
							{
								if (referenceVariable.Value.ContractType == ContractType.OwnerNotNull)
								{
									referenceVariable.Value.ResetToDefault(true, true, false, true);
								}
								referenceVariable.Value.Assigned = true;
							}
							else if (ifStatement.Condition.Contains(referenceVariable.Value.ContractExpression) && referenceVariable.Value.ContractType == ContractType.OwnerNotNull && referenceVariable.Value.Assigned)
							{
								referenceVariable.Value.ResetToDefault();
							}
						}
					}
					// This runs after the jump handling, so a value that step marked Assigned is
					// always joined. Unassigned values are kept only when HasOriginInsideIf holds.
					if (item.GetValue().Assigned || HasOriginInsideIf(item))
					{
						// The value is cast to F, and the cast throws if the value is not an F.
						joinedNonSymVars.Add(getNewVariable(item.GetNode(), item.GetOwner(), (F)item.GetValue()));
					}
				}
			}

			/// <summary>
			/// True when any origin annotation is NotDisposed, NullSuppressed or an
			/// IRelationAnnotation and its site lies within the if statement, the if node itself
			/// included.
			/// </summary>
			internal bool HasOriginInsideIf(IVirtualVariable variable)
			{
				return variable.GetValue().Annotations.Any((IVariableAnnotation annotation) => annotation is VariableAnnotation<OriginType> variableAnnotation && (variableAnnotation.Type == OriginType.NotDisposed || variableAnnotation.Type == OriginType.NullSuppressed || variableAnnotation is IRelationAnnotation) && ifStatement.Contains(variableAnnotation.Site));
			}
		}

		/// <summary>
		/// Binds the processor and switch statement for predicates over sections and containers;
		/// assignedCheckCache is filled on first use.
		/// </summary>
		private sealed class SwitchJumpContext
		{
			public VirtualValuesProcessor processor;

			public SwitchStatementSyntax switchStatement;

			public Func<VirtualValuesContainer, bool> assignedCheckCache;

			public Func<StatementSyntax, bool> jumpCheckCache;

			internal bool HasAssignedJumpedContainer(KeyValuePair<SwitchSectionSyntax, (List<VirtualValuesContainer> localContainers, List<VirtualValuesContainer> jumpedContainers)> containers)
			{
				// The delegate for IsSwitchExpressionAssigned is created once and then reused. A
				// section with no jumped containers returns false.
				return containers.Value.jumpedContainers.Any(assignedCheckCache ?? (assignedCheckCache = IsSwitchExpressionAssigned));
			}

			internal bool IsSwitchExpressionAssigned(VirtualValuesContainer container)
			{
				// A container that has no variable for the switch expression counts as not
				// assigned, through the ?? false.
				return VirtualValuesUtils.FindVirtualVariable<IVirtualVariable>(processor.Model, container.AllVariables, switchStatement.Expression, null)?.GetValue().Assigned ?? false;
			}

			internal bool IsSwitchJump(StatementSyntax statement)
			{
				// Uses JumpKind.SwitchJumps, so the statement is judged by what counts as a jump
				// inside a switch.
				return VirtualValuesUtils.IsJumpStatement(processor.Model, statement, VirtualValuesUtils.JumpKind.SwitchJumps);
			}
		}

		private sealed class SwitchSectionContext
		{
			/// <summary>
			/// Holds one section with its local and jumped container lists, for filtering.
			/// </summary>
			public KeyValuePair<SwitchSectionSyntax, (List<VirtualValuesContainer> localContainers, List<VirtualValuesContainer> jumpedContainers)> switchSection;

			/// <summary>
			/// Keeps the section's containers that do not appear in its jumpedContainers list.
			/// </summary>
			internal bool IsNotJumpedContainer(VirtualValuesContainer container)
			{
				return !switchSection.Value.jumpedContainers.Contains(container);
			}
		}

		/// <summary>
		/// Binds the processor and a caller expression so that reference variables can be filtered
		/// to the one naming that caller.
		/// </summary>
		private sealed class CallerMatchContext
		{
			public VirtualValuesProcessor processor;

			public ExpressionSyntax expressionCaller;

			internal bool IsCallerVariable(ReferenceVariable refVar)
			{
				// CompareByValueAlways is the comparison option used when testing whether the
				// variable's node and the caller name the same variable.
				return SyntaxNodeUtils.AreNodesTheSameVariable(processor.Model, refVar.Node, expressionCaller, SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true);
			}
		}
	}
}
