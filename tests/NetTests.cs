/*
 * Covers how territory state travels: the server packs lands and online players into a base64
 * ZPackage in TerritoryPlugin.StateSync, and a client applying it either replaces its
 * TerritoryState whole or, on any malformed part, keeps the old state and shows a rejection. Other
 * tests cover the version handshake a peer needs before it is ready, server notices, saving known
 * names into files, and teardown on shutdown and on plugin destruction.
 */
using Territory;
using UnityEngine;
using Xunit;

namespace Tests;

public class NetTests
{
    static string Snap => TerritoryPlugin.StateSync.Value;
    /// <summary>
    /// Quiet sets it to null so that an absent message can be asserted.
    /// </summary>
    static string Msg => MessageHud.instance.m_lastMessage;

    /// The players of a snapshot as "id=name" (+ "*" for an admin), sorted, after its land count.
    static string Decode(string value)
    {
        // Snapshot layout: version, land count, each land as Land.Read reads it, then the player
        // count and, per player, ID, name and admin flag.
        var p = new ZPackage(Convert.FromBase64String(value));
        Assert.Equal("1.0.3", p.ReadString());
        int lands = p.ReadInt(); for (int i = 0; i < lands; i++) Land.Read(p);
        var players = new List<string>();
        for (int i = p.ReadInt(); i > 0; i--) players.Add(p.ReadString() + "=" + p.ReadString() + (p.ReadBool() ? "*" : ""));
        // For example, one land with admin host H and player O online gives 1:H=Host*,O=Other;
        // ordinal sorting hides join order.
        return lands + ":" + string.Join(",", players.OrderBy(s => s, StringComparer.Ordinal));
    }

    static string Pack(Action<ZPackage> write) { var p = new ZPackage(); write(p); return Convert.ToBase64String(p.GetArray()); }

    /// <summary>
    /// Each land ID is followed by its values sorted by key, so client and server lands compare as
    /// one string.
    /// </summary>
    static string Lands => string.Join("|", TerritoryState.Lands.Select(l => l.ID + string.Join(",", l.Values.OrderBy(v => v.Key))));

    static ZPackage Notice(string key, params string[] args) { var p = new ZPackage(); p.Write(key); p.Write(args.Length); foreach (var a in args) p.Write(a); return p; }

    /// <summary>
    /// Advances 1.1 s of engine time, then clears the last message, so Msg shows only what the next
    /// step produces.
    /// </summary>
    static void Quiet() { Engine.Run(1.1f); MessageHud.instance.m_lastMessage = null; }

    static string Sent((string method, object[] args) call) => call.method + ":" + string.Join(",", call.args);

    static string Owned => Host.Cfg("a", $"OwnerID = {Host.GuestId}; Members = {Host.OtherId}");

    [Fact]
    public void ServerPublishesOnEveryChange()
    {
        Host.Files(("a", Owned));
        // Without a local player the snapshot has one land and no players; the host appears, as
        // admin, once its player is set local.
        Host.Start(player: false);
        Assert.Equal("1:", Decode(Snap));
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_name = "Host"; Host.Player = player; player.SetLocalPlayer();
        Assert.Equal($"1:{Host.HostId}=Host*", Decode(Snap));
        // The name is published verbatim, spaces and comma included, but saved trimmed and without
        // the comma in KnownNames, which holds only the owner and the member.
        var guest = Host.Join(Host.GuestId, " Gu,est ", admin: true);
        Host.Join(Host.OtherId, "Other");
        Assert.Equal($"1:{Host.HostId}=Host*,{Host.GuestId}= Gu,est *,{Host.OtherId}=Other", Decode(Snap));
        Assert.Contains($"KnownNames = {Host.GuestId}:Guest, {Host.OtherId}:Other", Host.Read("a"));
        ZNet.instance.Disconnect(guest);
        Assert.Equal($"1:{Host.HostId}=Host*,{Host.OtherId}=Other", Decode(Snap));
        // The new file at x 300 reaches the snapshot only after the watcher reloads, hence the
        // polling.
        File.WriteAllText(Path.Combine(Host.Folder, "b.cfg"), Host.Cfg("b", x: 300));
        Host.Wait(() => Decode(Snap).StartsWith("2:"));
        Assert.Equal($"2:{Host.HostId}=Host*,{Host.OtherId}=Other", Decode(Snap));
    }

