// Stand-in for the host game's own types (global namespace): characters, pieces, interactables, the network
// (ZNet, peers, RPCs, packages), the HUD and the minimap, localization. Plain, and only what src/ and a host
// program call. Terrain and the world generator are in GameTerrain.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The game's types are cut down to fields and direct effects: damage subtracts a float from
/// m_health, pickups and placements are counted, and fuel sits in a per-object dictionary of
/// floats. Static instance fields are set in Awake, so each object must exist before code reads its
/// instance. ZNet, ZNetPeer and ZRpc keep peers and calls in lists and send nothing, and GameHud
/// builds the HUD hierarchy in one call.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Always true here; in the game it returns false while a menu, the chat or another text input
    /// has focus.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TakeInput() => true;
}

// The game's own menu: an Escape press (its frame stamped in m_escapeFrame by the host) opens it.
public class Menu : MonoBehaviour
{
    public bool m_visible;
    public int m_escapeFrame = -1;
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { if (m_escapeFrame == Time.frameCount) m_visible = true; }
}

public class HitData
{
    /// <summary>
    /// A single float in this stub; the game's HitData carries m_damage as a DamageTypes struct of
    /// per-type amounts.
    /// </summary>
    public float m_damage = 10f;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_radius = 0.5f;
    public bool IsDead() => m_health <= 0f;
    public float GetRadius() => m_radius;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => m_health -= hit.m_damage;
}

public class Humanoid : Character
{
    public readonly List<GameObject> m_pickedUp = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Pickup(GameObject go) { m_pickedUp.Add(go); return true; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_name = "Player";
    public GameObject m_placementGhost;
    public float m_stamina = 100f, m_eitr = 100f, m_autoPickupRange = 2f;
    public int m_placedPieces, m_tombStones;

    public string GetPlayerName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetLocalPlayer() => m_localPlayer = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSpawned(bool spawnValkyrie) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeath() { m_health = 0f; CreateTombStone(); }
    /// <summary>
    /// Always true here; the game returns true only once enough time has passed since the last
    /// death.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HardDeath() => true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void CreateTombStone() => m_tombStones++;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TryPlacePiece() { m_placedPieces++; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt) => go.GetComponentInParent<Interactable>()?.Interact(this, hold, alt) ?? false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
            if (item != null && Vector3.Distance(item.transform.position, transform.position) <= m_autoPickupRange && item.CanPickup())
                Pickup(item.gameObject);
    }
    /// <summary>
    /// Moves the player at once and never refuses; the game instead starts a teleport that
    /// completes over later frames.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { transform.position = pos; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetRunSpeedFactor() => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetJogSpeedFactor() => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void UseStamina(float v) => m_stamina -= v;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    [MethodImpl(MethodImplOptions.NoInlining)] public void UseEitr(float v) => m_eitr -= v;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HaveEitr(float amount = 0f) => m_eitr > amount;
}

public class Attack
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Start(Humanoid character) => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, Character character)
    {
        var terrainOp = new GameObject("TerrainOp");
        terrainOp.transform.position = hitPoint;
        return terrainOp;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_support = true;
    /// <summary>
    /// Destroys the object at once; the game routes removal through the owner of the piece's
    /// network object.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Remove() => Destroy(gameObject);
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => m_health -= hit.m_damage;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool ApplyDamage(float damage) { m_health -= damage; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HaveSupport() => m_support;
    [MethodImpl(MethodImplOptions.NoInlining)] void OnDestroy() { }
}

public class MineRock : MonoBehaviour
{
    public float m_health = 100f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => m_health -= hit.m_damage;
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => m_health -= hit.m_damage;
}

public class Container : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Opens straight away; the game first checks access to the container and asks the owner of
        // its network object to open it.
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
    public static readonly List<ItemDrop> s_instances = new();
    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) => character.Pickup(gameObject);
    /// <summary>
    /// Always true here; the game can refuse a drop that has only just spawned while
    /// autoPickupDelay is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CanPickup(bool autoPickupDelay = true) => true;
}

