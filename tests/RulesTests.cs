/*
 * Checks each territory rule for a non-admin client: Guest applies a server snapshot and places
 * the guest, then each test calls patched game methods at a point inside and a point outside and
 * asserts which calls are blocked or altered. Territories lie along x at multiples of 200 so they
 * never overlap; Dispose returns the local identity to the host after every test.
 */
using Territory;
using UnityEngine;
using Xunit;

namespace Tests;

public class RulesTests : IDisposable
{
    /// <summary>
    /// In lies inside a territory at the origin with the default half size of 30; Out lies outside
    /// all of them.
    /// </summary>
    static readonly Vector3 In = new(5, 0, 5), Out = new(-300, 0, -300);

    public void Dispose() => Host.Local(Host.HostId);

    // The server's snapshot of these territory files, as a client receives it.
    static string Snapshot(params (string, string)[] files)
    {
        return Host.Snapshot(files, player: false);
    }

    // A non-admin client (the guest) at a point, with the server's snapshot delivered.
    static Player Guest(Vector3 at, string snapshot)
    {
        // The 0.6 s lets the snapshot take effect; an admin guest would be let through, as the
        // host case in OnlyTheBlockedLocalPlayerIsRefused shows.
        Host.Client(Host.GuestId, snapshot, at);
        Engine.Run(0.6f);
        Assert.False(TerritoryState.LocalAdmin);
        return Host.Player;
    }

    static string One(string settings) => Snapshot(("a", Host.Cfg("a", settings)));

    static T Make<T>(Vector3 at) where T : Component
    {
        var go = new GameObject(typeof(T).Name); go.transform.position = at;
        return go.AddComponent<T>();
    }

