/*
 * Runs territory edit commands end to end over the stubbed network and checks both the reply and
 * the config text on disk. Each test writes territory files, starts a server and joins a peer
 * placed at the totem. It then delivers RD_Territory_Command packages and reads back the
 * RD_Territory_Notice key with its arguments. Requests from the host go through
 * TerritoryNet.Request instead, and their localized reply is read off MessageHud. Most rejected
 * requests are also checked to leave the file unchanged, byte for byte.
 */
using Territory;
using TMPro;
using UnityEngine;
using Xunit;
using static Tests.Host;

namespace Tests;

public class EditTests
{
    // A server with territory "t" (and other files); the guest joins standing at its totem.
    static ZNetPeer World(string settings, bool admin = false, params (string, string)[] more)
    {
        Files(more.Append(("t", "# keep me\n" + Cfg("t", settings))).ToArray());
        Start();
        Plugin.Unwatch();
        var peer = Join(GuestId, "Guest", admin);
        // Standing exactly at the totem keeps the distance check passing; Guards moves this point
        // 8.5 units away to make it fail.
        peer.m_refPos = TerritoryRuntime.TotemPosition(TerritoryState.Get("t"));
        return peer;
    }

    static ZPackage Pkg(string id, string key, string value) { var p = new ZPackage(); p.Write(id); p.Write(key); p.Write(value); return p; }

    // A client's request; returns the notice sent back to it as "$key arg...".
    static string Send(ZNetPeer peer, string key, string value, string id = "t", bool wait = true)
    {
        // Run(0.3f) is ceil(0.3 / 0.02 - 1e-4) = 15 frames. Guards shows that a second request
        // sent without this pause is refused with $territory_err_wait.
        if (wait) Engine.Run(0.3f);
        // Only messages sent after this count are searched, so a reply to an earlier request is
        // never read as this one's.
        int before = peer.m_rpc.m_sent.Count;
        peer.m_rpc.Deliver("RD_Territory_Command", Pkg(id, key, value));
        // The last notice wins; null means no notice was sent at all, as for the peer in Guards
        // that is not ready.
        var reply = peer.m_rpc.m_sent.Skip(before).Where(s => s.method == "RD_Territory_Notice").Select(s => (ZPackage)s.args[0]).LastOrDefault();
        if (reply == null) return null;
        string text = reply.ReadString();
        // The notice holds a key, then a count, then that many strings, joined here with spaces,
        // giving for example "$territory_member_added Other".
        for (int i = reply.ReadInt(); i > 0; i--) text += " " + reply.ReadString();
        return text;
    }

    // The host's own request: handled next frame as admin, the reply on the HUD.
    static string Own(string key, string value, string id = "t")
    {
        // Run(1.1f) is 55 frames. The message is cleared before the request so that a stale HUD
        // message cannot pass the check.
        Engine.Run(1.1f);
        MessageHud.instance.m_lastMessage = null;
        TerritoryNet.Request(id, key, value);
        Engine.RunFrame(); Engine.RunFrame();
        return MessageHud.instance.m_lastMessage;
    }

    /// <summary>
    /// The host's replies appear already localized on the HUD, while guest replies are compared as
    /// raw keys.
    /// </summary>
    static string L(string key, params string[] args) => Localization.instance.Localize(key, args);

