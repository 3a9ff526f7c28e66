/*
 * Holds the synced list of lands and the indexes used to query it. Apply takes a new list and
 * works out which terrain areas changed. It then sorts lands by falling Priority and then ID, and
 * rebuilds a per-flag index and a 64-unit spatial grid over enabled lands. Finally it clears
 * SupportCache and passes the change on to terrain refresh, open containers, the runtime and the
 * menu. Point queries use the grid, and flag queries walk the flag index in priority order, so the
 * first matching land wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Territory
{
    internal static class TerritoryState
    {
        internal static bool LocalAdmin;

        internal static bool Synced;

        private const float CellSize = 64f;

        internal static List<Land> Lands = new List<Land>();

        internal static readonly Dictionary<string, string> Online = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static readonly HashSet<string> Admins = new HashSet<string>(StringComparer.Ordinal);

        internal static string Signature = "";

        /// <summary>
        /// For each enabled land ID: a key built from its terrain-affecting settings, and a refresh
        /// area. The area holds the centre X and Z in x and z, and in y the larger of the outer
        /// half size and the ground reach, plus 2.
        /// </summary>
        private static Dictionary<string, ValueTuple<string, Vector3>> _terrain = new Dictionary<string, ValueTuple<string, Vector3>>(StringComparer.Ordinal);

        /// <summary>
        /// Maps a flag name to the enabled lands carrying it, in priority order; a flag missing
        /// from the map means no enabled land has it.
        /// </summary>
        private static Dictionary<string, List<Land>> ByFlag = new Dictionary<string, List<Land>>(StringComparer.Ordinal);

        /// <summary>
        /// Maps a packed cell key to the enabled lands whose outer square overlaps that cell, in
        /// priority order.
        /// </summary>
        private static Dictionary<long, Land[]> Grid = new Dictionary<long, Land[]>();

        internal static void Reset()
        {
            // Lands and the three indexes get new objects, while the readonly Online and Admins
            // sets are cleared in place.
            TerritoryState.Lands = new List<Land>();
            TerritoryState.Online.Clear();
            TerritoryState.Admins.Clear();
            TerritoryState.LocalAdmin = false;
            TerritoryState.Synced = false;
            TerritoryState.Signature = "";
            TerritoryState._terrain = new Dictionary<string, ValueTuple<string, Vector3>>(StringComparer.Ordinal);
            TerritoryState.ByFlag = new Dictionary<string, List<Land>>(StringComparer.Ordinal);
            TerritoryState.Grid = new Dictionary<long, Land[]>();
        }

        internal static Land Get(string id)
        {
            // A linear search that returns the first land with this ID, or null.
            return Enumerable.FirstOrDefault<Land>(TerritoryState.Lands, (Land t) => t.ID == id);
        }

        internal static Land At(Vector3 position, bool main = false)
        {
            Land[] cell;
            // Only lands listed in the point's 64-unit cell are tested; for example, x -10 falls
            // in cell -1 and x 130 in cell 2.
            if (!TerritoryState.Grid.TryGetValue(TerritoryState.Cell(Mathf.FloorToInt(position.x / CellSize), Mathf.FloorToInt(position.z / CellSize)), out cell))
            {
                return null;
            }
            // The first land in priority order whose Contains accepts the point, with main passed
            // on, is returned.
            for (int i = 0; i < cell.Length; i++)
            {
                if (cell[i].Contains(position, main))
                {
                    return cell[i];
                }
            }
            return null;
        }

        internal static bool Has(string flag)
        {
            return TerritoryState.ByFlag.ContainsKey(flag);
        }

        internal static bool GroundAt(float x, float z, float natural, out float height)
        {
            // height starts as the natural value and is set back to it when no land claims the
            // point, so callers can always use it.
            height = natural;
            List<Land> list;
            if (!TerritoryState.ByFlag.TryGetValue("ForceGroundHeight", out list))
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                // The first land in priority order that claims the point decides the height.
                if (list[i].GroundAt(x, z, natural, out height))
                {
                    return true;
                }
            }
            height = natural;
            return false;
        }

        internal static Land BiomeAt(float x, float z)
        {
            List<Land> list;
            if (!TerritoryState.ByFlag.TryGetValue("ForceBiome", out list))
            {
                return null;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].InBiome(x, z))
                {
                    return list[i];
                }
            }
            return null;
        }

        internal static bool TouchesBiome(Vector3 center, float half)
        {
            List<Land> list;
            if (!TerritoryState.ByFlag.TryGetValue("ForceBiome", out list))
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].TouchesBiome(center, half))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool TouchesGround(Vector3 center, float half)
        {
            List<Land> list;
            if (!TerritoryState.ByFlag.TryGetValue("ForceGroundHeight", out list))
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].TouchesGround(center, half))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool Touches(Vector3 center, float half, string flag)
        {
            List<Land> list;
            if (!TerritoryState.ByFlag.TryGetValue(flag, out list))
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Touches(center, half))
                {
                    return true;
                }
            }
            return false;
        }

        internal static string SignatureOf(IEnumerable<Land> lands)
        {
            // Sorting by ID with ordinal comparison makes the signature independent of input
            // order; land signatures are joined with newlines.
            return string.Join("\n", Enumerable.Select<Land, string>(Enumerable.OrderBy<Land, string>(lands, (Land t) => t.ID, StringComparer.Ordinal), (Land t) => t.Signature));
        }

        internal static void Apply(List<Land> lands)
        {
            // Disabled lands get no terrain entry, so disabling a land counts as removing it below
            // and its old area gets refreshed.
            Dictionary<string, ValueTuple<string, Vector3>> terrain = Enumerable.ToDictionary<Land, string, ValueTuple<string, Vector3>>(Enumerable.Where<Land>(lands, (Land t) => t.Enabled), (Land t) => t.ID, (Land t) => new ValueTuple<string, Vector3>(TerritoryState.TerrainKey(t), new Vector3(t.Center.x, Math.Max(t.OuterHalfSize, t.GroundReach) + 2f, t.Center.z)), StringComparer.Ordinal);
            List<Vector3> areas = new List<Vector3>();
            foreach (KeyValuePair<string, ValueTuple<string, Vector3>> pair in terrain)
            {
                ValueTuple<string, Vector3> previous;
                // A land is dirty when it is new or its terrain key changed. Its new area is
                // always queued, and its previous area too when it existed, which covers moves and
                // resizes.
                if (!TerritoryState._terrain.TryGetValue(pair.Key, out previous) || previous.Item1 != pair.Value.Item1)
                {
                    areas.Add(pair.Value.Item2);
                    if (TerritoryState._terrain.ContainsKey(pair.Key))
                    {
                        areas.Add(previous.Item2);
                    }
                }
            }
            // Lands that existed before but are now gone or disabled queue their old area.
            foreach (KeyValuePair<string, ValueTuple<string, Vector3>> old in TerritoryState._terrain)
            {
                if (!terrain.ContainsKey(old.Key))
                {
                    areas.Add(old.Value.Item2);
                }
            }
            // Highest Priority comes first and ties are ordered by ordinal ID. This order decides
            // which overlapping land wins in every lookup: priorities 5 and 1 check the 5 first.
            TerritoryState.Lands = Enumerable.ToList<Land>(Enumerable.ThenBy<Land, string>(Enumerable.OrderByDescending<Land, float>(lands, (Land t) => t.Number("Priority")), (Land t) => t.ID, StringComparer.Ordinal));
            TerritoryState.Signature = TerritoryState.SignatureOf(TerritoryState.Lands);
            TerritoryState._terrain = terrain;
            Dictionary<string, List<Land>> byFlag = new Dictionary<string, List<Land>>(StringComparer.Ordinal);
            // Only enabled lands are indexed, and each flag list keeps the priority order from
            // Lands.
            foreach (Land land in Enumerable.Where<Land>(TerritoryState.Lands, (Land t) => t.Enabled))
            {
                foreach (string flag in land.Flags)
                {
                    List<Land> flagged;
                    if (!byFlag.TryGetValue(flag, out flagged))
                    {
                        flagged = new List<Land>();
                        byFlag[flag] = flagged;
                    }
                    flagged.Add(land);
                }
            }
            TerritoryState.ByFlag = byFlag;
            TerritoryState.Grid = TerritoryState.BuildGrid(TerritoryState.Lands);
            // Cached support answers are out of date once the lands change.
            SupportCache.Clear();
            // Any terrain change marks biomes dirty, but areas are refreshed straight away only
            // when live refresh is on in the config and a world generator exists.
            if (areas.Count > 0)
            {
                TerrainRefresh.BiomesDirty = true;
                if (TerritoryPlugin.LiveTerrainRefresh.Value && WorldGenerator.instance != null)
                {
                    TerrainRefresh.Apply(areas);
                }
            }
            // These calls run after every index has been swapped in, so they query the new lands.
            OpenContainer.HideIfBlocked();
            TerritoryRuntime.Apply();
            TerritoryMenu.Refresh(false);
        }

        private static string TerrainKey(Land t)
        {
            // A change in any of these values changes the key and triggers a terrain refresh.
            // Ground height and slope width count only while ForceGroundHeight is on; otherwise
            // that part reads "natural".
            return string.Join(":", new string[]
            {
                t.Values["Coordinates"],
                t.Values["Size"],
                t.Values["ProtectionBorderEnabled"],
                t.Values["ProtectionBorderWidth"],
                t.On("ForceGroundHeight") ? (t.Values["GroundHeight"] + ":" + t.Values["GroundSlopeWidth"]) : "natural",
                t.Values["Priority"],
                t.Values["ForceBiome"],
                t.Values["Biome"],
                t.Values["CustomPaint"],
                t.Values["GroundPaint"]
            });
        }

        private static long Cell(int x, int z)
        {
            // Puts x in the high 32 bits and z, as unsigned, in the low 32 bits, so a negative z
            // cannot sign-extend over x. For example, (1, -1) gives 0x1FFFFFFFF.
            return (long)x << 32 ^ (uint)z;
        }

        private static Dictionary<long, Land[]> BuildGrid(List<Land> lands)
        {
            Dictionary<long, List<Land>> cells = new Dictionary<long, List<Land>>();
            foreach (Land land in lands)
            {
                if (land.Enabled)
                {
                    // The cell range covers the land's outer square. For example, centre x 100
                    // with half size 40 spans 60 to 140, which is cells 0 through 2.
                    int minX = Mathf.FloorToInt((land.Center.x - land.OuterHalfSize) / CellSize);
                    int maxX = Mathf.FloorToInt((land.Center.x + land.OuterHalfSize) / CellSize);
                    int minZ = Mathf.FloorToInt((land.Center.z - land.OuterHalfSize) / CellSize);
                    int maxZ = Mathf.FloorToInt((land.Center.z + land.OuterHalfSize) / CellSize);
                    for (int i = minX; i <= maxX; i++)
                    {
                        for (int j = minZ; j <= maxZ; j++)
                        {
                            long key = TerritoryState.Cell(i, j);
                            List<Land> cell;
                            if (!cells.TryGetValue(key, out cell))
                            {
                                cell = new List<Land>();
                                cells[key] = cell;
                            }
                            cell.Add(land);
                        }
                    }
                }
            }
            // The lists become arrays for the tight loop in At.
            return Enumerable.ToDictionary<KeyValuePair<long, List<Land>>, long, Land[]>(cells, (KeyValuePair<long, List<Land>> p) => p.Key, (KeyValuePair<long, List<Land>> p) => p.Value.ToArray());
        }

        internal static bool Permitted(Land land)
        {
            return land.Permitted(Identity.Local, TerritoryState.LocalAdmin);
        }

        internal static string DisplayName(Land land, string id)
        {
            // An empty ID means the land has no owner.
            if (id.Length == 0)
            {
                return TerritoryText.L("$territory_owner_none");
            }
            string online;
            // A cleaned, non-empty online name comes first. Next comes a name the land remembers,
            // and last an unknown-player text showing the raw ID.
            if (TerritoryState.Online.TryGetValue(id, out online) && Land.CleanName(online).Length > 0)
            {
                return Land.CleanName(online);
            }
            string known;
            if (land.KnownNames.TryGetValue(id, out known))
            {
                return known;
            }
            return TerritoryText.L("$territory_player_unknown", new string[]
            {
                id
            });
        }
    }
}