public class CraftingStation : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) => true;
}

public class ItemStand : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) => true;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool UseItem(Humanoid user, ItemDrop.ItemData item) => true;
}

public class ArmorStand : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool UseItem(Humanoid user, ItemDrop.ItemData item) => true;
}

public class Door : MonoBehaviour, Interactable
{
    public bool m_open;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) { m_open = !m_open; return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class TeleportWorld : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) => true;
}

// Fuel lives in the ZDO of the piece's ZNetView (added in Awake when the object has none); each update burns
// one unit.
public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    /// <summary>
    /// Burns one unit per call; the game burns fuel by the time elapsed since its last update.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateFireplace() => SetFuel(Math.Max(0f, m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) - 1f));
}

public class Smelter : MonoBehaviour
{
    public float m_maxFuel = 20f;
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateSmelter() => m_nview.GetZDO().Burn();
}

public class CookingStation : MonoBehaviour
{
    public bool m_useFuel = true;
    public float m_maxFuel = 10f;
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateCooking() { if (m_useFuel) m_nview.GetZDO().Burn(); }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new();
    public bool m_owner = true;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    readonly Dictionary<int, float> m_floats = new();
    public void Set(int hash, float value, bool okForNotOwner = false) => m_floats[hash] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    internal void Burn() => Set(ZDOVars.s_fuel, Math.Max(0f, GetFloat(ZDOVars.s_fuel) - 1f));
}

public static class ZDOVars
{
    /// <summary>
    /// string.GetHashCode is randomized per process on .NET Core, so this key can differ between
    /// runs; the game hashes its ZDO keys with a stable string hash.
    /// </summary>
    public static readonly int s_fuel = "fuel".GetHashCode();
}

public class CreatureSpawner : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        var creature = new GameObject("Creature");
        creature.transform.position = transform.position;
        return creature.AddComponent<ZNetView>();
    }
}

public class SpawnSystem
{
    public readonly List<Vector3> m_spawned = new();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Spawn(Vector3 spawnPoint) => m_spawned.Add(spawnPoint);
}

// Server or client is read from the static m_isServer, so set it before adding the component.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new();
    public readonly List<string> m_adminList = new();

    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public List<ZNetPeer> GetPeers() => m_peers;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }
    /// <summary>
    /// Ignores the package and only marks the peer ready; the game reads the peer's details from it
    /// and can refuse the connection.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer != null) peer.m_ready = true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);
    /// <summary>
    /// Only forgets the peers and ignores save; the game's shutdown also saves the world and closes
    /// its connections.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Shutdown(bool save = true) => m_peers.Clear();
}

public class ZSocket
{
    readonly string m_hostName;
    public ZSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public ZSocket m_socket;
    public ZRpc m_rpc;
    public string m_playerName;
    public Vector3 m_refPos;
    public bool m_ready;
    public ZNetPeer(string hostName, string playerName = "")
    {
        m_socket = new ZSocket(hostName);
        m_rpc = new ZRpc(m_socket);
        m_playerName = playerName;
    }
    public bool IsReady() => m_ready;
}

// Sent calls are recorded in m_sent; Deliver hands an incoming call to the handler registered under its name.
// Packages are copied (read position 0) both ways.
public class ZRpc
{
    readonly ZSocket m_socket;
    readonly Dictionary<string, Action<ZRpc, object>> m_handlers = new();
    public readonly List<(string method, object[] args)> m_sent = new();
    public ZRpc(ZSocket socket) => m_socket = socket;
    public ZSocket GetSocket() => m_socket;
    public void Register<T>(string name, Action<ZRpc, T> handler) => m_handlers[name] = (rpc, arg) => handler(rpc, (T)arg);
    public void Invoke(string method, params object[] args) => m_sent.Add((method, args.Select(Copy).ToArray()));
    public bool Deliver(string method, object arg)
    {
        if (!m_handlers.TryGetValue(method, out var handler)) return false;
        handler(this, Copy(arg));
        return true;
    }
    static object Copy(object arg) => arg is ZPackage pkg ? new ZPackage(pkg.GetArray()) : arg;
}