    static int Shown() => Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "RD_vfx_noaccess(Clone)");
    static int Labels() => Resources.FindObjectsOfTypeAll<TMPro.TextMeshPro>().Count(t => t.text == "No access");

    [Fact]
    public void Building()
    {
        // NoBuild blocks placing; NoBuildDamage blocks both damaging and removing.
        var p = Guest(In, One("NoBuild = true; NoBuildDamage = true"));
        p.m_placementGhost = new GameObject("ghost");
        foreach (var (at, inside) in new[] { (In, true), (Out, false) })
        {
            p.m_placementGhost.transform.position = at;
            Assert.Equal(!inside, p.TryPlacePiece());
            var piece = Make<WearNTear>(at);
            piece.Damage(new HitData { m_attacker = p });
            Assert.Equal(!inside, piece.ApplyDamage(5));
            // A hit from the guest costs 15 health outside and nothing inside.
            Assert.Equal(inside ? 100 : 85, piece.m_health);
            piece.Remove();
            // Inside, Remove is refused and the object still exists; outside it is destroyed.
            Assert.Equal(inside, (bool)piece);
        }
    }

    [Fact]
    public void StructureSupportIsCachedUntilTerritoriesChangeOrPieceGoes()
    {
        Host.Files(("a", Host.Cfg("a", "NoStructureSupport = true")), ("b", Host.Cfg("b", "NoStructureSupport = true", 500, 0)));
        Host.Start();
        // m_support is false, so only a territory can make HaveSupport true.
        var piece = Make<WearNTear>(In); piece.m_support = false;
        var outside = Make<WearNTear>(Out); outside.m_support = false;
        Assert.True(piece.HaveSupport());
        Assert.False(outside.HaveSupport());
        // Moving a to x 1000 leaves In in no territory; the loop polls up to 50 frames for the
        // reload.
        Host.Files(("a", Host.Cfg("a", "NoStructureSupport = true", 1000, 0)), ("b", Host.Cfg("b", "NoStructureSupport = true", 500, 0)));
        for (int i = 0; i < 50 && TerritoryState.Get("a").Center.x != 1000; i++) { Engine.RunFrame(); Thread.Sleep(100); }
        // A stale cached answer would still be true, so this shows the cache was cleared when
        // territories changed.
        Assert.False(piece.HaveSupport());
        // SupportCache's private static Cache is read by reflection; destroying both pieces must
        // empty it.
        var cache = (System.Collections.IDictionary)typeof(SupportCache).GetField("Cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        UnityEngine.Object.Destroy(piece.gameObject);
        UnityEngine.Object.Destroy(outside.gameObject);
        Assert.Empty(cache);
    }

    [Fact]
    public void TerrainAndRocks()
    {
        var p = Guest(In, One("NoPickaxe = true"));
        foreach (var (at, inside) in new[] { (In, true), (Out, false) })
        {
            // A null result means the terrain hit was blocked, which is expected only inside.
            Assert.Equal(inside, Attack.SpawnOnHitTerrain(at, p) == null);
            var rock = Make<MineRock>(at); var rock5 = Make<MineRock5>(at);
            rock.Damage(new HitData { m_attacker = p }); rock5.Damage(new HitData { m_attacker = p });
            // Both rock types lose 10 health outside and none inside.
            Assert.Equal(inside ? 100 : 90, rock.m_health);
            Assert.Equal(inside ? 100 : 90, rock5.m_health);
        }
    }

    [Fact]
    public void Interaction()
    {
        string[] flags = { "NoInteractChests", "NoInteractItems", "NoInteractCraftingStation", "NoInteractItemStands", "NoInteractDoors", "NoInteractPortals", "NoInteract" };
        // Territory i, named after flags[i], sits at x = i × 200; the guest stands at Out.
        var p = Guest(Out, Snapshot(flags.Select((f, i) => (f, Host.Cfg(f, f + " = true", i * 200))).ToArray()));
        var uses = new (int flag, Func<Vector3, bool> use)[]
        {
            (0, at => Make<Container>(at).Interact(p, false, false)),
            (1, at => Make<ItemDrop>(at).Interact(p, false, false)),
            (1, at => p.Pickup(Make<ItemDrop>(at).gameObject)),
            (2, at => Make<CraftingStation>(at).Interact(p, false, false)),
            (3, at => Make<ItemStand>(at).Interact(p, false, false)),
            (3, at => Make<ItemStand>(at).UseItem(p, null)),
            (3, at => Make<ArmorStand>(at).UseItem(p, null)),
            (4, at => Make<Door>(at).Interact(p, false, false)),
            (5, at => Make<TeleportWorld>(at).Interact(p, false, false)),
            (4, at => p.Interact(Make<Door>(at).gameObject, false, false)),
        };
        // A use fails at territory i only if its flag is i or i is 6, NoInteract; for example, a
        // door (4) opens in the NoInteractChests territory but not in NoInteractDoors or
        // NoInteract.
        for (int i = 0; i < flags.Length; i++)
            foreach (var (flag, use) in uses)
                Assert.True(use(new(i * 200, 0, 0)) == (flag != i && i != 6), flags[i] + " " + flag);
        foreach (var (_, use) in uses) Assert.True(use(Out));
        // Auto-pickup: only items outside the item rule are taken.
        var near = Make<ItemDrop>(new(201, 0, 0)); var far = Make<ItemDrop>(new(160, 0, 0));
        // The guest stands in the NoInteractItems territory, which spans x 170 to 230: near at 201
        // is inside it, and far at 160 is outside yet within the 50 m range.
        p.transform.position = new(200, 0, 0); p.m_autoPickupRange = 50;
        p.m_pickedUp.Clear(); p.AutoPickup(0.1f);
        Assert.DoesNotContain(near.gameObject, p.m_pickedUp);
        Assert.Contains(far.gameObject, p.m_pickedUp);
        // The totem stays usable inside NoInteract: its own answer (not the owner) shows.
        var totem = Resources.FindObjectsOfTypeAll<TerritoryTotem>().First(t => t.ID == "NoInteract");
        p.Interact(totem.gameObject, false, false);
        Assert.Contains("Only the owner", MessageHud.instance.m_lastMessage);
    }

    [Fact]
    public void OpenChestClosesWhenRulesChange()
    {
        // The same territory is defined twice, first allowing chests, then with NoInteractChests
        // on.
        string open = Snapshot(("a", Host.Cfg("a", "NoBuild = true"))), shut = Snapshot(("a", Host.Cfg("a", "NoInteractChests = true")));
        var p = Guest(In, open);
        Assert.True(Make<Container>(In).Interact(p, false, false));
        Assert.NotNull(InventoryGui.instance.m_currentContainer);
        // Applying the new snapshot closes the container at once, with no frame in between.
        TerritoryPlugin.StateSync.Value = shut;
        Assert.Null(InventoryGui.instance.m_currentContainer);
    }

    [Fact]
    public void CombatAndTravel()
    {
        // a at the origin forbids attacks, b at x 200 forbids portals, and c at x 400 pushes
        // players away; the guest starts inside a.
        var p = Guest(In, Snapshot(("a", Host.Cfg("a", "NoAttack = true")), ("b", Host.Cfg("b", "NoPortals = true", 200)), ("c", Host.Cfg("c", "PushAway = true", 400))));
        var other = Make<Character>(Out);
        Assert.False(new Attack().Start(p));
        foreach (var (at, inside) in new[] { (In, true), (Out, false) })
        {
            var victim = Make<Character>(at);
            victim.Damage(new HitData { m_attacker = p });
            victim.Damage(new HitData { m_attacker = other });
            // Each hit does 10 outside; inside, only the other character's hit counts, so health
            // ends at 90 instead of 80.
            Assert.Equal(inside ? 90 : 80, victim.m_health);
        }
        p.transform.position = Out;
        Assert.True(new Attack().Start(p));
        // Teleports into b and c are refused; (200, 0, 100) is 100 m from b's centre, outside its
        // half size of 30, and allowed.
        Assert.False(p.TeleportTo(new(200, 0, 0), Quaternion.identity, true));
        Assert.False(p.TeleportTo(new(400, 0, 0), Quaternion.identity, true));
        Assert.True(p.TeleportTo(new(200, 0, 100), Quaternion.identity, true));
        p.transform.position = new(200, 0, 0);
        // Teleporting out of b is refused too, and the player stays put.
        Assert.False(p.TeleportTo(Out, Quaternion.identity, true));
        Assert.Equal(new Vector3(200, 0, 0), p.transform.position);
    }

    [Fact]
    public void ZoneEffects()
    {
        var p = Guest(In, One("NoMonsters = true; InfiniteFuel = true; InfiniteStamina = true; InfiniteEitr = true; MovementSpeedMultiplier = 1.5; NoDeathPenalty = true; NoItemLoss = true"));
        // This Player is not the local one, showing that the effects apply only locally.
        var remote = Make<Player>(In);
        var spawns = new SpawnSystem();
        foreach (var (at, inside) in new[] { (In, true), (Out, false) })
        {
            Host.Walk(at);
            // Spawners return null inside; the spawn system is asked at both points, but only Out
            // may end up in m_spawned.
            Assert.Equal(inside, Make<CreatureSpawner>(at).Spawn() == null);
            spawns.Spawn(at);
            var fire = Make<Fireplace>(at); var smelter = Make<Smelter>(at); var cook = Make<CookingStation>(at);
            // Its network view is not locally owned, so InfiniteFuel leaves its fuel at 0.
            var foreign = Make<Fireplace>(at); foreign.m_nview.m_owner = false;
            fire.UpdateFireplace(); smelter.UpdateSmelter(); cook.UpdateCooking(); foreign.UpdateFireplace();
            Assert.Equal(inside ? new[] { 9f, 19f, 9f, 0f } : new[] { 0f, 0f, 0f, 0f },
                new[] { fire.m_nview, smelter.m_nview, cook.m_nview, foreign.m_nview }.Select(v => v.GetZDO().GetFloat(ZDOVars.s_fuel)));
            // Spending 10 costs the local player nothing inside; the remote one always pays.
            p.m_stamina = p.m_eitr = remote.m_stamina = 100;
            p.UseStamina(10); p.UseEitr(10); remote.UseStamina(10); remote.UseEitr(10);
            Assert.Equal(inside ? 100 : 90, p.m_stamina);
            Assert.Equal(inside ? 100 : 90, p.m_eitr);
            Assert.Equal(90, remote.m_stamina);
            Assert.Equal(inside, p.HaveStamina(500) && p.HaveEitr(500));
            Assert.Equal(inside ? 1.5f : 1f, p.GetRunSpeedFactor());
            Assert.Equal(inside ? 1.5f : 1f, p.GetJogSpeedFactor());
            Assert.Equal(1f, remote.GetRunSpeedFactor());
            Assert.Equal(!inside, p.HardDeath());
            // With NoDeathPenalty and NoItemLoss, no tombstone is left inside; health is reset for
            // the next round.
            p.m_tombStones = 0; p.OnDeath(); p.m_health = 100;
            Assert.Equal(inside ? 0 : 1, p.m_tombStones);
        }
        Assert.Equal(new[] { Out }, spawns.m_spawned);
    }

    [Fact]
    public void OnlyTheBlockedLocalPlayerIsRefused()
    {
        // Owner, member and the listen-server host (admin) place freely; so does a remote player.
        foreach (string who in new[] { "OwnerID = " + Host.GuestId, "Members = " + Host.GuestId })
            Assert.True(Place(Guest(In, One("NoBuild = true; " + who)), In));
        Host.Files(("a", Host.Cfg("a", "NoBuild = true")));
        Host.Start(at: In);
        Assert.True(Place(Host.Player, In));
        var p = Guest(In, One("NoBuild = true"));
        // A non-local Player is never checked, even in a plain NoBuild territory.
        Assert.True(Place(Make<Player>(In), In));
        // The protection border counts; a disabled territory does not.
        p = Guest(In, One("NoBuild = true; ProtectionBorderEnabled = true; ProtectionBorderWidth = 10"));
        // A border width of 10 extends the blocked area to 40 from the centre, so x 35 is refused
        // and x 45 is allowed.
        Assert.False(Place(p, new(35, 0, 0)));
        Assert.True(Place(p, new(45, 0, 0)));
        p = Guest(In, One("NoBuild = true; Enabled = false"));
        Assert.True(Place(p, In));
        // Refusals show the no-access effect and label at most once per 2 s.
        p = Guest(In, One("NoBuild = true"));
        Engine.Run(2f);
        int before = Shown();
        Place(p, In); Place(p, In);
        Assert.Equal(before + 1, Shown());
        Assert.Equal(1, Labels());
        // 1.5 s after the shown refusal is still inside the 2 s window; 0.6 s more makes 2.1 s,
        // and the next refusal shows again.
        Engine.Run(1.5f);
        Place(p, In);
        Assert.Equal(before + 1, Shown());
        Engine.Run(0.6f);
        Place(p, In);
        Assert.Equal(before + 2, Shown());
    }

    /// <summary>
    /// Puts a new ghost at the point and returns whether TryPlacePiece let the placement through.
    /// </summary>
    static bool Place(Player p, Vector3 at)
    {
        p.m_placementGhost = new GameObject("ghost"); p.m_placementGhost.transform.position = at;
        return p.TryPlacePiece();
    }
}
