/*
 * Gives each test a fresh start. The constructor deletes the settings file and routes console
 * output into Log. Load can write a Radius first, then adds the plug-in and makes a player. Make
 * records objects, and Dispose destroys them along with the manager and vanilla root, clears the
 * scene and database singletons, and restores the device type and console. Tests run one at a time
 * because they share this static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hearthveil.Tests;

/// <summary>
/// Loads the plug-in as BepInEx does, beside a fresh set of vanilla prefabs, and afterwards
/// destroys all that the test made, which unloads the plug-in.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected const string ConfigPath = "BepInEx/config/com.spawnshield.valheim.cfg";
    protected readonly StringWriter Log = new();
    protected readonly VanillaPrefabs Vanilla = new();
    protected GameObject Manager, Player;
    private readonly TextWriter console = Console.Out;
    private readonly List<GameObject> made = new();

    protected PluginTest()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // Deleting a file that isn't there does nothing, so every test starts with the defaults
        // unless Load writes a radius.
        File.Delete(ConfigPath);
        Console.SetOut(Log);
    }

    protected void Load(string radius = null)
    {
        // Written before the plug-in is added, since the stub ConfigFile reads its file only in
        // its constructor.
        if (radius != null) File.WriteAllText(ConfigPath, "[Field]\nRadius = " + radius + "\n");
        Manager = new GameObject("BepInEx_Manager");
        Manager.AddComponent(typeof(Plugin));
        Player = Make(new GameObject("Player", typeof(ZNetView), typeof(Humanoid)));
    }

    protected GameObject Make(GameObject gameObject)
    {
        made.Add(gameObject);
        return gameObject;
    }

    /// <summary>Wakes the world's scene and database, and returns the ward from the Hammer's build menu.</summary>
    protected GameObject World()
    {
        Make(Vanilla.WakeScene().gameObject);
        Make(Vanilla.WakeDatabase().gameObject);
        // Single throws unless the first item's build menu holds exactly one piece.
        return BuildMenu().Single();
    }

    protected List<GameObject> BuildMenu() => Vanilla.Items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    protected GameObject Place(GameObject prefab, Vector3 at)
    {
        var placed = Make(Object.Instantiate(prefab));
        placed.transform.position = at;
        return placed;
    }

    protected static string[] PluginPatches() =>
        Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id)).Select(method => method.Name).ToArray();

    public void Dispose()
    {
        // Destroying the manager unloads the plug-in; for a test that never loaded, Manager is
        // null and Destroy returns at once.
        Object.Destroy(Manager);
        foreach (var gameObject in made) Object.Destroy(gameObject);
        Object.Destroy(Vanilla.Root);
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
        Console.SetOut(console);
    }
}