    [Fact]
    public void Rename()
    {
        var guest = World("OwnerID = " + GuestId);
        Assert.Equal("$territory_saved", Send(guest, "Name", "  Guest Home "));
        Assert.Contains("Name = Guest Home\n", Read("t"));
        // StateSync holds base64 of UTF-8 text; decoding it shows that the rename also reached the
        // synced state.
        Assert.Contains("Guest Home", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(TerritoryPlugin.StateSync.Value)));
        Assert.Equal(L("$territory_saved"), Own("Name", "Host Home"));
        Assert.Contains("Name = Host Home\n", Read("t"));
        string before = Read("t");
        // Markup, a name of only spaces and a 25-character name are all refused, and the file
        // stays as it was. The earlier "  Guest Home " was saved trimmed.
        foreach (string bad in new[] { "<b>x</b>", "   ", new string('x', 25) }) Assert.Equal("$territory_err_name", Send(guest, "Name", bad));
        Assert.Equal(before, Read("t"));
    }

    [Fact]
    public void Members()
    {
        var guest = World("OwnerID = " + GuestId + "; MaxMembers = 1");
        Join(OtherId, "Other");
        string before = Read("t");
        // This id belongs to no joined peer, so it is refused as offline.
        Assert.Equal("$territory_err_offline", Send(guest, "Members", "add:Steam_76561198000000009"));
        Assert.Equal("$territory_err_owner", Send(guest, "Members", "add:" + GuestId));
        Assert.Equal("$territory_err_notmember", Send(guest, "Members", "remove:" + OtherId));
        Assert.Equal("$territory_err_invalid", Send(guest, "Members", "kick:" + OtherId));
        Assert.Equal(before, Read("t"));
        Assert.Equal("$territory_member_added Other", Send(guest, "Members", "add:" + OtherId));
        Assert.Contains("Members = " + OtherId + "\n", Read("t"));
        // Adding a member also records "id:name" in the file, and removing the member drops that
        // record again.
        Assert.Contains(OtherId + ":Other", Read("t"));
        Assert.Equal("$territory_err_already", Send(guest, "Members", "add:" + OtherId));
        // MaxMembers = 1 is already used up by Other, so a second add is refused as full.
        Assert.Equal("$territory_err_full", Send(guest, "Members", "add:" + HostId));
        Assert.Equal(L("$territory_member_removed", "Other"), Own("Members", "remove:" + OtherId));
        Assert.Contains("Members = \n", Read("t"));
        Assert.DoesNotContain(OtherId, Read("t"));
    }

    [Fact]
    public void Owner()
    {
        var admin = World("Members = " + OtherId, admin: true);
        Join(OtherId, "Other");
        Assert.Equal("$territory_err_invalid", Send(admin, "OwnerID", "clear"));
        Assert.Equal("$territory_owner_set Other", Send(admin, "OwnerID", "set:" + OtherId));
        // Making a member the owner also takes them off the Members list.
        Assert.Contains("OwnerID = " + OtherId + "\n", Read("t")); Assert.Contains("Members = \n", Read("t"));
        Assert.Equal(L("$territory_owner_cleared"), Own("OwnerID", "clear"));
        Assert.Contains("OwnerID = \n", Read("t"));
        // The owner may not hand the land on.
        var owner = World("OwnerID = " + GuestId);
        Assert.Equal("$territory_err_denied", Send(owner, "OwnerID", "clear"));
    }

    [Fact]
    public void Flags()
    {
        var guest = World("OwnerID = " + GuestId);
        Assert.Equal("$territory_saved", Send(guest, "PushAway", "true"));
        Assert.Contains("PushAway = true\n", Read("t"));
        Assert.True(TerritoryState.Get("t").On("PushAway"));
        string before = Read("t");
        // The owner may change PushAway but not NoBuild; a value other than true or false is
        // invalid.
        Assert.Equal("$territory_err_denied", Send(guest, "NoBuild", "true"));
        Assert.Equal("$territory_err_invalid", Send(guest, "PushAway", "yes"));
        Assert.Equal(before, Read("t"));
        Assert.Equal(L("$territory_saved"), Own("PushAway", "false"));
        Assert.Contains("PushAway = false\n", Read("t"));
    }

    [Fact]
    public void Terrain()
    {
        var guest = World("OwnerID = " + GuestId + "; ForceBiome = true; CustomPaint = true");
        Assert.Equal("$territory_terrain_saved_reload", Send(guest, "Terrain", "Swamp:Dirt"));
        Assert.Contains("Biome = Swamp\nGroundPaint = Dirt\n", Read("t"));
        Engine.Run(20);
        string before = Read("t");
        // The terrain cooldown is still running after 20 s of frames, and the reply carries two
        // arguments.
        Assert.Equal("$territory_err_cooldown 4 40", Send(guest, "Terrain", "Plains:Dirt"));
        Assert.Equal(before, Read("t"));
        // With live refresh on, the reply is the plain saved key rather than the reload one. The
        // finally block restores the default for other tests.
        TerritoryPlugin.LiveTerrainRefresh.Value = true;
        try { Assert.Equal(L("$territory_terrain_saved"), Own("Terrain", "Plains:Paved")); }
        finally { TerritoryPlugin.LiveTerrainRefresh.Value = false; }
        Assert.Contains("Biome = Plains\nGroundPaint = Paved\n", Read("t"));
    }

    [Fact]
    public void Guards()
    {
        var guest = World("OwnerID = " + GuestId, more: ("off", Cfg("off", "Enabled = false; OwnerID = " + GuestId)));
        string before = Read("t");
        Assert.Equal("$territory_err_missing", Send(guest, "Name", "X", "nope"));
        Assert.Equal("$territory_err_disabled", Send(guest, "Name", "X", "off"));
        // A 300-character value and a 65-character key are both refused as invalid.
        Assert.Equal("$territory_err_invalid", Send(guest, "Name", new string('x', 300)));
        Assert.Equal("$territory_err_invalid", Send(guest, new string('x', 65), "X"));
        Assert.Equal("$territory_saved", Send(guest, "Name", "A"));
        Assert.Equal("$territory_err_wait", Send(guest, "Name", "B", wait: false));
        Assert.Contains("Name = A\n", Read("t"));
        before = Read("t");
        var other = Join(OtherId, "Other"); other.m_refPos = guest.m_refPos;
        Assert.Equal("$territory_err_denied", Send(other, "Name", "X"));
        guest.m_refPos += new Vector3(8.5f, 0, 0);
        Assert.Equal("$territory_err_distance", Send(guest, "Name", "X"));
        // A peer that is not ready gets no answer.
        var loading = new ZNetPeer(OtherId, "Other"); ZNet.instance.OnNewConnection(loading);
        Assert.Null(Send(loading, "Name", "X"));
        Assert.Equal(before, Read("t"));
    }

    [Fact]
    public void ChecksRepeatedOnDisk()
    {
        foreach (var (setting, error) in new[] { ("OwnerID = " + OtherId + "; Members = " + GuestId, "denied"), ("OwnerID = " + GuestId + "; Enabled = false", "disabled"), ("OwnerID = " + GuestId, "distance") })
        {
            var guest = World("OwnerID = " + GuestId);
            // The file is rewritten behind the running server, and the reply follows the new text,
            // so the checks are made again against the file on disk. x: 9 moves the totem, which
            // puts the guest out of reach.
            string text = Cfg("t", setting, x: error == "distance" ? 9 : 0);
            File.WriteAllText(Path.Combine(Folder, "t.cfg"), text);
            Assert.Equal("$territory_err_" + error, Send(guest, "Name", "X"));
            Assert.Equal(text, Read("t"));
        }
        var peer = World("OwnerID = " + GuestId);
        File.Delete(Path.Combine(Folder, "t.cfg"));
        Assert.Equal("$territory_err_missing", Send(peer, "Name", "X"));
    }

    // A client world connected to its server; returns the server's peer.
    static ZNetPeer Client() { Host.Local(GuestId); Start(server: false); var server = new ZNetPeer("Steam_76561198000000099", "Server"); ZNet.instance.OnNewConnection(server); Engine.Run(1.1f); return server; }

    [Fact]
    public void ClientRoundTrip()
    {
        try
        {
            var server = Client();
            TerritoryNet.Request("t", "Name", "Guest Home");
            // The command package captured on the client is replayed on a server world, and the
            // resulting notice is then fed to a new client.
            var command = server.m_rpc.m_sent.Last(s => s.method == "RD_Territory_Command").args[0];
            Host.Local(HostId);
            var guest = World("OwnerID = " + GuestId);
            guest.m_rpc.Deliver("RD_Territory_Command", command);
            Assert.Contains("Name = Guest Home\n", Read("t"));
            var notice = guest.m_rpc.m_sent.Last(s => s.method == "RD_Territory_Notice").args[0];
            Client().m_rpc.Deliver("RD_Territory_Notice", notice);
            Assert.Equal(L("$territory_saved"), MessageHud.instance.m_lastMessage);
        }
        finally { Host.Local(HostId); }
    }

    [Fact]
    public void SaveKeepsTheRest()
    {
        // CRLF line ends, comments and unusual spacing must survive a save. Only the changed line
        // is rewritten, and an edited line is normalized to "Name = New".
        string text = $"# Village\r\n[t]\r\n; the name\r\n  Name=Old \r\nCoordinates = 0, 0\r\nOwnerID = {GuestId}\r\nNoBuild = true\r\nPushAway = false\r\nKnownNames = {GuestId}:Guest\r\n";
        Files(("t", text));
        Start(); Plugin.Unwatch();
        var guest = Join(GuestId, "Guest");
        guest.m_refPos = TerritoryRuntime.TotemPosition(TerritoryState.Get("t"));
        Assert.Equal("$territory_saved", Send(guest, "PushAway", "true"));
        Assert.Equal(text = text.Replace("PushAway = false", "PushAway = true"), Read("t"));
        Assert.Equal("$territory_saved", Send(guest, "Name", "New"));
        Assert.Equal(text.Replace("  Name=Old ", "Name = New"), Read("t"));
    }

    [Fact]
    public void HostReplyInOpenMenu()
    {
        Files(("t", Cfg("t")));
        Start();
        Host.Player.transform.position = TerritoryRuntime.TotemPosition(TerritoryState.Get("t"));
        TerritoryMenu.Open("t");
        // An empty name is rejected, and the error text appears on a label in the open menu.
        TerritoryNet.Request("t", "Name", "");
        Engine.RunFrame(); Engine.RunFrame();
        var labels = Resources.FindObjectsOfTypeAll<TMP_Text>().Select(t => t.text);
        Assert.Contains(L("$territory_err_name"), labels);
    }

    [Fact]
    public void TerrainRules()
    {
        // Each case is a set of flags, a terrain value and the expected error. A value of "Swamp"
        // alone, without a paint part, is invalid.
        foreach (var (flags, value, error) in new[] { ("", "Meadows:Dirt", "denied"), ("CustomPaint = true", "Swamp:Grass", "denied"), ("CustomPaint = true", "Meadows:Mud", "denied"),
            ("CustomPaint = true", "Meadows:Grass", "invalid"), ("ForceBiome = true", "AshLands:Grass", "denied"), ("ForceBiome = true", "Swamp:Dirt", "denied"), ("ForceBiome = true", "Swamp", "invalid") })
        {
            var guest = World("OwnerID = " + GuestId + "; " + flags);
            string before = Read("t");
            Assert.Equal("$territory_err_" + error, Send(guest, "Terrain", value));
            Assert.Equal(before, Read("t"));
        }
        var owner = World("OwnerID = " + GuestId + "; ForceBiome = true");
        Assert.Equal("$territory_terrain_saved_reload", Send(owner, "Terrain", "Swamp:Grass"));
        // 300 s of frames is enough for the cooldown to end, so a second terrain change is
        // accepted.
        Engine.Run(300);
        Assert.Equal("$territory_terrain_saved_reload", Send(owner, "Terrain", "Plains:Grass"));
    }
}
