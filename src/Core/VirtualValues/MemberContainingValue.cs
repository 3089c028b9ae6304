/*
 * Stores per-member virtual values for an object-like value, mapping each member key (a syntax
 * node, a symbol or text) to a list of IVirtualValue instances. Members are added or replaced from
 * member-access syntax or from a symbol, read back by member-access syntax, and synchronized,
 * copied, merged or compared against another container. When values are paired across containers,
 * the pairing is by exact runtime type, and only the first value of that type in the other list
 * takes part. Every dictionary built here uses the same comparer, so keys written by symbol can be
 * found by node and the reverse.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
    public abstract class MemberContainingValue
    {
        /// <summary>
        /// Two keys match in any of three cases: both have nodes and the nodes are equal, both have
        /// symbols and EqualsSymbol holds, or their texts are equal. For example, a key made from a
        /// Name node matches one made from a symbol named Name by text. A match can come from any
        /// of the three fields, so no single field gives a consistent hash; every key therefore
        /// hashes to 0.
        /// </summary>
        private static readonly IEqualityComparer<ValueMemberItem> _comparer =
            new GenericEqualityComparer<ValueMemberItem>(
                (rhs, lhs) => rhs.MemberNode is not null && lhs.MemberNode is not null && rhs.MemberNode == lhs.MemberNode ||
                              rhs.MemberNodeSymbol is not null && lhs.MemberNodeSymbol is not null && rhs.MemberNodeSymbol.EqualsSymbol(lhs.MemberNodeSymbol) ||
                              rhs.MemberNodeText == lhs.MemberNodeText,
                _ => 0);

        public int MembersCount => MemberValues.Count;

        /// <summary>
        /// Callers get the live dictionary and its lists. SyncMemberValues(IEnumerable) replaces
        /// the instance, so references held across that call point at the old dictionary.
        /// </summary>
        public Dictionary<ValueMemberItem, List<IVirtualValue>> MemberValues { get; protected set; } =
            new Dictionary<ValueMemberItem, List<IVirtualValue>>(_comparer);

        protected MemberContainingValue()
        {
        }

        public void ResetMemberValues() => MemberValues.Clear();

        public IEnumerable<IVirtualValue> GetAllMemberValues() => MemberValues.SelectMany(kvp => kvp.Value);

        /// <summary>
        /// True when no member value reports IsDefault as false, which includes an empty container
        /// and members with empty lists.
        /// </summary>
        public bool AreAllMembersDefault() =>
            !MemberValues.Any(kvp =>
                kvp.Value.Any(val =>
                    !val.IsDefault));

        public void SyncMemberValues(MemberContainingValue other, SemanticModelAdapter model)
        {
            foreach (var kvp in other.MemberValues)
            {
                // For a member already present, each existing value is updated in place from the
                // first incoming value of the same runtime type. Existing values without such a
                // partner are left as they are, and incoming values of other types are not used.
                if (MemberValues.TryGetValue(kvp.Key, out var existingValues))
                {
                    var newValues = kvp.Value;

                    foreach (var val in existingValues)
                    {
                        var newVal = newValues.FirstOrDefault(v => v.GetType() == val.GetType());
                        if (newVal is not null)
                        {
                            val.CopyFrom(newVal);
                        }
                    }

                    continue;
                }

                // Members missing here are added through the syntax-based overload with clones of
                // the other side's values. That overload returns without adding anything when the
                // key has no node (as with keys built from a symbol alone) or when the access is a
                // special count case.
                AddOrUpdateMemberValues(model,
                    kvp.Key.MemberNode, kvp.Value.SelectOrNull(val => val.Clone()));
            }
        }

        /// <summary>
        /// Synchronizes member values with the values of variables in the provided collection.
        /// </summary>
        /// <remarks>This method updates the internal member values to match the values of any matching
        /// variables in the specified collection. Typically used to ensure that member values remain consistent with
        /// external variable state during analysis or code generation.</remarks>
        /// <param name="variablesToSyncWith">The collection of variables whose values will be used to synchronize member values. Each variable must
        /// correspond to a value of a compatible type; variables not present in the collection remain
        /// unchanged.</param>
        public void SyncMemberValues(IEnumerable<IVirtualVariable> variablesToSyncWith)
        {
            if (MemberValues.Count == 0)
            {
                return;
            }

            // Results are collected first and the dictionary is rebuilt afterwards, because the
            // dictionary cannot be modified while it is being enumerated.
            var newValues = new List<KeyValuePair<ValueMemberItem, List<IVirtualValue>>>();

            foreach (var kvp in MemberValues)
            {
                var newMemberValues = new List<IVirtualValue>();
                // Values without a Parent never get a replacement. For a value with a Parent, the
                // replacement is the value of the first variable that has an owner and whose value
                // shares that Parent.
                foreach (var value in kvp.Value)
                {
                    if (value.Parent is null)
                    {
                        continue;
                    }

                    IVirtualValue? syncWithValue = null;
                    foreach (var variable in variablesToSyncWith)
                    {
                        if (variable.GetOwner() is null || variable.GetValue().Parent is null || variable.GetValue().Parent != value.Parent)
                        {
                            continue;
                        }

                        syncWithValue = variable.GetValue();
                        break;
                    }

                    if (syncWithValue is not null)
                    {
                        newMemberValues.Add(syncWithValue);
                    }
                }

                // If any value found a match, the member's list becomes only the matched variable
                // values, and unmatched ones are dropped. For example, [a (Parent P), b (no
                // Parent)] with a variable whose value has Parent P becomes [that variable's
                // value]. A member with no match keeps its original list.
                if (newMemberValues.Any())
                {
                    newValues.Add(new KeyValuePair<ValueMemberItem, List<IVirtualValue>>(key: kvp.Key, value: newMemberValues));
                }
                else
                {
                    newValues.Add(kvp);
                }
            }

            // The rebuilt dictionary keeps the shared comparer, so later lookups still match by
            // node, symbol or text.
            MemberValues = newValues.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, _comparer);
        }

        public void AddOrUpdateMemberValues(ISymbol memberSymbol, IEnumerable<IVirtualValue> values, bool preserveAssignments = false)
        {
            // The key carries only the symbol and its name, so it matches stored keys by symbol or
            // by text. An existing member's values are overwritten in place from the first new
            // value of the same runtime type, passing preserveAssignments as the assignments flag
            // and true for annotations. A new member gets clones, so the caller's instances are
            // not stored.
            var memberNode = new ValueMemberItem(memberSymbol);

            if (MemberValues.ContainsKey(memberNode))
            {
                foreach (var val in MemberValues[memberNode])
                {
                    var newVal = values.FirstOrDefault(v => v.GetType() == val.GetType());

                    if (newVal is null)
                        continue;

                    val.CopyFrom(newVal, preserveAssignments, true);
                }

                return;
            }

            MemberValues.Add(memberNode, values.Select(val => val.Clone()).ToList());
        }

        public void AddOrUpdateMemberValues(SemanticModelAdapter model, SyntaxNode memberAccessingNode, List<IVirtualValue>? values)
        {
            // A null list is stored as an empty list, so the member is still recorded.
            if (values is null)
                values = new List<IVirtualValue>();

            SyntaxNode? memberNode = null;

            // Only a member access (through its Name part) or a bare identifier names a member.
            // Any other node, including null, makes the call do nothing.
            if (memberAccessingNode is MemberAccessExpressionSyntax memberAccess)
                memberNode = memberAccess.Name;
            else if (memberAccessingNode is IdentifierNameSyntax)
                memberNode = memberAccessingNode;

            if (memberNode is null)
                return;

            if (VirtualValuesCountHelper.IsSpecialCountCase(model, memberAccessingNode, out _))
                return;

            // Unlike the symbol overload, this stores the given list object itself, and it
            // replaces any existing list as a whole.
            var valueMember = new ValueMemberItem(memberNode, model.GetSymbol(memberNode));

            if (!MemberValues.ContainsKey(valueMember))
            {
                MemberValues.Add(valueMember, values);
            }
            else
            {
                // Removing before adding also replaces the stored key, so the key carries the
                // newest node and symbol, which assigning through the indexer would not do.
                MemberValues.Remove(valueMember);
                MemberValues.Add(valueMember, values);
            }
        }

        public List<IVirtualValue>? GetMemberValue(SyntaxNode memberAccessingNode, SemanticModelAdapter model)
        {
            SyntaxNode? memberNode = null;

            // Only member-access syntax is looked up here, so a bare identifier returns null even
            // though the add overload accepts one. The returned list is the stored one, so
            // changing it changes this container.
            if (memberAccessingNode is MemberAccessExpressionSyntax memberAccess)
            {
                memberNode = memberAccess.Name;
            }

            if (memberNode is null)
                return null;

            var valueMember = new ValueMemberItem(memberNode, model.GetSymbol(memberNode));

            return MemberValues.TryGetValue(valueMember, out var value) ? value : null;
        }

        protected void CopyMemberValues(MemberContainingValue other, bool preserveAssignments, bool preserveParent)
        {
            CopyMemberValues(other.MemberValues, preserveAssignments, preserveParent);
        }

        protected void CopyMemberValues(Dictionary<ValueMemberItem, List<IVirtualValue>> other, bool preserveAssignments, bool preserveParent)
        {
            // Existing members are dropped first, so afterwards this container holds only the
            // source's members.
            MemberValues.Clear();

            foreach (var kvp in other)
            {
                List<IVirtualValue> members;

                // Each source value is cloned with the preserveAssignments flag and, when
                // preserveParent is set, given the source value's Parent. A null or empty source
                // list becomes a new empty list. Keys are reused as they are, but values are not
                // shared with the source.
                if ((kvp.Value?.Count ?? 0) > 0)
                {
                    members = new List<IVirtualValue>(kvp.Value!.Count);

                    foreach (var member in kvp.Value!)
                    {
                        var copyMember = member.Clone(preserveAssignments);
                        if (preserveParent)
                        {
                            copyMember.Parent = member.Parent;
                        }

                        members.Add(copyMember);
                    }
                }
                else
                {
                    members = new List<IVirtualValue>();
                }

                MemberValues.Add(kvp.Key, members);
            }
        }

        /// <summary>
        /// Merges the member values of two objects using a specified callback.
        /// </summary>
        /// <param name="left">The left object containing member values to merge.</param>
        /// <param name="right">The right object containing member values to merge.</param>
        /// <param name="mergeCallback">A callback function that takes two virtual values and returns a merged virtual value.</param>
        /// <returns>A dictionary containing the merged member values where keys are member items and values are lists of virtual values.</returns>
        protected static Dictionary<ValueMemberItem, List<IVirtualValue>> MergeMemberValues(MemberContainingValue left, MemberContainingValue right, Func<IVirtualValue, IVirtualValue, IVirtualValue> mergeCallback)
        {
            var result = new Dictionary<ValueMemberItem, List<IVirtualValue>>(_comparer);

            foreach (var kvp in left.MemberValues)
            {
                // Only members present in both containers survive. Each left value is merged with
                // the first right value of the same runtime type. For example, left Name:[A1,B1]
                // and right Name:[B2], where B1 and B2 share a type, gives Name:[callback(B1,B2)].
                // A member with no type pairs is left out.
                if (!right.MemberValues.TryGetValue(kvp.Key, out var item))
                    continue;

                var newItems = new List<IVirtualValue>();
                foreach (var leftMemberValue in kvp.Value)
                {
                    var item1 = item.FirstOrDefault(val => val.GetType() == leftMemberValue.GetType());
                    if (item1 is not null)
                    {
                        newItems.Add(mergeCallback(leftMemberValue, item1));
                    }
                }

                if (!newItems.Any())
                {
                    continue;
                }

                // If the key is already in the result, the update callback empties the key's list
                // and refills it with the new items.
                result.AddOrUpdate(kvp.Key, newItems,
                    (oldVal, newVal) =>
                    {
                        oldVal.Clear();
                        oldVal.AddRange(newVal);
                    });
            }

            return result;
        }

        public bool MembersEquals(MemberContainingValue other)
        {
            if (MemberValues.Count != other.MemberValues.Count)
            {
                return false;
            }

            foreach (var kvp1 in MemberValues)
            {
                if (!other.MemberValues.TryGetValue(kvp1.Key, out var objects) || objects.Count != kvp1.Value.Count)
                {
                    return false;
                }

                // Lists are compared position by position with Equals, so the same values in a
                // different order count as unequal.
                for (int i = 0; i < kvp1.Value.Count; i++)
                {
                    if (!kvp1.Value[i].Equals(objects[i]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public class ValueMemberItem
        {
            public SyntaxNode? MemberNode { get; }

            public ISymbol? MemberNodeSymbol { get; }

            public string MemberNodeText { get; }

            public ValueMemberItem(SyntaxNode? memberNode, ISymbol? memberSymbol)
            {
                MemberNode = memberNode;
                MemberNodeSymbol = memberSymbol;
                // The node must be non-null because its text is read here.
                MemberNodeText = memberNode!.ToString();
            }

            /// <summary>
            /// Keys built from a symbol have no node, so they match only by symbol or by the
            /// symbol's Name.
            /// </summary>
            public ValueMemberItem(ISymbol memberSymbol)
            {
                MemberNodeSymbol = memberSymbol;
                MemberNodeText = memberSymbol.Name;
            }

            public override string ToString() => MemberNodeText;
        }
    }
}
