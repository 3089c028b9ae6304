using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public static class ExecutionFlowExtensions
    {
        /// <summary>
        /// Splits the events into groups that can all happen on one execution path through scope:
        /// of the branches of an if/else, a switch, a switch expression or a ?: expression, a path
        /// takes one, so events in different branches of one of them never share a group, while
        /// events outside a branch join every group. At most maxPaths combinations of branches
        /// are tried; groups that come out the same are returned once, in the order found.
        /// </summary>
        public static List<List<T>> DistributeEventsAlongExecutionFlow<T>(this IEnumerable<T> events, SyntaxNode scope,
                                                                           Func<T, SyntaxNode> nodeSelector, int maxPaths)
        {
            var eventsList = events.ToList();
            var branchesOfEvents = eventsList.Select(e => GetBranches(nodeSelector(e), scope)).ToList();

            // For each branching node, the branches that hold an event, in order of appearance.
            var choices = new List<(SyntaxNode point, List<int> branches)>();
            foreach (var (point, branch) in branchesOfEvents.SelectMany(b => b))
            {
                var entry = choices.FirstOrDefault(c => c.point == point);
                if (entry.point == null)
                    choices.Add((point, new List<int> { branch }));
                else if (!entry.branches.Contains(branch))
                    entry.branches.Add(branch);
            }

            var groups = new List<List<T>>();
            var seen = new HashSet<string>();
            var chosen = new int[choices.Count];
            int paths = 0;

            void Enumerate(int index)
            {
                if (paths >= maxPaths)
                    return;
                if (index == choices.Count)
                {
                    paths++;
                    var members = Enumerable.Range(0, eventsList.Count)
                                            .Where(i => branchesOfEvents[i].All(b => chosen[choices.FindIndex(c => c.point == b.point)] == b.branch))
                                            .ToList();
                    if (members.Count != 0 && seen.Add(string.Join(",", members)))
                        groups.Add(members.Select(i => eventsList[i]).ToList());
                    return;
                }

                foreach (var branch in choices[index].branches)
                {
                    chosen[index] = branch;
                    Enumerate(index + 1);
                }
            }

            Enumerate(0);
            return groups;
        }

        /// <summary>
        /// The branching nodes between node and scope, each with the number of the branch that
        /// holds node.
        /// </summary>
        private static List<(SyntaxNode point, int branch)> GetBranches(SyntaxNode node, SyntaxNode scope)
        {
            var branches = new List<(SyntaxNode, int)>();
            if (node == null)
                return branches;

            SyntaxNode child = node;
            foreach (var ancestor in node.Ancestors())
            {
                if (ancestor == scope)
                    break;

                switch (ancestor)
                {
                    case IfStatementSyntax ifStatement when child == ifStatement.Statement:
                        branches.Add((ancestor, 0));
                        break;
                    case IfStatementSyntax ifStatement when child == ifStatement.Else:
                        branches.Add((ancestor, 1));
                        break;
                    case SwitchStatementSyntax switchStatement when child is SwitchSectionSyntax section:
                        branches.Add((ancestor, switchStatement.Sections.IndexOf(section)));
                        break;
                    case SwitchExpressionSyntax switchExpression when child is SwitchExpressionArmSyntax arm:
                        branches.Add((ancestor, switchExpression.Arms.IndexOf(arm)));
                        break;
                    case ConditionalExpressionSyntax conditional when child == conditional.WhenTrue:
                        branches.Add((ancestor, 0));
                        break;
                    case ConditionalExpressionSyntax conditional when child == conditional.WhenFalse:
                        branches.Add((ancestor, 1));
                        break;
                }

                child = ancestor;
            }

            return branches;
        }
    }
}
