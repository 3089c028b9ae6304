/*
 * Rebuilds a unit's dependency map from its entries sorted by path, keeps the map's key comparer,
 * and returns the same unit.
 */
using System.Linq;

namespace BelraVex.ObmeRix
{
    public static class DependencyUnitExtension
    {
        public static DependencyUnit Order(this DependencyUnit unit)
        {
            unit.Dependencies = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(unit.Dependencies.OrderBy(dep => dep.Key), unit.Dependencies.Comparer);
            return unit;
        }
    }
}
