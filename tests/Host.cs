// The host's part for the tests, as the example does it: one plug-in a process, a config folder
// of its own, a listen server or a client, the HUD, the world and the local player.
using System.Text;
using BepInEx;
using Splatform;
using Territory;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

static class Host
{
    internal const string HostId = "Steam_76561198000000001", GuestId = "Steam_76561198000000002", OtherId = "Steam_76561198000000003";
    internal static readonly string Config = Path.Combine(Path.GetTempPath(), "territory-tests-" + Guid.NewGuid().ToString("N"));
    internal static string Folder => Path.Combine(Config, "Territory");
    internal static readonly StringBuilder Log = new();
    internal static TerritoryPlugin Plugin;
    internal static Player Player;

    static Host()
    {
        Directory.CreateDirectory(Folder);
        Paths.ConfigPath = Config;
        Console.SetOut(new LogWriter());
        Local(HostId);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<TerritoryPlugin>();
        WorldGenerator.instance = new WorldGenerator();
        GameHud.CreateHud();
        Engine.Run(4f);
    }

    internal static void Local(string id) =>
        PlatformManager.DistributionPlatform = new DistributionPlatform { LocalUser = new PlatformUser(Parse(id)) };

    static PlatformUserID Parse(string id) { PlatformUserID.TryParse(id, out var parsed); return parsed; }

    /// Writes the territory files (name → content), leaving no others.
    internal static void Files(params (string name, string text)[] files)
    {
        foreach (string old in Directory.GetFiles(Folder)) File.Delete(old);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(Folder, name + ".cfg"), text);
    }

    internal static string Cfg(string id, string settings = "", float x = 0, float z = 0) =>
        $"[{id}]\nName = {id}\nCoordinates = {x}, {z}\n{settings.Replace("; ", "\n")}\n";

    /// Starts the world as the game does: ZNet (its Awake patch loads the files on a server), the
    /// scene (runtime and totems) and, unless asked not to, the local player at the given point.
    internal static void Start(bool server = true, Vector3? at = null, bool player = true)
    {
        Stop();
        Log.Clear();
        ZNet.m_isServer = server;
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        if (player)
        {
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_name = "Host";
            Player.transform.position = at ?? new Vector3(500, 0, 500);
            Player.SetLocalPlayer();
            Player.OnSpawned(false);
        }
        Engine.RunFrame();
    }

    internal static void Stop()
    {
        if (ZNet.instance != null)
        {
            ZNet.instance.Shutdown();
            UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        }
        if (ZNetScene.instance != null) UnityEngine.Object.Destroy(ZNetScene.instance.gameObject);
        if (Player != null) UnityEngine.Object.Destroy(Player.gameObject);
        Player.m_localPlayer = null;
        Player = null;
    }

    /// What a listen server publishes for these territory files.
    internal static string Snapshot((string name, string text)[] files, bool player = true)
    {
        Local(HostId);
        Files(files);
        Start(player: player);
        return TerritoryPlugin.StateSync.Value;
    }

    /// A client world whose local user is id, with the server's snapshot received as ServerSync delivers it.
    internal static void Client(string id, string snapshot, Vector3? at = null)
    {
        Local(id);
        Start(server: false, at: at);
        TerritoryPlugin.StateSync.Value = snapshot;
    }

    /// Real time matters for the file watchers: 0.1 s of frames and 0.1 s of sleep a step, bounded.
    internal static bool Wait(Func<bool> done, int tenths = 40)
    {
        for (int i = 0; i < tenths && !done(); i++) { Engine.Run(0.1f); Thread.Sleep(100); }
        return done();
    }

    /// Moves the local player and lets the runtime's presence check run.
    internal static void Walk(Vector3 to)
    {
        Player.transform.position = to;
        Engine.Run(0.6f);
    }

    /// A connected, verified and ready client of this server.
    internal static ZNetPeer Join(string id, string name, bool admin = false)
    {
        var peer = new ZNetPeer(id, name);
        if (admin) ZNet.instance.m_adminList.Add(id);
        ZNet.instance.OnNewConnection(peer);
        peer.m_rpc.Deliver("RD_Territory_Version", "1.0.3");
        peer.m_rpc.Deliver("PeerInfo", new ZPackage());
        return peer;
    }

    internal static string Read(string name) => File.ReadAllText(Path.Combine(Folder, name + ".cfg"));

    sealed class LogWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (Log) Log.Append(value); }
    }
}
