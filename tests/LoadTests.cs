using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hearthveil.Tests;

public sealed class LoadTests : PluginTest
{
    private static bool breakPatching;

    [Fact]
    public void LoadingBindsTheSettingsAppliesEveryPatchAndLogs()
    {
        Load();

        var config = File.ReadAllText(ConfigPath);
        Assert.Contains("[Field]", config);
        Assert.Contains("Radius = 40", config);
        Assert.Contains("ShowDome = true", config);
        // Counts patched methods, not patches, since PluginPatches yields one name per method.
        Assert.Equal(11, PluginPatches().Length);
        Assert.Contains("[Info   :Hearthveil] Hearthveil loaded.", Log.ToString());
    }

    [Fact]
    public void AFailedPatchUndoesTheOthersAndRethrows()
    {
        var blocker = new Harmony("tests.blocker");
        blocker.Patch(AccessTools.Method(typeof(SpawnArea), "FindSpawnPoint"), transpiler: new HarmonyMethod(typeof(LoadTests), nameof(Break)));
        // Set only after the blocker's own patch so that one succeeds; Harmony reruns every
        // transpiler of a method each time it is patched again, so Break throws when Load patches
        // FindSpawnPoint.
        breakPatching = true;
        try
        {
            Assert.ThrowsAny<Exception>(() => Load());
            Assert.Empty(PluginPatches());
            Assert.DoesNotContain("Hearthveil loaded.", Log.ToString());
        }
        finally
        {
            breakPatching = false;
            blocker.UnpatchAll("tests.blocker");
        }
    }

    private static IEnumerable<CodeInstruction> Break(IEnumerable<CodeInstruction> code) =>
        breakPatching ? throw new InvalidOperationException("The method can't be patched.") : code;

    [Fact]
    public void UnloadingRemovesThePatchesAndDestroysThePrefabArtAndClips()
    {
        Load();
        var prefab = World();
        var model = prefab.transform.Find("Hearthveil model");
        var litMaterials = model.GetComponent<MeshRenderer>().sharedMaterials;
        var mesh = model.GetComponent<MeshFilter>().sharedMesh;
        var icon = prefab.GetComponent<Piece>().m_icon;
        var ward = Place(prefab, default);
        // 0.1 s makes five frames of 0.02 s, and the first of them runs Start on the placed ward.
        Time.Advance(0.1f);
        ward.GetComponent<ShieldField>().Interact(Player.GetComponent<Humanoid>(), false, false);
        var offMaterials = ward.transform.Find("Hearthveil model").GetComponent<MeshRenderer>().sharedMaterials;
        var clip = ward.GetComponent<AudioSource>().clip;

        Object.Destroy(Manager);

        Assert.Empty(PluginPatches());
        Assert.False(prefab);
        Assert.False(mesh);
        Assert.False(icon);
        Assert.False(icon.texture);
        Assert.False(clip);
        Assert.All(litMaterials, material => Assert.False(material));
        Assert.All(offMaterials, material => Assert.False(material));
    }
}
