/*
 * Remembers, for each building piece, whether it stands in a land with NoStructureSupport, so the
 * land lookup runs once per piece. TerritoryState.Apply clears everything whenever lands change,
 * and Remove drops a single piece.
 */
using System.Collections.Generic;

namespace Territory
{
    internal static class SupportCache
    {
        private static readonly Dictionary<WearNTear, bool> Cache = new Dictionary<WearNTear, bool>();

        internal static bool Get(WearNTear piece)
        {
            bool value;
            if (!SupportCache.Cache.TryGetValue(piece, out value))
            {
                return SupportCache.Cache[piece] = (TerritoryState.At(piece.transform.position) != null && TerritoryState.At(piece.transform.position).On("NoStructureSupport"));
            }
            return value;
        }

        internal static void Remove(WearNTear piece)
        {
            SupportCache.Cache.Remove(piece);
        }

        internal static void Clear()
        {
            SupportCache.Cache.Clear();
        }
    }
}