public class ZPackage
{
    readonly MemoryStream m_stream = new();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data); m_stream.Position = 0; }
    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new();
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }
    public static MessageHud instance;
    public TMP_Text m_messageText;
    public GameObject m_biomeFoundPrefab;
    public string m_lastMessage;
    void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool hideIcon = false, bool localize = true)
    {
        m_lastMessage = localize ? Localization.instance.Localize(text) : text;
        Console.WriteLine(m_lastMessage);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_containerName;
    public RectTransform m_player;
    public Button m_takeAllButton;
    public Scrollbar m_recipeListScroll;
    public Container m_currentContainer;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Show(Container container, int activeGroup = 1) => m_currentContainer = container;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hide() => CloseContainer();
    [MethodImpl(MethodImplOptions.NoInlining)] public void CloseContainer() => m_currentContainer = null;
}

// The map covers m_textureSize pixels of m_pixelSize metres, centred on the world origin. m_pointerWorldPos is
// the world point under the mouse on the large map; m_explored answers IsExplored.
public class Minimap : MonoBehaviour
{
    public enum MapMode { Small, Large }
    public static Minimap instance;
    public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
    public RawImage m_mapImageSmall;
    public Texture2D m_mapTexture, m_heightTexture;
    public int m_textureSize = 256;
    public float m_pixelSize = 12f;
    public MapMode m_mode = MapMode.Small;
    public Vector3 m_pointerWorldPos;
    public bool m_explored = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize);
        m_heightTexture = new Texture2D(m_textureSize, m_textureSize);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadMapData() { }
    // Biome colours and, in the red channel of the height texture, heights.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateWorldMap()
    {
        WorldGenerator world = WorldGenerator.instance;
        for (int y = 0; y < m_textureSize; y++)
            for (int x = 0; x < m_textureSize; x++)
            {
                float wx = (x - m_textureSize / 2) * m_pixelSize, wy = (y - m_textureSize / 2) * m_pixelSize;
                m_mapTexture.SetPixel(x, y, Heightmap.GetBiomeColor(world.GetBiome(wx, wy)));
                m_heightTexture.SetPixel(x, y, new Color(world.GetPregenerationHeight(wx, wy), 0f, 0f));
            }
        m_mapTexture.Apply();
        m_heightTexture.Apply();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiome(Player player)
    {
        bool large = m_mode == MapMode.Large;
        Vector3 point = large ? m_pointerWorldPos : player.transform.position;
        string name = "$biome_" + WorldGenerator.instance.GetBiome(point.x, point.z).ToString().ToLower();
        (large ? m_biomeNameLarge : m_biomeNameSmall).text = !large || IsExplored(point) ? Localization.instance.Localize(name) : "";
    }
    /// <summary>
    /// Returns m_explored for every point; the game looks the point up in its explored-area data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsExplored(Vector3 worldPos) => m_explored;
}

public class Billboard : MonoBehaviour
{
    public bool m_vertical = true, m_invert;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    float m_end = -1f;
    public void Trigger() => m_end = Time.time + m_timeout;
    void Update() { if (m_end >= 0f && Time.time >= m_end) Destroy(gameObject); }
}

public class UIGamePad : MonoBehaviour { }

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool m_visible;
    public static void Show() => m_visible = true;
}

public static class Utils
{
    public enum IterativeSearchType { BreadthFirst }
    public static int RoundToInt(float value) => (int)Math.Round(value);
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType)
    {
        var queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform current = queue.Dequeue();
            for (int i = 0; i < current.childCount; i++)
            {
                Transform child = current.GetChild(i);
                if (child.name == aName) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }
}

