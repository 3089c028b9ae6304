/*
 * Contract that returns reference strings for a given project box.
 */
using System.Collections.Generic;

namespace BelraVex.ObmeRix.Analyzer;

interface IReferencesResolver
{
    IEnumerable<string> ResolveReferences(DotNetProjectBox pBox);
}
