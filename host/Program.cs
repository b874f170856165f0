// Host example: does the mod loader's and the game's part and no more. It loads the plug-in from
// BepInEx/plugins through the chainloader, starts the stand-in world, spawns a tamed boar in front of
// the player and hands each line of standard input to the game console. "-nographics" starts a
// dedicated server. Config and PlayerPrefs live in the current directory.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

bool dedicated = args.Contains("-nographics");
if (dedicated) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
PlayerPrefs.FilePath = Path.Combine(Directory.GetCurrentDirectory(), "playerprefs.json");
Terminal.Printed += text => System.Console.WriteLine(text);
MessageHud.Shown += text => System.Console.WriteLine("[Message] " + text);

Chainloader.LoadPlugins(Path.Combine(System.AppContext.BaseDirectory, "BepInEx", "plugins"));
Player player = StandInWorld.Boot(dedicated);
Vector3 eye = player ? player.transform.position + Vector3.up * 1.6f : Vector3.zero;
Character boar = StandInWorld.SpawnTamedBoar(player ? player.transform.position + Vector3.forward * 3f : Vector3.zero);
if (player) player.SetLookDir(boar.transform.position + Vector3.up * 0.5f - eye);
Engine.Run(10);

string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.instance.TryRunCommand(line);
    Engine.Run(5);
}
