/*
 * Shared test plumbing: a one-time fixture loads the plug-in through the BepInEx chainloader into
 * a booted world, and an abstract base class gives each test helpers. The helpers spawn and track
 * boars, mount saddles, aim the player, tap keys, reach private plug-in members by reflection and
 * run the separate host program. xUnit builds the fixture once for the "Game" collection and
 * builds a fresh GameTest-derived instance for every test. That instance's constructor clears the
 * message and chat buffers, and its Dispose dismounts the player, destroys everything the test
 * registered and resets the player, so the next test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

/// <summary>
/// Binds the fixture to the "Game" collection, so every test class marked with it shares one
/// GameFixture and runs sequentially rather than in parallel.
/// </summary>
[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>Boots the stand-in game once, with the plug-in loaded from its folder by the chainloader.</summary>
public sealed class GameFixture
{
    /// <summary>
    /// A fresh GUID folder per run, so config files and prefs written by one run are never read by
    /// another.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "boarriding-" + Guid.NewGuid().ToString("N"));
    public readonly BaseUnityPlugin Plugin;
    public readonly Player Player;

    public GameFixture()
    {
        // Runs first, so lines logged by an earlier fixture are not counted by LogCount.
        ManualLogSource.ClearListeners();
        // Both paths are redirected before LoadPlugins runs, because the plug-in binds its config
        // entries while it loads and would otherwise write them elsewhere.
        Paths.ConfigPath = Path.Combine(Dir, "config");
        PlayerPrefs.FilePath = Path.Combine(Dir, "prefs.json");
        // Single() throws unless the plugins folder yields exactly one plug-in, which fails fast
        // on a missing or duplicated build.
        Plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins")).Single();
        Player = StandInWorld.Boot(false);
        // Runs five frames so start-up work in the plug-in and the world has happened before any
        // test touches them.
        Engine.Run(5);
    }
}

[Collection("Game")]
public abstract class GameTest : IDisposable
{
    protected const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    protected readonly GameFixture Game;
    /// <summary>
    /// Objects and ZDOs registered during one test, removed again in Dispose.
    /// </summary>
    private readonly List<GameObject> _spawned = new List<GameObject>();
    private readonly List<ZDO> _zdos = new List<ZDO>();

    protected GameTest(GameFixture game)
    {
        Game = game;
        // Runs before every test, so assertions on Messages and Printed only see what this test
        // produced.
        MessageHud.instance.m_messages.Clear();
        global::Console.instance.m_chatBuffer.Clear();
    }

    protected Player Player => Game.Player;
    protected Type PluginType => Game.Plugin.GetType();
    protected static IList<string> Messages => MessageHud.instance.m_messages;
    protected static IList<string> Printed => global::Console.instance.m_chatBuffer;
    protected static ItemDrop.ItemData SaddleItem => ObjectDB.instance.GetItemPrefab("BoarSaddle").GetComponent<ItemDrop>().m_itemData;

    protected static int LogCount(string text)
    {
        // Lines is locked while it is read, so a line added during the count cannot break the
        // enumeration.
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Count(l => l.Contains(text));
    }

    protected Character Boar(Vector3 at, bool tamed = true, bool saddled = false)
    {
        GameObject go = StandInWorld.Spawn("Boar", at);
        _spawned.Add(go);
        // Taming happens before saddling, so a saddled boar is always also tamed unless tamed is
        // false.
        if (tamed) go.GetComponent<Tameable>().Tame();
        if (saddled) go.GetComponent<Tameable>().UseItem(Player, SaddleItem);
        // Every spawned boar's ZDO is tracked too, so Dispose removes it even after the object has
        // unloaded.
        TrackZdo(go.GetComponent<ZNetView>().GetZDO());
        // One step lets the spawn, taming and saddling take effect before the caller inspects the
        // boar.
        Engine.Step();
        return go.GetComponent<Character>();
    }

    /// <summary>Mounts the boar's saddle as the player's use of it would.</summary>
    protected Sadle Ride(Character boar)
    {
        Sadle saddle = boar.GetComponent<Tameable>().m_saddle;
        saddle.Interact(Player, false, false);
        Engine.Step();
        // Fails the test at once if the interaction did not make this saddle the player's
        // controller.
        Assert.Same(saddle, Player.GetDoodadController());
        return saddle;
    }

    protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    protected GameObject Track(GameObject go)
    {
        _spawned.Add(go);
        return go;
    }

    /// <summary>Has Dispose remove the ZDO as well, with its object if one is loaded: for objects that unload or reload.</summary>
    protected ZDO TrackZdo(ZDO zdo)
    {
        _zdos.Add(zdo);
        return zdo;
    }

    /// <summary>
    /// Aims from 1.6 m above the player's feet, so the look ray starts at eye height and passes
    /// through the given point.
    /// </summary>
    protected void Aim(Vector3 point) => Player.SetLookDir(point - (Player.transform.position + Vector3.up * 1.6f));

    protected static Vector3 Center(Component part) => part.transform.TransformPoint(part.GetComponent<BoxCollider>().center);

    /// <summary>
    /// Modifiers go down before the key and come up after it, and a step runs after each half, so
    /// the game sees one frame with the full chord held and one with everything released.
    /// </summary>
    protected static void Tap(KeyCode key, params KeyCode[] held)
    {
        foreach (KeyCode k in held) Input.Press(k);
        Input.Press(key);
        Engine.Step();
        Input.Release(key);
        foreach (KeyCode k in held) Input.Release(k);
        Engine.Step();
    }

    /// <summary>
    /// A Type argument reads a static field (null instance); any other object reads an instance
    /// field of its own runtime type.
    /// </summary>
    protected object Get(object target, string name) => (target as Type ?? target.GetType()).GetField(name, All).GetValue(target is Type ? null : target);
    /// <summary>
    /// Reads the plug-in's private field holding the config entry, so tests can change and restore
    /// settings directly.
    /// </summary>
    protected ConfigEntry<T> Setting<T>(string name) => (ConfigEntry<T>)PluginType.GetField(name, All).GetValue(Game.Plugin);

    protected object Call(string name, params object[] args)
    {
        MethodInfo method = PluginType.GetMethod(name, All);
        // Static methods are invoked with a null target and instance methods on the loaded
        // plug-in.
        return method.Invoke(method.IsStatic ? null : Game.Plugin, args);
    }

    /// <summary>
    /// Searches inactive children too, but only counts components on the owner's own GameObject, so
    /// a match on a child does not count.
    /// </summary>
    protected static bool Has(Component owner, string typeName) => owner.GetComponentsInChildren<Component>(true).Any(c => c.gameObject == owner.gameObject && c.GetType().Name == typeName);

    protected static string NewDir(params (string file, string text)[] files)
    {
        // Each host run gets its own folder with a BepInEx/config directory, holding any config
        // files the test passes in.
        string dir = Path.Combine(Path.GetTempPath(), "boarriding-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        foreach (var (file, text) in files) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", file), text);
        return dir;
    }

    /// <summary>Runs the host example in a folder of its own and returns what it printed.</summary>
    protected static string RunHost(string workDir, string input, params string[] args)
    {
        // Takes the build configuration from the test output path: for ".../bin/Debug/net10.0/"
        // the trimmed path's parent is ".../bin/Debug", giving "Debug".
        string configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        string host = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../host/bin", configuration, "net10.0/BoarHost.dll"));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(host);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        process.StandardInput.Write(input);
        // Closing standard input gives the host end-of-input after the scripted commands.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        // The player dismounts and inputs are released before anything is destroyed, so no saddle
        // or boar is removed while it is still in use.
        Player.StopDoodadControl();
        Player.AttachStop();
        Input.ReleaseAll();
        Engine.Step();
        // The filter skips entries Unity already reports as destroyed. Networked objects go
        // through ZNetView.Destroy and plain objects through Object.Destroy.
        foreach (GameObject go in _spawned.Where(g => g))
        {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view) view.Destroy();
            else UnityEngine.Object.Destroy(go);
        }
        // Only ZDOs still valid are removed, and any instance loaded for one is destroyed first.
        foreach (ZDO zdo in _zdos.Where(z => z.IsValid()))
        {
            GameObject loaded = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (loaded) UnityEngine.Object.Destroy(loaded);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        // Puts the player back at the origin looking along +z, the starting point the tests'
        // positions are measured from.
        Player.transform.position = Vector3.zero;
        Player.SetLookDir(Vector3.forward);
        Engine.Step();
    }
}
