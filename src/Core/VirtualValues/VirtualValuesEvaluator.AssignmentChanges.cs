/*
 * Intersects several containers: the result holds the variables of the first container whose
 * values match, by Equals, the same variable in every other container, cloned without preserved
 * assignments. Each later container is compared against the untouched first list. Removals are
 * only collected on a stack and are applied once at the end.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Core.Utils;

namespace BelraVex.ObmeRix.Core.VirtualValues
{
	public partial class VirtualValuesEvaluator : CSharpSyntaxWalker
	{
		private VirtualValuesContainer CloneAndSeekChangesInAssignments(List<VirtualValuesContainer> containers)
		{
			// No containers gives null; a single container yields just a clone of its variables.
			if (containers.Count == 0)
			{
				return null;
			}
			var outer = containers.First().AllVariables.ToList();
			var variableForRemove = new Stack<IVirtualVariable>();
			for (var i = 1; i < containers.Count; i++)
			{
				var inner = containers[i];
				List<IVirtualVariable> ext;
				List<IVirtualVariable> mixed;
				bool isOuterExtended;

				// The longer list becomes ext, with ties going to outer, and isOuterExtended
				// records whether outer is the list being walked.
				if (outer.Count < inner.AllVariables.Count)
				{
					ext = inner.AllVariables.ToList();
					mixed = outer;
					isOuterExtended = false;
				}
				else
				{
					ext = outer;
					mixed = inner.AllVariables.ToList();
					isOuterExtended = true;
				}

				var identicVarsCount = 0;
				//обойти и найти значения которых отсутствуют в таблице переобъявления
				var alreadyCheckedVars = new List<IVirtualVariable>();
				for (var j = 0; j < ext.Count; j++)
				{
					var variable1 = ext[j];
					// Once every mixed entry has matched identically, the remaining outer
					// variables are marked for removal without searching.
					if (identicVarsCount >= mixed.Count && isOuterExtended)
					{
						variableForRemove.Push(variable1);
						continue;
					}

					var otherVariable = mixed.FirstOrDefault(variable2 => variable2.GetType() == variable1.GetType()
						&& SyntaxNodeUtils.AreNodesTheSameVariable(this.Model, variable1.GetNode(), variable2.GetNode(),
							SyntaxNodeUtils.NodesComparrisonOptions.CompareByValueAlways, null, null, true));

					if (otherVariable != null)
					{
						alreadyCheckedVars.Add(otherVariable);
						if (!variable1.GetValue().Equals(otherVariable.GetValue()))
						{
							// Whichever of the pair belongs to outer is removed, so a changed
							// value drops the variable. Example: {a=1,b=2} against {a=1,b=3}
							// leaves {a}.
							if (isOuterExtended)
							{
								variableForRemove.Push(variable1);
							}
							else
							{
								variableForRemove.Push(otherVariable);
							}
						}
						else
						{
							identicVarsCount++;
						}
					}
					else if (isOuterExtended)
					{
						variableForRemove.Push(variable1);
					}
				}

				//удаляем переменные находящиеся в mixed
				foreach (var variable in mixed)
				{
					// Unmatched entries of mixed are pushed. When mixed is outer, this removes
					// variables the other container lacks; when it is the inner list, the Remove
					// below finds nothing.
					if (alreadyCheckedVars.Contains(variable))
						continue;
					variableForRemove.Push(variable);
				}
			}

			while (variableForRemove.Count > 0 && outer.Count > 0)
			{
				// List.Remove drops the first equal element and ignores items not in outer.
				outer.Remove(variableForRemove.Pop());
			}

			var tempVirtualValueContainer = new VirtualValuesContainer(outer);
			return tempVirtualValueContainer.Clone(preserveAssignments: false);
		}
	}
}
