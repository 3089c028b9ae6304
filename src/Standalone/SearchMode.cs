/*
 * Names the match modes a text search can use, including two C++-specific ones.
 */
namespace BelraVex.ObmeRix.Standalone
{
    public enum SearchMode
    {
        Default,
        WholeWord,

        CppSymbol,
        CppDefinition,
    }
}
