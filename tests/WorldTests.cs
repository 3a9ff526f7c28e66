/*
 * Tests for player-facing territory behaviour: the entry banner and minimap name, push-away, totem
 * placement and interaction, the admin and owner menus with their RPC traffic, menu input
 * handling, and world-map painting. Tests either run as the host (Host.Files then Host.Start) or
 * as a client through Client. A client installs a published snapshot and connects a server peer
 * whose sent RPCs can be read and whose replies can be delivered. Dispose restores the local host
 * identity, the BiomeLock state and ShowOnMap after every test.
 */
using Territory;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class WorldTests : IDisposable
{
    public void Dispose()
    {
        Host.Local(Host.HostId);
        BiomeLockAPI.API.IsLoaded = false;
        BiomeLockAPI.API.LockedBiomes.Clear();
        // The map test switches ShowOnMap off, so it is switched back on here.
        if (!TerritoryPlugin.ShowOnMap.Value) TerritoryPlugin.ShowOnMap.Value = true;
    }

    static readonly Vector3 Center = new(0, 36, 0);
    /// <summary>
    /// A guest-owned territory with all three terrain overrides. The owner-menu test swaps the
    /// owner id to simulate losing ownership.
    /// </summary>
    static readonly string Owned = "OwnerID = " + Host.GuestId + "; ForceGroundHeight = true; ForceBiome = true; CustomPaint = true";

    /// The state a listen server publishes for these files.
    static string Snapshot(params (string, string)[] files) => Host.Snapshot(files);

    /// A client whose local user is id, connected to a server peer, that has received the snapshot.
    static ZNetPeer Client(string id, Vector3 at, string snapshot)
    {
        Host.Client(id, snapshot, at);
        var server = new ZNetPeer("server");
        ZNet.instance.OnNewConnection(server);
        // A short run lets the new connection and snapshot settle before the test acts.
        Engine.Run(0.1f);
        return server;
    }

    static string Hud() => MessageHud.instance.m_lastMessage;
    static GameObject Menu() => Resources.FindObjectsOfTypeAll<TerritoryMenuHost>().FirstOrDefault()?.gameObject;
    static string Texts(GameObject root) => string.Join("|", root.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    static Button[] Buttons() => Menu().GetComponentsInChildren<Button>();
    static Button Button(string name) => Buttons().First(b => b.name == name);
    static void Click(string name) { Button(name).onClick.Invoke(); Engine.Run(0.1f); }
    static TerritoryTotem Totem(string id) => Resources.FindObjectsOfTypeAll<TerritoryTotem>().FirstOrDefault(t => t.ID == id);
    static void Use(string id) => Host.Player.Interact(Totem(id).gameObject, false, false);
    /// <summary>
    /// Counts entry banner objects under the HUD. Re-entry tests use it to show that no second
    /// banner appears.
    /// </summary>
    static int Banners() => MessageHud.instance.GetComponentsInChildren<Transform>().Count(t => t.name == "Territory Entry");

    [Fact]
    public void PresenceShowsBannerAndMapNameAndSkipsBannerWithin3s()
    {
        Host.Files(("a", Host.Cfg("a")));
        Engine.Run(2.1f);
        Host.Start(at: Center);
        Assert.Equal("a", TerritoryRuntime.Current?.ID);
        Assert.Equal(1, Banners());
        var title = Utils.FindChild(MessageHud.instance.transform, "Title", Utils.IterativeSearchType.BreadthFirst).GetComponent<TMP_Text>();
        Assert.Equal("a", title.text);
        TMP_Text name = Minimap.instance.m_mapImageSmall.transform.Find("Territory Name").GetComponent<TMP_Text>();
        Assert.True(name.gameObject.activeSelf);
        Assert.Equal("a", name.text);
        Host.Walk(new Vector3(100, 36, 0));
        // Leaving at x 100 clears the current territory and hides the minimap name.
        Assert.Null(TerritoryRuntime.Current);
        Assert.False(name.gameObject.activeSelf);
        Host.Walk(Center);
        Assert.Equal("a", TerritoryRuntime.Current?.ID);
        // Re-entering within 3 s leaves the count at one, so no new banner was shown.
        Assert.Equal(1, Banners());
        Host.Player.OnDeath();
        Assert.Null(TerritoryRuntime.Current);
    }

    [Fact]
    public void PushAwayMovesVisitorJustOutside()
    {
        string state = Snapshot(("a", Host.Cfg("a", "PushAway = true")));
        Client(Host.OtherId, new Vector3(500, 0, 500), state);
        // The wait lets the visitor's state settle before the walk.
        Engine.Run(1f);
        Host.Walk(new Vector3(-10, 36, 5));
        // The default territory spans ±30 m. From (−10, 5), the x edge is 20 m away and the z edge
        // is 25 m away, so the visitor is pushed along −x to 0.75 m past −30.
        Assert.Equal(-30.75f, Host.Player.transform.position.x, 3);
        Assert.Null(TerritoryRuntime.Current);
        Assert.Equal("You have no access to a.", Hud());
    }

    [Fact]
    public void TotemsStandOnGroundHoverAndOpenOrRefuse()
    {
        string state = Snapshot(("a", Host.Cfg("a", "ForceGroundHeight = true; GroundHeight = 20; NoInteract = true")), ("b", Host.Cfg("b", "", 300, 0)));
        Assert.Equal(20.1f, Totem("a").transform.position.y, 3);
        // Totems sit 0.1 m above ground: the forced 20 m for a, and the natural 43 m for b at x
        // 300.
        Assert.Equal(43.1f, Totem("b").transform.position.y, 3);
        Assert.Equal("a\n[<color=yellow><b>E</b></color>] Open territory menu", Totem("a").GetHoverText());
        Host.Player.transform.position = new Vector3(0, 20, 0);
        Use("a");
        Assert.True(TerritoryMenu.IsOpen);
        Assert.Equal("a", Menu().transform.Find("Panel").GetComponentInChildren<TMP_Text>(true).text);

        Client(Host.OtherId, new Vector3(0, 20, 0), state);
        // A client that is neither owner nor admin gets the bare name, without the key hint.
        Assert.Equal("a", Totem("a").GetHoverText());
        Engine.Run(1f);
        Use("a");
        Assert.False(TerritoryMenu.IsOpen);
        Assert.Equal("Only the owner or an administrator can open this menu.", Hud());
        // HUD notices: at most one a second.
        MessageHud.instance.m_lastMessage = null;
        // A refusal within one second of the last one posts no HUD message.
        Use("a");
        Assert.Null(Hud());
        Engine.Run(1f);
        Use("a");
        Assert.NotNull(Hud());
        // A territory that goes takes its totem with it.
        TerritoryPlugin.StateSync.Value = Snapshot(("b", Host.Cfg("b", "", 300, 0)));
        Assert.Null(Totem("a"));
        Assert.NotNull(Totem("b"));
    }

    [Fact]
    public void AdminMenuTabsSendRequestsAndShowReplies()
    {
        Host.Files(("a", Host.Cfg("a", "OwnerID = " + Host.OtherId + "; ForceGroundHeight = true; ForceBiome = true; CustomPaint = true")));
        Host.Start(at: Center);
        Use("a");
        // An administrator sees four tabs, one more than the owner-menu test shows.
        Assert.Equal(4, Buttons().Count(b => b.name.StartsWith("Tab")));
        string info = Texts(Menu());
        foreach (string part in new[] { "Unknown player (" + Host.OtherId + ")", "Administrator", "60 m × 60 m", "36 m", "Meadows", "Grass", "0 / 10" })
            Assert.Contains(part, info);
        Click("Tab1");
        Assert.DoesNotContain("Guest", Texts(Menu()));
        Host.Join(Host.GuestId, "Guest");
        Click("Add:" + Host.GuestId);
        Assert.Contains("Guest was added as a member.", Texts(Menu()));
        Assert.Contains("Members = " + Host.GuestId, Host.Read("a"));
        Click("Tab2");
        Click("Toggle:PushAway");
        Assert.Contains("Saved.", Texts(Menu()));
        // NextBiome moves Meadows to BlackForest and NextPaint moves Grass to Dirt. Nothing is
        // written until ApplyTerrain, after which the file holds both.
        Click("NextBiome");
        Click("NextPaint");
        Click("ApplyTerrain");
        Assert.Contains("Terrain saved.", Texts(Menu()));
        Assert.Contains("PushAway = true", Host.Read("a"));
        Assert.Contains("Biome = BlackForest", Host.Read("a"));
        Assert.Contains("GroundPaint = Dirt", Host.Read("a"));
        Click("Tab3");
        Click("SetOwner:" + Host.GuestId);
        Assert.Contains("Guest is now the owner.", Texts(Menu()));
        Click("ClearOwner");
        Assert.Contains("The owner was cleared.", Texts(Menu()));
        // Clearing the owner writes an empty OwnerID value to the file.
        Assert.Contains("OwnerID = \n", Host.Read("a"));
    }

    [Fact]
    public void MenuClosesAndHoldsInputBack()
    {
        Host.Files(("a", Host.Cfg("a", "ForceGroundHeight = true")));
        Host.Start(at: Center);
        var game = new GameObject("Menu").AddComponent<Menu>();
        var controller = Host.Player.gameObject.AddComponent<PlayerController>();
        // Marks the current frame as the game menu's escape frame before pressing Escape, then
        // runs one frame.
        void Escape() { Engine.Post(() => { game.m_escapeFrame = Time.frameCount; InputAction.Press("<Keyboard>/escape"); }); Engine.RunFrame(); }
        Use("a");
        Assert.False(controller.TakeInput());
        Escape();
        Assert.False(TerritoryMenu.IsOpen);
        Assert.False(game.m_visible);
        // Player input stays blocked for the frame the menu closes in and comes back on the next
        // frame.
        Assert.False(controller.TakeInput());
        Engine.RunFrame();
        Assert.True(controller.TakeInput());
        Escape();
        // With no territory menu open, Escape reaches the game menu.
        Assert.True(game.m_visible);
        Use("a"); EventSystem.current.Cancel();
        Assert.False(TerritoryMenu.IsOpen);
        Use("a"); Click("Close");
        Assert.False(TerritoryMenu.IsOpen);
        // After a one-second wait, walking 9 m off closes the menu with a distance notice.
        Use("a"); Engine.Run(1f); Host.Walk(new Vector3(9, 36, 0));
        Assert.False(TerritoryMenu.IsOpen);
        Assert.Equal("You are too far from the territory totem.", Hud());
        Host.Walk(Center);
        Use("a"); Host.Player.OnDeath();
        Assert.False(TerritoryMenu.IsOpen);
        UnityEngine.Object.Destroy(game.gameObject);
    }

    [Fact]
    public void OwnerMenuHasNoAdminTabMarksLockedBiomesAndClosesOnChanges()
    {
        string owned = Snapshot(("a", Host.Cfg("a", Owned)));
        string other = Snapshot(("a", Host.Cfg("a", Owned.Replace(Host.GuestId, Host.OtherId))));
        string gone = Snapshot(("a", Host.Cfg("a", Owned + "; Enabled = false")));
        ZNetPeer server = Client(Host.GuestId, Center, owned);
        BiomeLockAPI.API.IsLoaded = true;
        BiomeLockAPI.API.LockedBiomes.Add(Heightmap.Biome.BlackForest);
        Use("a");
        // The owner gets three tabs, without the admin tab.
        Assert.Equal(3, Buttons().Count(b => b.name.StartsWith("Tab")));
        Assert.Contains(">Owner<", Texts(Menu()));
        Click("Tab1");
        Assert.Contains(Buttons(), b => b.name == "Add:" + Host.HostId);
        Click("Tab2");
        Click("NextBiome");
        // Locked biomes are labelled in the picker, and Apply stays disabled while one is
        // selected.
        Assert.Contains("Locked by BiomeLock", Texts(Menu()));
        Assert.False(Button("ApplyTerrain").interactable);
        Click("Toggle:PushAway");
        // On a client, a toggle sends RD_Territory_Command with id, key and value strings. The
        // menu shows the result only when an RD_Territory_Notice reply arrives, written here as a
        // text key plus an int.
        var (method, args) = server.m_rpc.m_sent.Last();
        Assert.Equal("RD_Territory_Command", method);
        var pkg = (ZPackage)args[0];
        Assert.Equal(("a", "PushAway", "true"), (pkg.ReadString(), pkg.ReadString(), pkg.ReadString()));
        var reply = new ZPackage(); reply.Write("$territory_saved"); reply.Write(0);
        server.m_rpc.Deliver("RD_Territory_Notice", reply);
        Assert.Contains("Saved.", Texts(Menu()));
        TerritoryPlugin.StateSync.Value = other;
        // When ownership moves to another player, the open menu closes after a short run.
        Engine.Run(0.1f);
        Assert.False(TerritoryMenu.IsOpen);
        TerritoryPlugin.StateSync.Value = owned;
        Use("a");
        TerritoryPlugin.StateSync.Value = gone;
        // Disabling the territory closes the menu at once.
        Assert.False(TerritoryMenu.IsOpen);
    }

    [Fact]
    public void MapPaintsRestoresAndDescribesHoveredTerritory()
    {
        string natural = Snapshot(("a", Host.Cfg("a", "OwnerID = " + Host.HostId)));
        string moved = Snapshot(("a", Host.Cfg("a", "OwnerID = " + Host.HostId + "; ForceGroundHeight = true; GroundHeight = 20", 300, 0)));
        Client(Host.OtherId, new Vector3(500, 0, 500), natural);
        Minimap map = Minimap.instance;
        map.GenerateWorldMap();
        Color meadows = Heightmap.GetBiomeColor(Heightmap.Biome.Meadows);
        Assert.Equal(Color.black, map.m_mapTexture.GetPixel(128, 128));
        // After map generation, pixel 128 is black while pixel 132 keeps the Meadows colour.
        Assert.Equal(meadows, map.m_mapTexture.GetPixel(132, 128));
        map.m_mode = Minimap.MapMode.Large;
        map.m_pointerWorldPos = new Vector3(5, 0, 5);
        map.UpdateBiome(Host.Player);
        TMP_Text info = map.m_biomeNameLarge.transform.Find("Territory Map Info").GetComponent<TMP_Text>();
        Assert.True(info.gameObject.activeSelf);
        // The large map describes the territory under the pointer, with owner and access state.
        // When the area is unexplored, the description is hidden.
        Assert.Equal("<b>a</b>\n<size=80%>Owner: Host\n<color=#FF594C>No access</color></size>", info.text);
        map.m_explored = false;
        map.UpdateBiome(Host.Player);
        Assert.False(info.gameObject.activeSelf);
        map.m_explored = true;
        map.m_mode = Minimap.MapMode.Small;

        TerritoryPlugin.StateSync.Value = moved;
        // Moving the territory to x 300 restores the old pixels. New pixels are painted, and their
        // height is set to the forced 20 m.
        Assert.Equal(meadows, map.m_mapTexture.GetPixel(128, 128));
        Assert.Equal(Color.black, map.m_mapTexture.GetPixel(153, 128));
        Assert.Equal(20f, map.m_heightTexture.GetPixel(153, 128).r);
        TerritoryPlugin.ShowOnMap.Value = false;
        Assert.Equal(meadows, map.m_mapTexture.GetPixel(153, 128));
        // With ShowOnMap off, the colour and the natural 43 m height come back.
        Assert.Equal(43f, map.m_heightTexture.GetPixel(153, 128).r);
    }
}
