// The start: does what the loader (BepInEx) and the game do, and no more. It points the config
// folder at its argument, loads the plug-in, starts a listen server with a local player in the
// stand-in game, and runs frames until standard input closes.
using BepInEx;
using Splatform;
using Territory;
using UnityEngine;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
PlatformManager.DistributionPlatform = new DistributionPlatform
{
    LocalUser = new PlatformUser(new PlatformUserID("Steam", "76561198000000001"))
};

// The loader: the plug-in's GameObject; Awake binds the config, loads the texts and patches the game.
new GameObject("BepInEx_Manager").AddComponent<TerritoryPlugin>();

// The game: a listen server (the ZNet.Awake patch loads <config>/Territory/*.cfg), the world,
// the scene (the runtime and totems start), the HUD and the local player.
ZNet.m_isServer = true;
new GameObject("ZNet").AddComponent<ZNet>();
WorldGenerator.instance = new WorldGenerator();
GameHud.CreateHud();
new GameObject("ZNetScene").AddComponent<ZNetScene>();
Minimap.instance.GenerateWorldMap();
Player player = new GameObject("Player").AddComponent<Player>();
player.m_name = "Host";
player.SetLocalPlayer();
player.OnSpawned(false);

var input = Task.Run(() => { while (Console.In.ReadLine() != null) { } });
while (!input.IsCompleted)
{
    Engine.RunFrame();
    Thread.Sleep((int)(Engine.FrameStep * 1000));
}
