/*
 * Ways a map can be modified: by adding, removing or clearing entries.
 */
namespace BelraVex.ObmeRix.Analyzer.Rules
{
    public enum MapModificationBehavior
    {
        Add,
        Remove,
        Clear
    }
}
