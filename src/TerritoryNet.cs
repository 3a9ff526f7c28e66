/*
 * Serves territory edit requests on the server and keeps every client's copy of the territory
 * state in step. A client packs an ID, key and value into a command RPC. The server rate-limits
 * it, checks rights and distance against the published state and again against freshly loaded
 * files, saves the change, applies it and broadcasts. Broadcast rebuilds the online and admin
 * lists, records display names and publishes a base64 snapshot, which clients decode in
 * OnStateSynced. Harmony patches on ZNet require a version handshake before peer info is accepted,
 * and they clear per-connection state on disconnect and everything on shutdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Territory
{
    static class TerritoryNet
    {
        /// <summary>
        /// Minimum seconds between two accepted commands from one connection, so at most four per
        /// second.
        /// </summary>
        const float RequestInterval = .25f;
        /// <summary>
        /// Distance in world units around the totem within which a non-admin may edit; admins skip
        /// this check.
        /// </summary>
        internal const float MaxDistance = 8;
        /// <summary>
        /// Time of the last accepted command per connection; entries are dropped in Forget.
        /// </summary>
        static readonly Dictionary<ZRpc, float> LastRequest = new Dictionary<ZRpc, float>();
        /// <summary>
        /// Keyed by territory ID rather than by caller, so one terrain change starts the cooldown
        /// for everyone allowed to edit that land. Admin changes also record a time.
        /// </summary>
        static readonly Dictionary<string, float> LastTerrainChange = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Connections whose version handshake matched; Accept refuses the rest.
        /// </summary>
        static readonly HashSet<ZRpc> Verified = new HashSet<ZRpc>();
        const string CommandRPC = "RD_Territory_Command", NoticeRPC = "RD_Territory_Notice", HelloRPC = "RD_Territory_Version";

        /// <summary>
        /// On a server or host, the package is handled locally on the next frame with a null rpc,
        /// which Handle treats as the local identity with admin rights. Otherwise it goes to the
        /// server peer, and nothing happens when there is no connection. SetPos(0) rewinds the
        /// package so Handle reads it from the start.
        /// </summary>
        internal static void Request(string id, string key = "", string value = "")
        {
            var pkg = new ZPackage();
            pkg.Write(id); pkg.Write(key); pkg.Write(value); pkg.SetPos(0);
            if (IsServer) TerritoryPlugin.Instance.StartCoroutine(HandleNextFrame(pkg));
            else ZNet.instance?.GetServerPeer()?.m_rpc.Invoke(CommandRPC, pkg);
        }
        static IEnumerator HandleNextFrame(ZPackage pkg) { yield return null; Handle(null, pkg); }

        /// <summary>
        /// Handles a command from a remote peer; clients ignore it. The timestamp updates only when
        /// a request is accepted. For example, accepted at 10.0, rejected at 10.1, accepted again
        /// at 10.3.
        /// </summary>
        static void Command(ZRpc rpc, ZPackage pkg) {
            if (!IsServer) return;
            if (LastRequest.TryGetValue(rpc, out float last) && Time.realtimeSinceStartup - last < RequestInterval) { Reply(rpc, "$territory_err_wait"); return; }
            LastRequest[rpc] = Time.realtimeSinceStartup;
            Handle(rpc, pkg);
        }

        static bool Near(Vector3 position, Land land) => Vector3.Distance(position, TerritoryRuntime.TotemPosition(land)) <= MaxDistance;
        /// <summary>
        /// An owner needs a non-empty Owner equal to the caller, so nobody counts as the owner of
        /// an unowned land. OwnerID is admin-only. Terrain also needs ForceBiome with at least one
        /// owner biome configured, or CustomPaint. Any other key must be listed in
        /// Schema.OwnerFields.
        /// </summary>
        static bool Allowed(Land land, string caller, bool admin, string key) {
            bool owner = land.Owner.Length > 0 && land.Owner == caller;
            switch (key) {
                case "OwnerID": return admin;
                case "Terrain": return (admin || owner) && (land.On("ForceBiome") && Schema.OwnerBiomes.Length > 0 || land.On("CustomPaint"));
                default: return Schema.OwnerFields.Contains(key) && (admin || owner);
            }
        }

        /// <summary>
        /// Validates and applies one command. A null rpc means a local request. Every rejection is
        /// a TerritoryError whose key is sent back as the notice. Format errors map to the invalid
        /// notice and anything else to the save-failed notice.
        /// </summary>
        static void Handle(ZRpc rpc, ZPackage pkg) {
            try {
                var peer = rpc == null ? null : Peer(rpc);
                // A remote sender must be a known, ready peer; otherwise the request is dropped
                // without a reply.
                if (rpc != null && (peer == null || !peer.IsReady())) return;
                string caller = rpc == null ? Identity.Local : Identity.Normalize(rpc.GetSocket().GetHostName());
                bool admin = rpc == null || Admin(rpc);
                // Local requests get a zero position, which is harmless because they are always
                // admin and skip the distance check.
                Vector3 position = peer?.m_refPos ?? Vector3.zero;
                string id = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                // Length caps of 64, 64 and 256 characters bound what gets looked up and saved.
                if (id.Length > 64 || key.Length > 64 || value.Length > 256) throw new TerritoryError("$territory_err_invalid");
                Land land = TerritoryState.Get(id) ?? throw new TerritoryError("$territory_err_missing");
                if (!land.Enabled) throw new TerritoryError("$territory_err_disabled");
                if (!admin && !Near(position, land)) throw new TerritoryError("$territory_err_distance");
                // An empty key only checks existence, enablement and distance, and sends no reply
                // when these pass.
                if (key.Length == 0) return;
                if (!Allowed(land, caller, admin, key)) throw new TerritoryError("$territory_err_denied");

                // The files are reloaded, and every check is repeated against that copy, so the
                // edit applies to current disk content rather than to a published state that may
                // be stale.
                var latest = TerritoryFiles.Load(null);
                int index = latest.FindIndex(t => t.ID == id);
                if (index < 0) throw new TerritoryError("$territory_err_missing");
                land = latest[index];
                if (!land.Enabled) throw new TerritoryError("$territory_err_disabled");
                if (!Allowed(land, caller, admin, key)) throw new TerritoryError("$territory_err_denied");
                if (!admin && !Near(position, land)) throw new TerritoryError("$territory_err_distance");
                // Working copy of the ID-to-name map; it is saved alongside the change.
                var names = new Dictionary<string, string>(land.KnownNames, StringComparer.Ordinal);
                if (key == "OwnerID") { ChangeOwner(rpc, latest, index, value, names); return; }
                if (key == "Terrain") { ChangeTerrain(rpc, latest, index, value, admin); return; }

                string notice = "$territory_saved"; string[] noticeArgs = Array.Empty<string>();
                if (key == "Members") {
                    // Members values look like "add:<id>" or "remove:<id>". The split is at the
                    // first colon only, so the ID part may itself contain colons.
                    var parts = value.Split(new[] { ':' }, 2);
                    if (parts.Length != 2 || (parts[0] != "add" && parts[0] != "remove")) throw new TerritoryError("$territory_err_invalid");
                    string subject = ParseId(parts[1]);
                    if (subject == land.Owner) throw new TerritoryError("$territory_err_owner");
                    var reconciled = new HashSet<string>(land.Members, StringComparer.Ordinal);
                    if (parts[0] == "add") {
                        if (reconciled.Contains(subject)) throw new TerritoryError("$territory_err_already");
                        // The limit is checked before adding. For example, MaxMembers 3 with three
                        // members already present is rejected.
                        if (reconciled.Count >= land.Number("MaxMembers")) throw new TerritoryError("$territory_err_full");
                        // Only an online player can be added, which also supplies the name to
                        // record.
                        if (!TerritoryState.Online.TryGetValue(subject, out string adding)) throw new TerritoryError("$territory_err_offline");
                        reconciled.Add(subject); names[subject] = adding; notice = "$territory_member_added"; noticeArgs = new[] { Land.CleanName(adding) };
                    }
                    else {
                        if (!reconciled.Remove(subject)) throw new TerritoryError("$territory_err_notmember");
                        // The notice names the removed player by online name, then by remembered
                        // name, and falls back to the raw ID.
                        noticeArgs = new[] { TerritoryState.Online.TryGetValue(subject, out string removedOnline) ? Land.CleanName(removedOnline) : (names.TryGetValue(subject, out string removedKnown) ? removedKnown : subject) };
                        names.Remove(subject); notice = "$territory_member_removed";
                    }
                    // Membership is stored as an ordinal-sorted, comma-separated list, for example
                    // {"b","a"} becomes "a, b".
                    value = string.Join(", ", reconciled.OrderBy(s => s, StringComparer.Ordinal));
                }
                else if (key == "Name") { value = value.Trim(); if (!Land.ValidName(value)) throw new TerritoryError("$territory_err_name"); }
                else if (value != "true" && value != "false") throw new TerritoryError("$territory_err_invalid");

                // An owner who edits their own land also refreshes their own remembered name.
                if (land.Owner.Length > 0 && caller == land.Owner && TerritoryState.Online.TryGetValue(caller, out string selfName)) names[caller] = selfName;
                var updated = land.With(key, value).With("KnownNames", Land.FormatNames(names));
                // Only the listed fields are passed to Save; the in-memory list is then patched,
                // applied and broadcast.
                TerritoryFiles.Save(updated, key, "KnownNames");
                latest[index] = updated; TerritoryState.Apply(latest); Broadcast(); Reply(rpc, notice, noticeArgs);
            }
            catch (TerritoryError error) { TerritoryPlugin.Log.LogWarning("Territory operation rejected: " + error.Key); Reply(rpc, error.Key, error.Args); }
            catch (FormatException error) { TerritoryPlugin.Log.LogWarning("Territory operation rejected: " + error.Message); Reply(rpc, "$territory_err_invalid"); }
            catch (Exception error) { TerritoryPlugin.Log.LogError("Territory operation failed: " + error); Reply(rpc, "$territory_err_save"); }
        }

        /// <summary>
        /// Accepts "set:&lt;id&gt;" to give the land to an online player or "clear" to remove the
        /// owner. The new owner is taken out of the member list. On clear the owner is empty, so
        /// the filter drops only empty member entries.
        /// </summary>
        static void ChangeOwner(ZRpc rpc, List<Land> latest, int index, string value, Dictionary<string, string> names) {
            var land = latest[index]; string owner = "", text; string[] textArgs = Array.Empty<string>();
            if (value.StartsWith("set:", StringComparison.Ordinal)) {
                owner = ParseId(value.Substring(4));
                if (owner == land.Owner) throw new TerritoryError("$territory_err_owner_same");
                if (!TerritoryState.Online.TryGetValue(owner, out string onlineName)) throw new TerritoryError("$territory_err_offline");
                names[owner] = onlineName; text = "$territory_owner_set"; textArgs = new[] { Land.CleanName(onlineName) };
            }
            else if (value == "clear") {
                // Clearing a land that has no owner is treated as invalid input.
                if (land.Owner.Length == 0) throw new TerritoryError("$territory_err_invalid");
                text = "$territory_owner_cleared";
            }
            else throw new TerritoryError("$territory_err_invalid");
            var members = string.Join(", ", land.Members.Where(m => m != owner).OrderBy(s => s, StringComparer.Ordinal));
            var updated = land.With("OwnerID", owner).With("Members", members).With("KnownNames", Land.FormatNames(names));
            TerritoryFiles.Save(updated, "OwnerID", "Members", "KnownNames"); latest[index] = updated; TerritoryState.Apply(latest); Broadcast(); Reply(rpc, text, textArgs);
        }

        /// <summary>
        /// The value is "&lt;Biome&gt;:&lt;paint&gt;". Keeping the current biome means a paint-only
        /// change, which must actually change the paint. A new biome needs ForceBiome and a biome
        /// from Schema.OwnerBiomes. A new paint needs CustomPaint and a paint from
        /// Schema.GroundPaints.
        /// </summary>
        static void ChangeTerrain(ZRpc rpc, List<Land> latest, int index, string value, bool admin) {
            var land = latest[index]; var parts = value.Split(':');
            if (parts.Length != 2 || !Enum.TryParse(parts[0], out Heightmap.Biome biome)) throw new TerritoryError("$territory_err_invalid");
            string paint = parts[1]; bool paintingOnly = biome == land.Biome; bool paintChanged = paint != land.Values["GroundPaint"];
            if (paintingOnly && !paintChanged) throw new TerritoryError("$territory_err_invalid");
            if (!paintingOnly && (!land.On("ForceBiome") || !Schema.OwnerBiomes.Contains(biome))) throw new TerritoryError("$territory_err_denied");
            if (paintChanged && (!land.On("CustomPaint") || !Schema.GroundPaints.Contains(paint))) throw new TerritoryError("$territory_err_denied");
            // The cooldown setting is in minutes and negative values become zero. For example, 5
            // becomes 300 seconds.
            float now = Time.realtimeSinceStartup, cooldown = Mathf.Max(0, TerritoryPlugin.OwnerTerrainCooldown.Value) * 60;
            if (!admin && LastTerrainChange.TryGetValue(land.ID, out float previous) && now - previous < cooldown) {
                // Rounded up to whole seconds and sent as minutes and zero-padded seconds. For
                // example, 200 seconds left gives "3" and "20".
                int remaining = Mathf.CeilToInt(cooldown - (now - previous));
                throw new TerritoryError("$territory_err_cooldown", (remaining / 60).ToString(), (remaining % 60).ToString("00"));
            }
            var updated = land.With("Biome", biome.ToString()).With("GroundPaint", paint);
            // The cooldown time is recorded only after Save returns, so a failed save does not
            // start it.
            TerritoryFiles.Save(updated, "Biome", "GroundPaint"); latest[index] = updated; LastTerrainChange[land.ID] = now; TerritoryState.Apply(latest); Broadcast();
            Reply(rpc, TerritoryPlugin.LiveTerrainRefresh.Value ? "$territory_terrain_saved" : "$territory_terrain_saved_reload");
        }

        /// <summary>
        /// Normalizes a player ID, turning format errors and empty results into the invalid-input
        /// notice.
        /// </summary>
        static string ParseId(string raw) {
            string id;
            try { id = Identity.Normalize(raw); } catch (FormatException) { throw new TerritoryError("$territory_err_invalid"); }
            if (id.Length == 0) throw new TerritoryError("$territory_err_invalid");
            return id;
        }
        /// <summary>
        /// Local callers get the notice directly. Remote callers get the key, argument count and
        /// arguments in the order ReceiveNotice reads them.
        /// </summary>
        static void Reply(ZRpc rpc, string key, params string[] args) {
            if (rpc == null) TerritoryMenu.Notice(key, args);
            else { var pkg = new ZPackage(); pkg.Write(key); pkg.Write(args.Length); foreach (var a in args) pkg.Write(a); rpc.Invoke(NoticeRPC, pkg); }
        }

        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>
        /// Loads territories from disk, logs skipped entries and publishes them. Any exception
        /// keeps the current territories.
        /// </summary>
        internal static void Reload() {
            try {
                // On the server, having a local player means a host, which is treated as admin.
                TerritoryState.LocalAdmin = Player.m_localPlayer != null;
                var loaded = TerritoryFiles.Load(null);
                foreach (string error in TerritoryFiles.Skipped) TerritoryPlugin.Log.LogError(error);
                // Keep the already-published state when the disk content is identical
                // (avoids a needless network broadcast on save/dev reload).
                if (TerritoryState.SignatureOf(loaded) == TerritoryState.Signature && TerritoryState.Lands.Count > 0) return;
                TerritoryState.Apply(loaded); Broadcast();
                TerritoryPlugin.Log.LogInfo("Territories loaded: " + loaded.Count + ".");
            }
            catch (Exception error) { TerritoryPlugin.Log.LogError("CFG reload rejected; existing territories kept. " + error.Message); }
        }

        /// <summary>
        /// The server registers the command and version handlers. A client registers the notice
        /// handler and immediately sends its version.
        /// </summary>
        internal static void Register(ZNetPeer peer) {
            if (IsServer) {
                peer.m_rpc.Register<ZPackage>(CommandRPC, Command);
                peer.m_rpc.Register<string>(HelloRPC, (rpc, version) => {
                    // Only a peer that sent exactly this version is marked verified; Accept refuses
                    // every peer that was not.
                    if (version == TerritoryPlugin.Version) Verified.Add(rpc);
                    else { TerritoryPlugin.Log.LogWarning("Peer rejected: Territory " + TerritoryPlugin.Version + " is required."); rpc.Invoke("Error", 3); }
                });
            }
            else {
                peer.m_rpc.Register<ZPackage>(NoticeRPC, ReceiveNotice);
                peer.m_rpc.Invoke(HelloRPC, TerritoryPlugin.Version);
            }
        }

        /// <summary>
        /// Clients always accept. The server refuses any connection not yet marked verified by its
        /// version message, sends error 3, and returns false so the Harmony prefix skips ZNet's
        /// peer-info handling.
        /// </summary>
        internal static bool Accept(ZRpc rpc) {
            if (!IsServer || Verified.Contains(rpc)) return true;
            TerritoryPlugin.Log.LogWarning("Peer rejected: Territory " + TerritoryPlugin.Version + " is missing or mismatched.");
            rpc.Invoke("Error", 3); return false;
        }
        /// <summary>
        /// Drops per-connection entries so a closed connection leaves nothing in the rate-limit or
        /// verified sets.
        /// </summary>
        internal static void Forget(ZNetPeer peer) { LastRequest.Remove(peer.m_rpc); Verified.Remove(peer.m_rpc); }
        static bool Admin(ZRpc rpc) => ZNet.instance.IsAdmin(rpc.GetSocket().GetHostName());
        internal static ZNetPeer Peer(ZRpc rpc) => ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
        /// <summary>
        /// True only on a client, and only for an rpc that belongs to one of its known peers.
        /// </summary>
        static bool FromServer(ZRpc rpc) => ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetPeers().Any(p => p.m_rpc == rpc);

        /// <summary>
        /// Server only. Rebuilds the online and admin maps from ready peers and adds a host's local
        /// player as admin. Then it records names, publishes the snapshot and refreshes the menu.
        /// </summary>
        internal static void Broadcast() {
            if (!IsServer) return;
            TerritoryState.Online.Clear(); TerritoryState.Admins.Clear();
            foreach (var peer in ZNet.instance.GetPeers().Where(p => p.IsReady())) {
                string id = Identity.Normalize(peer.m_socket.GetHostName());
                TerritoryState.Online[id] = peer.m_playerName;
                if (Admin(peer.m_rpc)) TerritoryState.Admins.Add(id);
            }
            if (Player.m_localPlayer != null) { TerritoryState.Online[Identity.Local] = Player.m_localPlayer.GetPlayerName(); TerritoryState.Admins.Add(Identity.Local); }
            RememberNames(); Publish(); TerritoryMenu.Refresh(false);
        }
        /// <summary>
        /// Snapshot layout is version, land count, each land, player count, then ID, name and admin
        /// flag per player. OnStateSynced reads the same order.
        /// </summary>
        static void Publish() {
            if (TerritoryPlugin.StateSync == null) return;
            var pkg = new ZPackage(); pkg.Write(TerritoryPlugin.Version); pkg.Write(TerritoryState.Lands.Count);
            foreach (var land in TerritoryState.Lands) land.Write(pkg);
            pkg.Write(TerritoryState.Online.Count);
            foreach (var player in TerritoryState.Online) { pkg.Write(player.Key); pkg.Write(player.Value); pkg.Write(TerritoryState.Admins.Contains(player.Key)); }
            TerritoryPlugin.StateSync.AssignLocalValue(Convert.ToBase64String(pkg.GetArray()));
        }

        /// <summary>
        /// The first pass over published lands finds those where an online owner or member has a
        /// non-empty cleaned name that is missing or different. Only those lands are reloaded from
        /// disk and saved, and only when the encoded map actually changes. Names are added or
        /// overwritten, never removed.
        /// </summary>
        static void RememberNames() {
            // Server-only. Short-lived peers while loading must never erase a name.
            var changedIds = TerritoryState.Lands.Where(land => new[] { land.Owner }.Concat(land.Members).Any(id => {
                return id.Length > 0 && TerritoryState.Online.TryGetValue(id, out string name) && Land.CleanName(name).Length > 0 && (!land.KnownNames.TryGetValue(id, out string known) || known != Land.CleanName(name));
            })).Select(land => land.ID).ToList();
            if (changedIds.Count == 0) return;
            try {
                var latest = TerritoryFiles.Load(null); bool changed = false;
                for (int i = 0; i < latest.Count; i++) {
                    if (!changedIds.Contains(latest[i].ID)) continue;
                    var names = new Dictionary<string, string>(latest[i].KnownNames, StringComparer.Ordinal);
                    foreach (string id in new[] { latest[i].Owner }.Concat(latest[i].Members))
                        if (id.Length > 0 && TerritoryState.Online.TryGetValue(id, out string name) && Land.CleanName(name).Length > 0) names[id] = Land.CleanName(name);
                    string encoded = Land.FormatNames(names);
                    if (encoded == latest[i].Values["KnownNames"]) continue;
                    latest[i] = latest[i].With("KnownNames", encoded); TerritoryFiles.Save(latest[i], "KnownNames"); changed = true;
                }
                if (changed) TerritoryState.Apply(latest);
            }
            catch (Exception error) {
                // The join/refresh flow must survive a malformed or locked CFG file.
                TerritoryPlugin.Log.LogWarning("Territory player names not recorded: " + error.Message);
            }
        }

        /// <summary>
        /// Clients only. The snapshot is parsed into local collections and validated for version,
        /// territory count, duplicate IDs and a player count of at most 512. Only then does it
        /// replace the online, admin and territory state.
        /// </summary>
        internal static void OnStateSynced() {
            string value = TerritoryPlugin.StateSync?.Value ?? "";
            if (IsServer || value.Length == 0) return;
            try {
                var pkg = new ZPackage(Convert.FromBase64String(value));
                if (pkg.ReadString() != TerritoryPlugin.Version) throw new FormatException("Server/client Territory versions differ.");
                int count = pkg.ReadInt(); if (count < 0 || count > Schema.MaxTerritories) throw new FormatException("Invalid territory count.");
                var received = new List<Land>(); for (int i = 0; i < count; i++) received.Add(Land.Read(pkg));
                if (received.Select(l => l.ID).Distinct(StringComparer.Ordinal).Count() != received.Count) throw new FormatException("Duplicate territory ID.");
                count = pkg.ReadInt(); if (count < 0 || count > 512) throw new FormatException("Invalid player count.");
                var online = new Dictionary<string, string>(StringComparer.Ordinal); var admins = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < count; i++) { string id = Identity.Normalize(pkg.ReadString()); string name = pkg.ReadString(); online[id] = name; if (pkg.ReadBool()) admins.Add(id); }
                TerritoryState.Online.Clear(); foreach (var player in online) TerritoryState.Online.Add(player.Key, player.Value);
                TerritoryState.Admins.Clear(); foreach (string id in admins) TerritoryState.Admins.Add(id);
                // The local player is admin only when the server flagged their ID as admin.
                TerritoryState.LocalAdmin = Identity.Local.Length > 0 && admins.Contains(Identity.Local);
                if (!TerritoryState.Synced) TerritoryPlugin.Log.LogInfo("Territory state received: " + received.Count + " territories.");
                TerritoryState.Synced = true; TerritoryState.Apply(received);
            }
            catch (Exception error) {
                // Keep the previous state rather than half-applying a malformed snapshot.
                TerritoryPlugin.Log.LogError("Server territory snapshot rejected: " + error.Message);
                TerritoryMenu.Notice("$territory_err_sync");
            }
        }

        /// <summary>
        /// Accepts notices only from the server connection. It ignores keys without the
        /// "$territory_" prefix, keys over 64 characters and more than four arguments. It cleans
        /// each argument before showing it.
        /// </summary>
        static void ReceiveNotice(ZRpc rpc, ZPackage pkg) {
            if (!FromServer(rpc)) return;
            try {
                string key = pkg.ReadString(); int count = pkg.ReadInt();
                if (!key.StartsWith("$territory_", StringComparison.Ordinal) || key.Length > 64 || count < 0 || count > 4) return;
                string[] args = new string[count]; for (int i = 0; i < count; i++) args[i] = Land.CleanName(pkg.ReadString());
                TerritoryMenu.Notice(key, args);
            }
            catch (Exception error) { TerritoryPlugin.Log.LogWarning("Territory notice rejected: " + error.Message); }
        }

        /// <summary>
        /// Clears every per-session table so a new session starts without old timestamps or
        /// verifications.
        /// </summary>
        internal static void Reset() {
            LastRequest.Clear();
            LastTerrainChange.Clear();
            Verified.Clear();
            SupportCache.Clear();
            TerritoryState.Reset();
        }

    }

    /// <summary>
    /// When a server starts, the file watch begins and the territories are loaded and published.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    static class ZNet_Awake_Server { static void Postfix() { if (!TerritoryNet.IsServer) return; TerritoryPlugin.Instance.Watch(); TerritoryNet.Reload(); } }
    /// <summary>
    /// Every new connection gets the handlers for its side registered.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    static class ZNet_OnNewConnection_Register { static void Postfix(ZNetPeer peer) => TerritoryNet.Register(peer); }
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    static class ZNet_RPC_PeerInfo_Verify {
        /// <summary>
        /// Returning false here stops ZNet from processing peer info for unverified connections.
        /// </summary>
        static bool Prefix(ZRpc rpc) => TerritoryNet.Accept(rpc);
        /// <summary>
        /// Once the joining peer is ready, all clients receive the updated online list.
        /// </summary>
        static void Postfix(ZRpc rpc) { if (TerritoryNet.IsServer && TerritoryNet.Peer(rpc)?.IsReady() == true) TerritoryNet.Broadcast(); }
    }
    [HarmonyPatch(typeof(ZNet), "Disconnect", typeof(ZNetPeer))]
    static class ZNet_Disconnect_Forget {
        /// <summary>
        /// Runs before ZNet disconnects, while the peer's rpc is still available to use as a key.
        /// </summary>
        static void Prefix(ZNetPeer peer) => TerritoryNet.Forget(peer);
        /// <summary>
        /// Publishes the shrunken online list after the peer is gone.
        /// </summary>
        static void Postfix() { if (TerritoryNet.IsServer) TerritoryNet.Broadcast(); }
    }
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    static class ZNet_Shutdown_Reset {
        /// <summary>
        /// Stops watching, tears down runtime, menu and network state in that order when the
        /// session ends.
        /// </summary>
        static void Prefix() { TerritoryPlugin.Instance.Unwatch(); TerritoryRuntime.Reset(); TerritoryMenu.Close(); TerritoryNet.Reset(); }
    }
}
