/*
 * Checks how the plugin turns the vanilla ward into its own piece and registers it. The scene gets
 * one prefab that is built once and reused, and a name clash aborts registration. A headless
 * server or missing shaders get a reduced version, and the build menu gets a single entry with its
 * recipe. Tests wake the vanilla scene and item database in chosen orders through the Vanilla
 * helper, then inspect what the plugin left behind and what it logged.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Hearthveil.Tests;

public sealed class WardPieceTests : PluginTest
{
    [Fact]
    public void TheSceneGetsTheWardBuiltFromTheVanillaWardAndALaterSceneReusesIt()
    {
        Load();
        var scene = Vanilla.WakeScene();
        Make(scene.gameObject);

        // The prefab is in the scene's list yet inactive. The vanilla protection and effect areas
        // are stripped, and the vanilla renderer is hidden in favour of the child model.
        var prefab = scene.GetPrefab("SpawnShield_Ward");
        Assert.Contains(prefab, scene.m_prefabs);
        Assert.False(prefab.activeInHierarchy);
        Assert.Equal("Hearthveil Ward", prefab.GetComponent<Piece>().m_name);
        Assert.NotNull(prefab.GetComponent<ShieldField>());
        Assert.Empty(prefab.GetComponentsInChildren<PrivateArea>(true));
        Assert.Empty(prefab.GetComponentsInChildren<EffectArea>(true));
        Assert.False(prefab.GetComponent<MeshRenderer>().enabled);
        var model = prefab.transform.Find("Hearthveil model");
        // The model is a 24-vertex mesh with a lit glow child, and the icon is 16 pixels wide.
        Assert.Equal(24, model.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
        Assert.True(model.Find("Hearthveil glow").GetComponent<Light>().enabled);
        Assert.Equal(16, prefab.GetComponent<Piece>().m_icon.texture.width);
        // Every collider, inactive ones included, sits on the model object, so none remain
        // elsewhere on the prefab.
        Assert.All(prefab.GetComponentsInChildren<Collider>(true), collider => Assert.Same(model.gameObject, collider.gameObject));

        var later = Vanilla.WakeScene();
        Make(later.gameObject);
        // A second scene gets the identical object, not a rebuilt copy.
        Assert.Same(prefab, later.GetPrefab("SpawnShield_Ward"));
    }

    [Fact]
    public void APrefabHashClashStopsTheRegistration()
    {
        Load();
        // An unrelated prefab with the same name, and so the same hash, joins the vanilla list
        // before the scene wakes.
        var other = new GameObject("SpawnShield_Ward");
        other.transform.SetParent(Vanilla.Root.transform, false);
        Vanilla.Prefabs.Add(other);

        var scene = Vanilla.WakeScene();
        Make(scene.gameObject);
        Assert.Same(other, scene.GetPrefab("SpawnShield_Ward"));
        // The scene's list equals the vanilla list, so nothing of the plugin was added and an
        // error is logged instead.
        Assert.Equal(Vanilla.Prefabs, scene.m_prefabs);
        Assert.Contains("[Error  :Hearthveil] The Hearthveil prefab hash is already in use.", Log.ToString());
    }

    [Fact]
    public void ADedicatedServerGivesTheWardOnlyItsColliders()
    {
        // A null graphics device marks a headless server.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        Load();

        var model = World().transform.Find("Hearthveil model");
        // Only the two box colliders remain, with no renderer and no glow.
        Assert.Equal(2, model.GetComponents<BoxCollider>().Length);
        Assert.Null(model.GetComponent<MeshRenderer>());
        Assert.Null(model.Find("Hearthveil glow"));
    }

    [Fact]
    public void ArtThatFailsLeavesTheVanillaLookWithAWarning()
    {
        // With both shaders unsupported the artwork cannot load; the finally block restores them
        // even when an assertion throws.
        Shader.Find("Standard").isSupported = Shader.Find("Diffuse").isSupported = false;
        try
        {
            Load();
            var prefab = World();
            // The custom model is absent and the vanilla renderer stays visible, but the ward
            // behaviour is still attached.
            Assert.Null(prefab.transform.Find("Hearthveil model"));
            Assert.True(prefab.GetComponent<MeshRenderer>().enabled);
            Assert.NotNull(prefab.GetComponent<ShieldField>());
            Assert.Contains("[Warning:Hearthveil] Could not load the custom ward artwork: The ward needs a supported opaque shader.", Log.ToString());
        }
        finally
        {
            Shader.Find("Standard").isSupported = Shader.Find("Diffuse").isSupported = true;
        }
    }

    [Fact]
    public void TheWardJoinsTheHammerOnceWithItsRecipeWhicheverWakesFirst()
    {
        Load();
        // The database wakes both before and after the scene, so the entry must be added exactly
        // once whichever order occurs.
        Make(Vanilla.WakeDatabase().gameObject);
        Make(Vanilla.WakeScene().gameObject);
        Make(Vanilla.WakeDatabase().gameObject);

        var piece = BuildMenu().Single().GetComponent<Piece>();
        Assert.Equal("Hearthveil Ward", piece.m_name);
        // The recipe, in order, is 10 Wood, 10 Stone and 5 GreydwarfEye, built at the workbench.
        Assert.Equal(["Wood 10", "Stone 10", "GreydwarfEye 5"], piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
        Assert.Equal("piece_workbench", piece.m_craftingStation.name);
    }

    [Fact]
    public void AMissingVanillaAssetLeavesTheBuildMenuWaitingWithAWarning()
    {
        Load();
        // Removing one recipe item from the vanilla list leaves the build menu empty and logs that
        // registration is waiting.
        Vanilla.Items.RemoveAll(item => item.name == "GreydwarfEye");
        Make(Vanilla.WakeScene().gameObject);
        Make(Vanilla.WakeDatabase().gameObject);

        Assert.Empty(BuildMenu());
        Assert.Contains("Hearthveil recipe registration is waiting for vanilla build assets.", Log.ToString());
    }
}
