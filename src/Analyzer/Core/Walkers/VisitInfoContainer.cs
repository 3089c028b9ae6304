using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer.Core.Walkers
{
    /// <summary>
    /// The visits that enclose the current node, innermost first: the walker adds a VisitInfo when
    /// it enters a node and removes it when the node is done.
    /// </summary>
    public class VisitInfoContainer : Stack<VisitInfo>
    {
        public CSharpRulesWalker Walker { get; }

        public VisitInfoContainer(CSharpRulesWalker walker)
        {
            Walker = walker;
        }

        public void Add(VisitInfo visitInfo) => Push(visitInfo);

        /// <summary>
        /// The tag of the innermost visit that has the key set, or null.
        /// </summary>
        public T GetLastTag<T>(object key) where T : class
        {
            foreach (var visitInfo in this)
            {
                if (visitInfo.Tag.Contains(key))
                    return visitInfo.Tag.Get<T>(key);
            }

            return null;
        }
    }
}
