/*
 * Runs the per-world client side of territories. One hidden GameObject holds a totem copy for each
 * enabled land and checks twice a second which land the local player is in. StartWorld loads the
 * embedded asset bundle, creates that runner and calls Apply, which syncs totems, works out
 * presence and repaints the map. Evaluate pushes an unpermitted player out of PushAway lands, then
 * Change updates Current and may show the entry banner. Reset tears all this down, and spawn,
 * death and local-player patches trigger a fresh check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Territory
{
    internal sealed class TerritoryRuntime : MonoBehaviour
    {
        /// <summary>
        /// Minimum number of seconds between two entry banners, measured with Time.time in Change.
        /// </summary>
        private const float BannerCooldown = 3f;

        private const float PresenceInterval = 0.5f;

        private static TerritoryRuntime _instance;

        private static GameObject _prefab;

        internal static GameObject NoAccessEffect;

        /// <summary>
        /// The land the local player is in, or null; Rules reads it for local flags and movement
        /// speed.
        /// </summary>
        internal static Land Current;

        /// <summary>
        /// Totem instances keyed by land ID with ordinal comparison, matching how TerritoryState
        /// compares IDs.
        /// </summary>
        private readonly Dictionary<string, GameObject> _totems = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        private float _lastBanner;

        internal static void StartWorld()
        {
            // Batch-mode processes get no runner, so Apply and Reevaluate do nothing there.
            if (Application.isBatchMode)
            {
                return;
            }
            // The bundle is loaded only while no prefab is held, so a failed load is tried again
            // at the next world start.
            if (!_prefab)
            {
                TerritoryRuntime.LoadBundle();
            }
            if (_instance == null)
            {
                _instance = new GameObject("Territory Runtime").AddComponent<TerritoryRuntime>();
                // The repeating call is bound by method name, so renaming Recheck quietly stops
                // the presence checks.
                _instance.InvokeRepeating("Recheck", PresenceInterval, PresenceInterval);
            }
            TerritoryRuntime.Apply();
        }

        private static void LoadBundle()
        {
            try
            {
                // A missing resource stream throws into the catch below, like every other load
                // failure.
                using (Stream stream = typeof(TerritoryPlugin).Assembly.GetManifestResourceStream("Territory.rd_territory") ?? throw new InvalidOperationException("Totem bundle resource is missing."))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        AssetBundle assetBundle = AssetBundle.LoadFromMemory(memoryStream.ToArray());
                        if (!assetBundle)
                        {
                            throw new InvalidOperationException("Totem bundle cannot be loaded.");
                        }
                        TerritoryRuntime._prefab = assetBundle.LoadAsset<GameObject>("RD_totem_territory");
                        TerritoryRuntime.NoAccessEffect = assetBundle.LoadAsset<GameObject>("RD_vfx_noaccess");
                        // Unload(false) releases the bundle but keeps the loaded assets, so both
                        // prefab references stay usable.
                        assetBundle.Unload(false);
                        if (!TerritoryRuntime._prefab)
                        {
                            throw new InvalidOperationException("RD_totem_territory prefab is missing.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the prefab is cleared, so SyncTotems creates no totems, while
                // presence checks still run.
                TerritoryRuntime._prefab = null;
                TerritoryPlugin.Log.LogError("Territory totems disabled: " + ex.Message);
            }
        }

        internal static void Apply()
        {
            if (TerritoryRuntime._instance == null)
            {
                return;
            }
            TerritoryRuntime._instance.SyncTotems();
            TerritoryRuntime._instance.Evaluate();
            TerritoryMap.Paint();
        }

        private void SyncTotems()
        {
            // The keys are copied first because entries are removed from the dictionary inside the
            // loop.
            string[] ids = Enumerable.ToArray<string>(this._totems.Keys);
            int i = 0;
            while (i < ids.Length)
            {
                // Totems for lands that are gone or disabled are destroyed even when no prefab is
                // available.
                if (TerritoryState.Get(ids[i])?.Enabled != true)
                {
                    Object.Destroy(this._totems[ids[i]]);
                    this._totems.Remove(ids[i]);
                }
                i++;
            }
            if (!_prefab)
            {
                return;
            }
            foreach (Land land in from t in TerritoryState.Lands
            where t.Enabled
            select t)
            {
                GameObject gameObject;
                // An entry whose object was destroyed compares as false in Unity, so it is created
                // again.
                if (!this._totems.TryGetValue(land.ID, out gameObject) || !gameObject)
                {
                    gameObject = Object.Instantiate<GameObject>(TerritoryRuntime._prefab, base.transform);
                    gameObject.name = "RD_totem_territory_" + land.ID;
                    gameObject.AddComponent<TerritoryTotem>().ID = land.ID;
                    // Every child moves to the "piece" layer only when that layer exists;
                    // NameToLayer gives -1 otherwise.
                    int layer = LayerMask.NameToLayer("piece");
                    if (layer >= 0)
                    {
                        foreach (Transform transform in gameObject.GetComponentsInChildren<Transform>(true))
                        {
                            transform.gameObject.layer = layer;
                        }
                    }
                    this._totems[land.ID] = gameObject;
                }
                // Existing totems are moved on every sync, so they follow changes to the land's
                // centre or ground settings.
                gameObject.transform.position = TerritoryRuntime.TotemPosition(land);
            }
        }

        internal static Vector3 TotemPosition(Land land)
        {
            float loaded;
            // The ground height comes from, in order: the forced GroundHeight, the loaded
            // heightmap at the centre, the world generator, then 0. It is added to Center plus
            // 0.1, so with Center.y 0 and ground 30 the totem stands at y 30.1.
            float ground = land.On("ForceGroundHeight") ? land.Number("GroundHeight") : ((Heightmap.GetHeight(land.Center, out loaded) ? loaded : ((WorldGenerator.instance != null) ? WorldGenerator.instance.GetHeight(land.Center) : 0f)));
            return land.Center + Vector3.up * (ground + 0.1f);
        }

        internal static void TerrainChanged(Heightmap map)
        {
            if (TerritoryRuntime._instance == null)
            {
                return;
            }
            foreach (KeyValuePair<string, GameObject> pair in TerritoryRuntime._instance._totems)
            {
                Land land = TerritoryState.Get(pair.Key);
                if (land != null && Heightmap.FindHeightmap(land.Center) == map)
                {
                    pair.Value.transform.position = TerritoryRuntime.TotemPosition(land);
                }
            }
        }

        internal static void Reevaluate()
        {
            if (TerritoryRuntime._instance != null)
            {
                TerritoryRuntime._instance.Evaluate();
            }
        }

        private void Recheck()
        {
            this.Evaluate();
        }

        private void Evaluate()
        {
            Player localPlayer = Player.m_localPlayer;
            // A missing or dead player counts as being in no land, which clears Current.
            if (localPlayer == null || localPlayer.IsDead())
            {
                this.Change(null);
                return;
            }
            BiomeLockBypass.Link();
            Land land = TerritoryState.At(localPlayer.transform.position);
            if (land != null && land.On("PushAway") && !TerritoryState.Permitted(land))
            {
                land = TerritoryRuntime.PushAway(localPlayer, land);
            }
            Change(land);
        }

        /// <summary>
        /// Places the player just past the land's outer edge along the axis with the larger offset
        /// from the centre; ties go to X. For example, with centre (0,0), OuterHalfSize 20, radius
        /// 0.5 and the player at (5,3), x becomes 20.75 and z stays 3. Returns the land at the new
        /// spot, which can be another land.
        /// </summary>
        private static Land PushAway(Player player, Land land)
        {
            Vector3 position = player.transform.position;
            Vector3 center = land.Center;
            float dx = position.x - center.x;
            float dz = position.z - center.z;
            float distance = land.OuterHalfSize + player.GetRadius() + 0.25f;
            if (Math.Abs(dx) >= Math.Abs(dz))
            {
                position.x = center.x + ((dx >= 0f) ? distance : (-distance));
            }
            else
            {
                position.z = center.z + ((dz >= 0f) ? distance : (-distance));
            }
            float ground;
            // When ground is loaded there, the player is raised to at least 0.1 above it;
            // otherwise the old height is kept.
            if (Heightmap.GetHeight(position, out ground))
            {
                position.y = Mathf.Max(position.y, ground + 0.1f);
            }
            player.transform.position = position;
            // The rigidbody is moved too and its velocity cleared, so the move is not carried on
            // by old momentum.
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                body.linearVelocity = Vector3.zero;
            }
            TerritoryHud.Notice(TerritoryText.L("$territory_denied", new string[]
            {
                land.Name
            }));
            return TerritoryState.At(position);
        }

        private void Change(Land next)
        {
            if (TerritoryRuntime.Current == next)
            {
                return;
            }
            // entered compares IDs. A new Land object with the same ID, after the state is applied
            // again, updates Current and the map name but shows no banner.
            bool entered = TerritoryRuntime.Current?.ID != next?.ID;
            TerritoryRuntime.Current = next;
            TerritoryMap.ShowName(next);
            // Leaving every land (next is null) never shows a banner, and a new entry within 3
            // seconds of the last banner stays silent.
            if (next != null && entered && Time.time - this._lastBanner > BannerCooldown)
            {
                EntryBanner.Show(next.Name);
                this._lastBanner = Time.time;
            }
        }

        internal static void Reset()
        {
            TerritoryRuntime.Current = null;
            if (TerritoryRuntime._instance != null)
            {
                TerritoryRuntime._instance.CancelInvoke();
                Object.Destroy(TerritoryRuntime._instance.gameObject);
                TerritoryRuntime._instance = null;
            }
            TerritoryMap.Reset();
            OpenContainer.Current = null;
            TerrainRefresh.Reset();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Runtime
    {
        private static void Postfix()
        {
            TerritoryRuntime.StartWorld();
        }
    }

    [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
    internal static class Player_SetLocalPlayer_Runtime
    {
        private static void Postfix()
        {
            // When this peer is the server, the local player is marked admin and the state is
            // broadcast before the presence check.
            if (TerritoryNet.IsServer)
            {
                TerritoryState.LocalAdmin = true;
                TerritoryNet.Broadcast();
            }
            TerritoryRuntime.Reevaluate();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Runtime
    {
        private static void Postfix()
        {
            TerritoryRuntime.Reevaluate();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_Runtime
    {
        private static void Postfix()
        {
            TerritoryRuntime.Reevaluate();
            TerritoryMenu.Close();
        }
    }
}
