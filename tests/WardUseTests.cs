/*
 * Covers using a placed ward. A plain use toggles power, and with it the model's tint, its glow
 * and a chime. An alternate use toggles the radius dome for every ward, and power is stored in the
 * ward's network data so other peers follow it. Helpers place a ward at the origin, let 0.1 s
 * pass, use it as the local player and read the first hover-text line, which carries the state.
 * Further tests cover a ward without network data and a headless server, where only switching
 * remains.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Hearthveil.Tests;

public sealed class WardUseTests : PluginTest
{
    /// <summary>
    /// The same stable hash as the ward's power entry, so tests can read and write the stored state
    /// directly.
    /// </summary>
    private static readonly int PowerKey = "SpawnShield_Powered".GetStableHashCode();

    private GameObject PlaceWard()
    {
        var ward = Place(World(), default);
        Time.Advance(0.1f);
        return ward;
    }

    private bool Use(GameObject ward, bool hold = false, bool alt = false) =>
        ward.GetComponent<ShieldField>().Interact(Player.GetComponent<Humanoid>(), hold, alt);

    /// <summary>
    /// The first hover line is the name with its state, such as Powered or Off.
    /// </summary>
    private static string State(GameObject ward) => ward.GetComponent<Hoverable>().GetHoverText().Split('\n')[0];

    [Fact]
    public void UseTurnsTheWardOffAndOnWithItsLookAndAChime()
    {
        Load();
        var ward = PlaceWard();
        var model = ward.transform.Find("Hearthveil model");
        var renderer = model.GetComponent<MeshRenderer>();
        var light = model.Find("Hearthveil glow").GetComponent<Light>();
        var lit = renderer.sharedMaterials;
        Assert.Equal("Hearthveil Ward (Powered)\n[<color=yellow><b>E</b></color>] Turn off\n" +
            "[<color=yellow><b>Left Shift + E</b></color>] Hide shield radius", ward.GetComponent<Hoverable>().GetHoverText());
        Assert.Null(ward.GetComponent<AudioSource>());

        // A held use is refused; only a fresh press switches.
        Assert.False(Use(ward, hold: true));
        Assert.True(Use(ward));
        Assert.Equal("Hearthveil Ward (Off)", State(ward));
        // When off, the first material's red channel drops to 0.27 of the lit value, within five
        // decimal places, and the glow goes dark.
        Assert.Equal(lit[0].color.r * 0.27f, renderer.sharedMaterials[0].color.r, 5);
        Assert.False(light.enabled);
        // The audio source appears only with the first switch; none exists before it.
        var audio = ward.GetComponent<AudioSource>();
        Assert.Equal("Hearthveil power off", audio.clip.name);
        Assert.True(audio.isPlaying);

        // One second is enough for the chime to end.
        Time.Advance(1);
        Assert.False(audio.isPlaying);
        Use(ward);
        Assert.Equal("Hearthveil Ward (Powered)", State(ward));
        // Powering on restores the very same material array, not a copy with restored colours.
        Assert.Same(lit, renderer.sharedMaterials);
        Assert.True(light.enabled);
        Assert.Equal("Hearthveil power on", audio.clip.name);
        Assert.True(audio.isPlaying);
    }

    [Fact]
    public void APeerThatDoesNotOwnTheWardSwitchesItThroughTheOwnerAndSeesTheOwnersChanges()
    {
        Load();
        var ward = PlaceWard();
        var zdo = ward.GetComponent<ZNetView>().GetZDO();
        // Owner 2 makes the local peer a non-owner.
        zdo.SetOwner(2);

        Use(ward);
        // The request reached the owner, whose stored power is now false.
        Assert.False(zdo.GetBool(PowerKey, true));
        var audio = ward.GetComponent<AudioSource>();
        Time.Advance(1);
        // A repeated off request changes nothing, so no chime plays again.
        ward.GetComponent<ZNetView>().InvokeRPC("SpawnShield_SetPower", false);
        Assert.False(audio.isPlaying);

        // The stored value is written directly; within 0.3 s the local ward shows the glow and
        // plays the power-on chime.
        zdo.Set(PowerKey, true);
        Time.Advance(0.3f);
        Assert.True(ward.transform.Find("Hearthveil model").Find("Hearthveil glow").GetComponent<Light>().enabled);
        Assert.Equal("Hearthveil power on", audio.clip.name);
        Assert.True(audio.isPlaying);
    }

    [Fact]
    public void AWardWithoutNetworkDataDoesNothing()
    {
        Load();
        var other = Make(new GameObject("Ward", typeof(ShieldField)));
        Time.Advance(0.1f);

        // Without a ZNetView the behaviour disables itself, shows empty hover text and refuses
        // use.
        Assert.False(other.GetComponent<ShieldField>().enabled);
        Assert.Equal("", other.GetComponent<Hoverable>().GetHoverText());
        Assert.False(Use(other));
    }

    [Fact]
    public void ADedicatedServerSwitchesTheWardWithoutLookSoundOrDome()
    {
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        Load();
        var ward = PlaceWard();

        Assert.True(Use(ward));
        // Switching still works, yet after two uses there is neither an audio source nor a dome.
        Assert.Equal("Hearthveil Ward (Off)", State(ward));
        Use(ward);
        Assert.Null(ward.GetComponent<AudioSource>());
        Assert.Null(ward.transform.Find("Hearthveil dome"));
    }

    private static LineRenderer[] Dome(GameObject ward)
    {
        var dome = ward.transform.Find("Hearthveil dome");
        // A dome that is missing or hidden counts as having no lines.
        return dome && dome.gameObject.activeSelf ? dome.GetComponentsInChildren<LineRenderer>() : [];
    }

    [Fact]
    public void AltUseHidesAndShowsTheDomeOfEveryWardWhichFollowsPowerAndRadius()
    {
        Load();
        var prefab = World();
        var first = Place(prefab, default);
        var second = Place(prefab, new Vector3(100, 0, 0));
        Time.Advance(0.1f);
        var lines = Dome(first);
        Assert.Equal(5, lines.Length);
        Assert.Equal(40, lines[0].GetPosition(0).x, 3);
        Assert.Equal(-40, lines[1].GetPosition(95).x, 3);

        // Alt use returns true, hides the domes of both wards and writes ShowDome = false to the
        // config file, so the setting is shared. Alt use on the other ward then shows both again.
        Assert.True(Use(first, alt: true));
        Assert.Empty(Dome(first));
        Assert.Empty(Dome(second));
        Assert.Contains("ShowDome = false", File.ReadAllText(ConfigPath));
        Use(second, alt: true);
        Assert.Equal(5, Dome(first).Length);

        // Turning power off hides only that ward's dome.
        Use(first);
        Assert.Empty(Dome(first));
        Assert.Equal(5, Dome(second).Length);

        var drawn = second.transform.Find("Hearthveil dome");
        // Changing the radius setting to 60 destroys the drawn dome within 0.3 s, so the old
        // reference tests false, and the dome is redrawn at 60.
        Manager.GetComponent<Plugin>().Config.Bind("Field", "Radius", 40f).Value = 60;
        Time.Advance(0.3f);
        Assert.False(drawn);
        Assert.Equal(60, Dome(second)[0].GetPosition(0).x, 3);
    }
}
