using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Territory
{
    /// <summary>
    /// Per-world client object: keeps one totem per enabled land and tracks which land the local
    /// player is standing in.
    /// </summary>
    internal sealed class TerritoryRuntime : MonoBehaviour
    {
        private const float BannerCooldown = 3f;

        private const float PresenceInterval = 0.5f;

        private static TerritoryRuntime _instance;

        private static GameObject _prefab;

        internal static GameObject NoAccessEffect;

        /// <summary>
        /// The land the local player is in now, or null; it is set only through Change.
        /// </summary>
        internal static Land Current;

        private readonly Dictionary<string, GameObject> _totems = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        private float _lastBanner;

        internal static void StartWorld()
        {
            // Headless servers have no local player or visuals, so they get no runtime object.
            if (Application.isBatchMode)
            {
                return;
            }
            if (!_prefab)
            {
                TerritoryRuntime.LoadBundle();
            }
            if ((Object)_instance == (Object)null)
            {
                _instance = new GameObject("Territory Runtime").AddComponent<TerritoryRuntime>();
                // Presence is re-checked every 0.5 seconds, in addition to the event-driven
                // Reevaluate calls.
                _instance.InvokeRepeating("Recheck", 0.5f, 0.5f);
            }
            TerritoryRuntime.Apply();
        }

        private static void LoadBundle()
        {
            try
            {
                // A missing resource is thrown into the catch block so totems are turned off
                // rather than the world failing to start.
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
                        // Unloading with false keeps the loaded prefabs usable while freeing the
                        // bundle.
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
                // A null prefab disables totem creation in SyncTotems; existing totems are still
                // removed.
                TerritoryRuntime._prefab = null;
                TerritoryPlugin.Log.LogError("Territory totems disabled: " + ex.Message);
            }
        }

        internal static void Apply()
        {
            if ((Object)TerritoryRuntime._instance == (Object)null)
            {
                return;
            }
            // Order matters: totems are synced before presence is evaluated and the map is
            // painted.
            TerritoryRuntime._instance.SyncTotems();
            TerritoryRuntime._instance.Evaluate();
            TerritoryMap.Paint();
        }

        private void SyncTotems()
        {
            // Copies the keys first because entries are removed while iterating.
            string[] array = Enumerable.ToArray<string>(this._totems.Keys);
            int i = 0;
            while (i < array.Length)
            {
                if (TerritoryState.Get(array[i])?.Enabled != true)
                {
                    Object.Destroy(this._totems[array[i]]);
                    this._totems.Remove(array[i]);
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
                // A totem destroyed outside this code is recreated, because the Unity null check
                // fails for it.
                if (!this._totems.TryGetValue(land.ID, out gameObject) || !gameObject)
                {
                    gameObject = Object.Instantiate<GameObject>(TerritoryRuntime._prefab, base.transform);
                    ((Object)gameObject).name = "RD_totem_territory_" + land.ID;
                    gameObject.AddComponent<TerritoryTotem>().ID = land.ID;
                    // Puts the totem on the piece layer, presumably so it can be hovered like a
                    // building piece; skipped if that layer does not exist.
                    int num = LayerMask.NameToLayer("piece");
                    if (num >= 0)
                    {
                        foreach (Transform transform in gameObject.GetComponentsInChildren<Transform>(true))
                        {
                            ((Component)transform).gameObject.layer = num;
                        }
                    }
                    this._totems[land.ID] = gameObject;
                }
                gameObject.transform.position = TerritoryRuntime.TotemPosition(land);
            }
        }

        internal static Vector3 TotemPosition(Land land)
        {
            float num;
            // Totem height comes from the forced ground height, else the loaded heightmap, else
            // the world generator, else 0.
            float num2 = land.On("ForceGroundHeight") ? land.Number("GroundHeight") : ((Heightmap.GetHeight(land.Center, out num) ? num : ((WorldGenerator.instance != null) ? WorldGenerator.instance.GetHeight(land.Center) : 0f)));
            // Sits 0.1 above the ground. Example: ground 30 gives y 30.1.
            return land.Center + Vector3.up * (num2 + 0.1f);
        }

        /// <summary>
        /// Only totems whose centre lies on the changed heightmap are moved.
        /// </summary>
        internal static void TerrainChanged(Heightmap map)
        {
            if ((Object)TerritoryRuntime._instance == (Object)null)
            {
                return;
            }
            foreach (KeyValuePair<string, GameObject> pair in TerritoryRuntime._instance._totems)
            {
                Land land = TerritoryState.Get(pair.Key);
                if (land != null && (Object)Heightmap.FindHeightmap(land.Center) == (Object)map)
                {
                    pair.Value.transform.position = TerritoryRuntime.TotemPosition(land);
                }
            }
        }

        internal static void Reevaluate()
        {
            if ((Object)TerritoryRuntime._instance != (Object)null)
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
            // A missing or dead player counts as being in no land.
            if ((Object)localPlayer == (Object)null || ((Character)localPlayer).IsDead())
            {
                this.Change(null);
                return;
            }
            BiomeLockBypass.Link();
            Land land = TerritoryState.At(((Component)localPlayer).transform.position);
            if (land != null && land.On("PushAway") && !TerritoryState.Permitted(land))
            {
                // The returned land is wherever the player ends up, possibly another zone.
                land = TerritoryRuntime.PushAway(localPlayer, land);
            }
            Change(land);
        }

        /// <summary>
        /// Moves the player out along the axis of greatest offset to just past the outer edge.
        /// </summary>
        private static Land PushAway(Player player, Land land)
        {
            Vector3 position = ((Component)player).transform.position;
            Vector3 center = land.Center;
            float num = position.x - center.x;
            float num2 = position.z - center.z;
            // Example: outer half-size 20, radius 0.5 gives a distance of 20.75 from the centre.
            float num3 = land.OuterHalfSize + ((Character)player).GetRadius() + 0.25f;
            if (Math.Abs(num) >= Math.Abs(num2))
            {
                position.x = center.x + ((num >= 0f) ? num3 : (-num3));
            }
            else
            {
                position.z = center.z + ((num2 >= 0f) ? num3 : (-num3));
            }
            float num4;
            if (Heightmap.GetHeight(position, out num4))
            {
                // Lifts the player only when the new spot's ground is higher, so they are not
                // pushed under the terrain.
                position.y = Mathf.Max(position.y, num4 + 0.1f);
            }
            ((Component)player).transform.position = position;
            Rigidbody component = ((Component)player).GetComponent<Rigidbody>();
            if (component != null)
            {
                component.position = position;
                // The rigidbody is moved too and its velocity cleared, or physics would carry the
                // player back in.
                component.linearVelocity = Vector3.zero;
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
            // Compares IDs, not instances, because a land rebuilt by a sync is a new object with
            // the same ID; in that case no banner is shown.
            bool flag = ((TerritoryRuntime.Current != null) ? TerritoryRuntime.Current.ID : null) != ((next != null) ? next.ID : null);
            TerritoryRuntime.Current = next;
            TerritoryMap.ShowName(next);
            // Banners are at least 3 seconds apart, so moving back and forth along a border does
            // not spam them.
            if (next != null && flag && Time.time - this._lastBanner > 3f)
            {
                EntryBanner.Show(next.Name);
                this._lastBanner = Time.time;
            }
        }

        internal static void Reset()
        {
            TerritoryRuntime.Current = null;
            if ((Object)TerritoryRuntime._instance != (Object)null)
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
            // The hosting player is always treated as admin, and the state is broadcast once a
            // local player exists.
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
