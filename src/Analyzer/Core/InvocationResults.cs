/*
 * Bundles what was recorded for one analyzed invocation into a value type with custom equality.
 * This covers result values, recursion stacks, throw variables, parameter and member values and
 * tracked events.
 */
using BelraVex.ObmeRix.Core.VirtualValues;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Core
{
    public struct InvocationResults
    {
        public VirtualValuesContainer Container { get; set; }
        public Stack<ISymbol> StackToRecursionHead { get; set; }
        public List<ISymbol> FullRecursionStack { get; set; }

        public HashSet<VariableAnnotation<UtilizationEventType>> ParameterAnnotations { get; set; }
        public List<IVirtualVariable> ThrowVariables { get; set; }
        public bool IsHaltMethod { get; set; }
        public IList<(SyntaxNode ContainingNode, MemberContainingValue MembersValue)> ParameterMemberValues { get; set; }
        public Dictionary<ISymbol, List<IVirtualValue>> InstanceMemberValues { get; set; }
        public HashSet<IEvent> TrackedEvents { get; set; }
        public Dictionary<bool, VirtualValuesContainer> ContainersForUniqueReturnBoolValues { get; set; }

        /// <summary>
        /// Compares each property with ==, which for the collection-typed properties is reference
        /// equality. Two results holding equal contents in distinct collections are unequal, while
        /// copies of one struct are equal.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is InvocationResults other
            && Container == other.Container
            && StackToRecursionHead == other.StackToRecursionHead
            && FullRecursionStack == other.FullRecursionStack
            && ParameterAnnotations == other.ParameterAnnotations
            && ThrowVariables == other.ThrowVariables
            && IsHaltMethod == other.IsHaltMethod
            && ParameterMemberValues == other.ParameterMemberValues
            && InstanceMemberValues == other.InstanceMemberValues
            && TrackedEvents == other.TrackedEvents
            && ContainersForUniqueReturnBoolValues == other.ContainersForUniqueReturnBoolValues;

        /// <summary>
        /// XORs the property hashes. Every property except ContainersForUniqueReturnBoolValues is
        /// dereferenced directly, so those must be non-null before hashing, which they are not in
        /// default(InvocationResults).
        /// </summary>
        public override int GetHashCode() =>
            Container.GetHashCode()
            ^ StackToRecursionHead.GetHashCode()
            ^ FullRecursionStack.GetHashCode()
            ^ ParameterAnnotations.GetHashCode()
            ^ ThrowVariables.GetHashCode()
            ^ IsHaltMethod.GetHashCode()
            ^ ParameterMemberValues.GetHashCode()
            ^ InstanceMemberValues.GetHashCode()
            ^ TrackedEvents.GetHashCode()
            ^ (ContainersForUniqueReturnBoolValues?.GetHashCode() ?? 0);

        /// <summary>
        /// Both operators route through Equals(object), which boxes the second operand and keeps
        /// them consistent with it.
        /// </summary>
        public static bool operator ==(InvocationResults first, InvocationResults second) => first.Equals(second);
        public static bool operator !=(InvocationResults first, InvocationResults second) => !first.Equals(second);
    }
}