    [Fact]
    public void NamesAreSavedOnlyWhenTheyChange()
    {
        Host.Files(("a", Host.Cfg("a", $"OwnerID = {Host.GuestId}; Members = {Host.OtherId}; KnownNames = {Host.GuestId}:Guest, {Host.OtherId}:Old")));
        Host.Start();
        // Pinning the write time lets any save be seen as a changed time.
        string path = Path.Combine(Host.Folder, "a.cfg"); var stamp = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, stamp);
        Host.Join(Host.GuestId, "Guest");
        // A blank name keeps the stored Old, and Stranger is neither owner nor member, so the file
        // stays untouched.
        Host.Join(Host.OtherId, "  ");
        Host.Join("Steam_76561198000000009", "Stranger");
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(path));
        // Peer 1 is Other, who joined second; rejoining as New updates both the file and the
        // loaded Values.
        ZNet.instance.Disconnect(ZNet.instance.GetPeers()[1]);
        Host.Join(Host.OtherId, "New");
        Assert.Contains($"KnownNames = {Host.GuestId}:Guest, {Host.OtherId}:New\n", Host.Read("a"));
        Assert.Equal($"{Host.GuestId}:Guest, {Host.OtherId}:New", TerritoryState.Get("a").Values["KnownNames"]);
    }

    [Fact]
    public void ClientHoldsTheServersSnapshot()
    {
        Host.Files(("a", Owned), ("b", Host.Cfg("b", "NoBuild = true", x: 200)));
        Host.Start();
        Host.Join(Host.GuestId, "Guest"); Host.Join(Host.OtherId, "Other", admin: true);
        // Server state is captured before the world restarts as a client, to compare with what the
        // snapshot rebuilds.
        string snap = Snap, lands = Lands;
        var online = TerritoryState.Online.OrderBy(p => p.Key).ToList(); var admins = TerritoryState.Admins.Order().ToList();
        try
        {
            // The client is Other, who joined as admin, so LocalAdmin follows the snapshot's admin
            // flags.
            Host.Local(Host.OtherId);
            Host.Start(server: false);
            Assert.Empty(TerritoryState.Lands);
            TerritoryPlugin.StateSync.Value = snap;
            Assert.Equal(lands, Lands);
            Assert.Equal(online, TerritoryState.Online.OrderBy(p => p.Key).ToList());
            Assert.Equal(admins, TerritoryState.Admins.Order().ToList());
            Assert.True(TerritoryState.LocalAdmin);
            Assert.True(TerritoryState.Get("b").On("NoBuild"));
            // The same snapshot applied for the non-admin guest turns LocalAdmin off.
            Host.Local(Host.GuestId);
            TerritoryPlugin.StateSync.Value = snap;
            Assert.False(TerritoryState.LocalAdmin);
        }
        finally { Host.Local(Host.HostId); }
    }

    [Fact]
    public void ClientRejectsAMalformedSnapshotWhole()
    {
        Host.Files(("a", Owned));
        Host.Start();
        Host.Join(Host.GuestId, "Guest");
        string good = Snap; var land = TerritoryState.Get("a");
        Host.Start(server: false);
        TerritoryPlugin.StateSync.Value = good;
        // This is the baseline from the good snapshot, with guest and host online and the host as
        // admin.
        string signature = TerritoryState.Signature;
        void Player(ZPackage p, string id) { p.Write(1); p.Write(id); p.Write("X"); p.Write(true); }
        // Each forged snapshot breaks one rule: an older version, a negative land count, 513
        // lands, a duplicated land, Coordinates with three parts, 513 players, an invalid player
        // ID, a player count of 2 with no entries, and text that is not base64.
        var bad = new[]
        {
            Pack(p => { p.Write("1.0.2"); p.Write(0); p.Write(0); }),
            Pack(p => { p.Write("1.0.3"); p.Write(-1); }),
            Pack(p => { p.Write("1.0.3"); p.Write(513); }),
            Pack(p => { p.Write("1.0.3"); p.Write(2); land.Write(p); land.Write(p); p.Write(0); }),
            Pack(p => { p.Write("1.0.3"); p.Write(1); p.Write("x"); p.Write(1); p.Write("Coordinates"); p.Write("1, 2, 3"); p.Write(0); }),
            Pack(p => { p.Write("1.0.3"); p.Write(0); p.Write(513); }),
            Pack(p => { p.Write("1.0.3"); p.Write(0); Player(p, "not an id"); }),
            Pack(p => { p.Write("1.0.3"); p.Write(0); p.Write(2); }),
            "not base64!",
        };
        foreach (string value in bad)
        {
            Quiet();
            // Nothing is applied partly: lands, online players and LocalAdmin stay as the good
            // snapshot left them.
            TerritoryPlugin.StateSync.Value = value;
            Assert.Equal("The territory data from the server was rejected.", Msg);
            Assert.Equal(signature, TerritoryState.Signature);
            Assert.Equal(["Guest", "Host"], TerritoryState.Online.Values.Order());
            Assert.True(TerritoryState.LocalAdmin);
        }
    }

    [Fact]
    public void HandshakeRegistersAndVerifiesPeers()
    {
        Host.Start();
        var peer = Host.Join(Host.GuestId, "Guest");
        // On the server a joined peer is ready and nothing was sent to it.
        Assert.True(peer.IsReady());
        Assert.Empty(peer.m_rpc.m_sent);
        Host.Start(server: false);
        var server = new ZNetPeer("Steam_76561198000000009", "Server");
        ZNet.instance.OnNewConnection(server);
        // As a client, the connection at once sends exactly one call, the version.
        Assert.Equal("RD_Territory_Version:1.0.3", Sent(Assert.Single(server.m_rpc.m_sent)));
        Assert.True(server.m_rpc.Deliver("RD_Territory_Notice", Notice("$territory_saved")));
        Assert.True(server.m_rpc.Deliver("PeerInfo", new ZPackage()));
        Assert.True(server.IsReady());
    }

    [Fact]
    public void ServerRefusesUnverifiedAndForgetsDisconnectedPeers()
    {
        Host.Start();
        var old = new ZNetPeer(Host.GuestId, "Old"); var silent = new ZNetPeer(Host.OtherId, "Silent");
        ZNet.instance.OnNewConnection(old); ZNet.instance.OnNewConnection(silent);
        // old sends a mismatching version and silent sends none; both get Error with argument 3
        // and never become ready.
        old.m_rpc.Deliver("RD_Territory_Version", "1.0.2");
        old.m_rpc.Deliver("PeerInfo", new ZPackage()); silent.m_rpc.Deliver("PeerInfo", new ZPackage());
        Assert.False(old.IsReady() || silent.IsReady());
        Assert.Equal("Error:3", Sent(old.m_rpc.m_sent.Last()));
        Assert.Equal("Error:3", Sent(Assert.Single(silent.m_rpc.m_sent)));
        var gone = Host.Join("Steam_76561198000000009", "Gone");
        Assert.Contains("Gone", Decode(Snap));
        // Disconnecting also forgets that the peer passed the version check, so reconnecting
        // without resending it is refused.
        ZNet.instance.Disconnect(gone);
        Assert.DoesNotContain("Gone", Decode(Snap));
        gone.m_ready = false;
        ZNet.instance.OnNewConnection(gone);
        gone.m_rpc.Deliver("PeerInfo", new ZPackage());
        Assert.False(gone.IsReady());
        Assert.Equal("Error:3", Sent(gone.m_rpc.m_sent.Last()));
    }

    [Fact]
    public void ClientShowsOnlyCleanTerritoryNoticesFromItsServer()
    {
        Host.Start(server: false);
        var server = new ZNetPeer("Steam_76561198000000009", "Server");
        ZNet.instance.OnNewConnection(server);
        Quiet();
        // Markup is stripped from arguments: <b>Bob</b> arrives as bBob/b.
        server.m_rpc.Deliver("RD_Territory_Notice", Notice("$territory_member_added", "<b>Bob</b>"));
        Assert.Equal(TerritoryText.L("$territory_member_added", "bBob/b"), Msg);
        // These are ignored: a key without the $territory_ prefix, five arguments, and an overlong
        // key.
        foreach (var pkg in new[] { Notice("$other_key"), Notice("$territory_saved", "1", "2", "3", "4", "5"), Notice("$territory_" + new string('x', 60)) })
        {
            Quiet();
            server.m_rpc.Deliver("RD_Territory_Notice", pkg);
            Assert.Null(Msg);
        }
        // Once the peer is disconnected, even a valid notice from it is not shown.
        ZNet.instance.Disconnect(server);
        Quiet();
        server.m_rpc.Deliver("RD_Territory_Notice", Notice("$territory_saved"));
        Assert.Null(Msg);
    }

    [Fact]
    public void ShutdownClearsEverythingAndDestroyUnpatches()
    {
        Host.Files(("a", Host.Cfg("a")));
        // The host starts 3 m from the origin beside the only totem, so interacting opens its
        // menu.
        Host.Start(at: new Vector3(0, 0, 3));
        Host.Join(Host.GuestId, "Guest");
        var totem = Resources.FindObjectsOfTypeAll<TerritoryTotem>().Single();
        Assert.True(Host.Player.Interact(totem.gameObject, false, false));
        Assert.True(TerritoryMenu.IsOpen);
        ZNet.instance.Shutdown();
        Assert.False(TerritoryMenu.IsOpen);
        Assert.Empty(Resources.FindObjectsOfTypeAll<TerritoryRuntime>());
        Assert.Empty(TerritoryState.Lands); Assert.Empty(TerritoryState.Online); Assert.False(TerritoryState.LocalAdmin);
        // No load happens in 1.6 s of frames after shutdown, so the folder watcher has stopped.
        File.WriteAllText(Path.Combine(Host.Folder, "b.cfg"), Host.Cfg("b", x: 300));
        var until = DateTime.UtcNow.AddSeconds(1.6);
        while (DateTime.UtcNow < until) { Engine.RunFrame(); Thread.Sleep(50); }
        Assert.Empty(TerritoryState.Lands);
        try
        {
            // Destroying the plugin must remove every Harmony patch owned by its GUID.
            UnityEngine.Object.Destroy(Host.Plugin.gameObject);
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(TerritoryPlugin.GUID));
        }
        finally
        {
            // A new plugin is created for later tests; the next start loads a and the b written
            // above.
            Host.Plugin = new GameObject("BepInEx_Manager").AddComponent<TerritoryPlugin>();
            Engine.RunFrame();
        }
        Host.Start();
        Assert.Equal(2, TerritoryState.Lands.Count);
    }
}