// The game's texts: "$token" (letters, digits, _) is replaced by its translation when there is one, then $1,
// $2... by the words. Keys are added without the "$". Seeded with the game's own words that src/ shows.
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    readonly Dictionary<string, string> m_words = new()
    {
        ["KEY_Use"] = "E", ["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp",
        ["biome_mountain"] = "Mountain", ["biome_plains"] = "Plains", ["biome_mistlands"] = "Mistlands",
        ["biome_ashlands"] = "Ashlands", ["biome_deepnorth"] = "Deep North", ["biome_ocean"] = "Ocean",
    };
    public void AddWord(string key, string value) => m_words[key] = value;
    public string Localize(string text, params string[] words)
    {
        text = Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
        return Regex.Replace(text, @"\$(\d+)", m => int.TryParse(m.Groups[1].Value, out int n) && n >= 1 && n <= words.Length ? words[n - 1] : m.Value);
    }
}

// The game's HUD as its scene holds it: a canvas with the inventory (container name, player panel, take-all
// button, recipe scrollbar), the message HUD (message text, biome-found banner prefab), the minimap (biome
// labels, small map image), the named UI sprites, one font, and the event system.
public static class GameHud
{
    public static void CreateHud()
    {
        var font = new TMP_FontAsset { name = "AveriaSerifLibre-Bold" };
        Sprite NewSprite(string name) => new() { name = name, border = new Vector4(8f, 8f, 8f, 8f) };
        GameObject Child(string name, Transform parent) { var g = new GameObject(name); g.transform.SetParent(parent, false); return g; }
        TMP_Text Label(string name, Transform parent) { var t = Child(name, parent).AddComponent<TextMeshProUGUI>(); t.font = font; return t; }
        Image Picture(string name, Transform parent, Sprite sprite) { var i = Child(name, parent).AddComponent<Image>(); i.sprite = sprite; i.type = Image.Type.Sliced; return i; }

        var gui = new GameObject("GUI");
        gui.SetActive(false);
        gui.AddComponent<Canvas>();

        InventoryGui inventory = Child("Inventory_screen", gui.transform).AddComponent<InventoryGui>();
        inventory.m_containerName = Label("container_name", inventory.transform);
        inventory.m_player = (RectTransform)Child("Player", inventory.transform).transform;
        Picture("Bkg", inventory.m_player, NewSprite("woodpanel_512x512"));
        Picture("sunken", inventory.m_player, NewSprite("panel_interior_bkg_128"));
        GameObject takeAll = Picture("TakeAll", inventory.transform, NewSprite("button")).gameObject;
        inventory.m_takeAllButton = takeAll.AddComponent<Button>();
        takeAll.AddComponent<ContentSizeFitter>();
        Label("Text", takeAll.transform).text = "Take all";
        Child("gamepad_hint", takeAll.transform).AddComponent<UIGamePad>();
        Image scroll = Picture("RecipeScroll", inventory.transform, null);
        inventory.m_recipeListScroll = scroll.gameObject.AddComponent<Scrollbar>();
        inventory.m_recipeListScroll.handleRect = Picture("Handle", scroll.transform, null).rectTransform;

        MessageHud hud = Child("HudRoot", gui.transform).AddComponent<MessageHud>();
        hud.m_messageText = Label("TopLeftMessage", hud.transform);
        hud.m_biomeFoundPrefab = new GameObject("BiomeFound");
        GameObject banner = Child("Animation", hud.m_biomeFoundPrefab.transform);
        banner.AddComponent<Animator>();
        Label("Title", banner.transform).fontSize = 48f;

        Minimap map = Child("Minimap", gui.transform).AddComponent<Minimap>();
        map.m_mapImageSmall = Child("small", map.transform).AddComponent<RawImage>();
        map.m_biomeNameSmall = Label("biome", map.m_mapImageSmall.transform);
        map.m_biomeNameLarge = Label("biome", Child("large", map.transform).transform);

        gui.SetActive(true);
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
    }
}
