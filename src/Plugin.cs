/*
 * Adds a buildable ward, cloned from the vanilla guard_stone prefab, that while powered stops
 * hostile creatures from spawning inside its radius, keeps hostile creatures there from targeting,
 * alerting and attacking, and cancels hostile damage to player-placed pieces. Plugin binds the
 * config and applies every Harmony patch in the assembly on load. The ZNetScene.Awake postfix
 * builds and registers the ward prefab and then its recipe, and the ObjectDB.Awake postfix
 * registers the recipe again. Each live ShieldField joins a static set that Covers scans, and the
 * spawn, AI, attack and damage patches all go through Covers and IsHostile. Power state lives in
 * each ward's ZDO, so only the owner writes it and other peers ask the owner by RPC.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Hearthveil;

[BepInPlugin(Plugin.Id, "Hearthveil", "1.3.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the plugin id and as the Harmony id, so UnpatchAll(Id) removes only this
    /// plugin's patches.
    /// </summary>
    public const string Id = "com.spawnshield.valheim";
    /// <summary>
    /// Its stable hash is the key in the scene's named-prefab dictionary and the value
    /// ShieldField.Start compares against the ZDO prefab.
    /// </summary>
    internal const string PrefabName = "SpawnShield_Ward";
    /// <summary>
    /// Set in Awake; the static patch classes and helpers reach the plugin through it, so they rely
    /// on Awake having run first.
    /// </summary>
    private static Plugin instance;
    private static ConfigEntry<float> radius;
    private static ConfigEntry<bool> showDome;

    private Harmony harmony;
    private GameObject prefabRoot, wardPrefab;
    private WardAppearance appearance;
    private AudioClip powerOnSound, powerOffSound;

    /// <summary>
    /// Clamps again even though the config has an acceptable range, so a hand-edited 100 reads as
    /// 80. NaN gets its own check because Mathf.Clamp only compares against the bounds and would
    /// pass NaN through; it falls back to the 40 default.
    /// </summary>
    internal static float Radius
    {
        get
        {
            var value = radius.Value;
            if (!float.IsNaN(value)) return Mathf.Clamp(value, 10f, 80f);
            return 40f;
        }
    }
    internal static bool ShowDome => showDome.Value;

    /// <summary>
    /// Writes the config entry, so the choice persists for this client only; callers must refresh
    /// the wards' visuals themselves, as Interact does.
    /// </summary>
    internal static void ToggleDome()
    {
        showDome.Value = !showDome.Value;
    }

    /// <summary>
    /// Does nothing while appearance is null, which is the case until RegisterPrefab has built the
    /// prefab.
    /// </summary>
    internal static void SetModelPower(MeshRenderer renderer, bool powered)
    {
        instance.appearance?.SetPower(renderer, powered);
    }

    /// <summary>
    /// Each clip is synthesized on first request and cached on the plugin; the Unity null check
    /// also rebuilds a clip that was destroyed. OnDestroy frees both.
    /// </summary>
    internal static AudioClip GetPowerSound(bool powered)
    {
        if (powered)
        {
            if (!instance.powerOnSound) instance.powerOnSound = CreatePowerSound("Hearthveil power on", 392, 659.25f);
            return instance.powerOnSound;
        }
        if (!instance.powerOffSound) instance.powerOffSound = CreatePowerSound("Hearthveil power off", 523.25f, 261.63f);
        return instance.powerOffSound;
    }

    /// <summary>
    /// Half a second of mono audio: 24000 / 2 = 12000 samples. The second note is offset by 0.115
    /// s, so both tones overlap.
    /// </summary>
    private static AudioClip CreatePowerSound(string clipName, float firstNote, float secondNote)
    {
        const int sampleRate = 24000;
        var samples = new float[sampleRate / 2];
        for (var i = 0; i < samples.Length; i++)
        {
            var time = i / (float)sampleRate;
            samples[i] = ChimeNote(time, firstNote, 12) + ChimeNote(time - 0.115f, secondNote, 10);
        }

        var clip = AudioClip.Create(clipName, samples.Length, 1, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Returns 0 for negative time, which keeps the delayed note silent before its start. The
    /// envelope rises over the first 8 ms and falls linearly to zero across the 65 ms ending at
    /// 0.38 s; at 0.004 s the attack factor is 0.5, and at 0.35 s the release factor is 0.03 /
    /// 0.065 ≈ 0.46. On top of that comes exponential decay, plus a second harmonic and a slightly
    /// detuned third.
    /// </summary>
    private static float ChimeNote(float time, float frequency, float decay)
    {
        if (time < 0) return 0;
        var angle = 2 * Mathf.PI * frequency * time;
        var envelope = Mathf.Clamp01(time / 0.008f) * Mathf.Clamp01((0.38f - time) / 0.065f);
        return 0.27f * envelope * Mathf.Exp(-decay * time)
            * (Mathf.Sin(angle) + 0.30f * Mathf.Sin(2 * angle) + 0.12f * Mathf.Sin(3.01f * angle));
    }

    private void Awake()
    {
        instance = this;
        radius = Config.Bind("Field", "Radius", 40f,
            new ConfigDescription("Horizontal ward protection radius in meters. Use the same value on every multiplayer peer.",
                new AcceptableValueRange<float>(10f, 80f)));
        showDome = Config.Bind("Field", "ShowDome", true,
            "Show the blue shield boundary and arches on this client.");
        harmony = new Harmony(Id);
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Hearthveil loaded.");
        }
        catch (Exception)
        {
            // If PatchAll fails partway, the patches it already applied are removed before
            // rethrowing, so the game is not left half patched.
            harmony.UnpatchAll(Id);
            throw;
        }
    }

    private void OnDestroy()
    {
        harmony?.UnpatchAll(Id);
        if (prefabRoot) Destroy(prefabRoot);
        appearance?.Dispose();
        if (powerOnSound) Destroy(powerOnSound);
        if (powerOffSound) Destroy(powerOffSound);
    }

    /// <summary>
    /// Runs on every ZNetScene.Awake. The clone is built only once and reused, but it is added to
    /// each new scene's prefab list and dictionary.
    /// </summary>
    private void RegisterPrefab(ZNetScene scene, Dictionary<int, GameObject> prefabs)
    {
        var hash = PrefabName.GetStableHashCode();
        // On a hash collision the ward stays unregistered rather than overwriting another prefab.
        if (prefabs.ContainsKey(hash))
        {
            Logger.LogError("The Hearthveil prefab hash is already in use.");
            return;
        }

        if (!wardPrefab)
        {
            var source = scene.GetPrefab("guard_stone");
            if (!source) { Logger.LogError("Could not find the vanilla ward prefab (guard_stone)."); return; }

            // The clone lives under an inactive parent, so its components do not run Awake while
            // they are being stripped, even after the clone itself is set active.
            // DontDestroyOnLoad keeps it across scene reloads.
            prefabRoot = new GameObject("Hearthveil prefabs");
            prefabRoot.SetActive(false);
            DontDestroyOnLoad(prefabRoot);

            wardPrefab = Instantiate(source, prefabRoot.transform, false);
            wardPrefab.name = PrefabName;
            wardPrefab.SetActive(true);

            // Removes the vanilla ward's PrivateArea and EffectArea behaviour, and first disables
            // the trigger colliders that sit on the EffectArea objects.
            foreach (var privateArea in wardPrefab.GetComponentsInChildren<PrivateArea>(true)) DestroyImmediate(privateArea);
            foreach (var effectArea in wardPrefab.GetComponentsInChildren<EffectArea>(true))
            {
                foreach (var collider in effectArea.GetComponents<Collider>())
                    if (collider.isTrigger) collider.enabled = false;
                DestroyImmediate(effectArea);
            }

            var piece = wardPrefab.GetComponent<Piece>();
            piece.m_name = "Hearthveil Ward";
            piece.m_description = "Blocks hostile spawns, calms hostile creatures, and protects nearby player-built pieces.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = (Piece.UsageTagFlags)32769;
            appearance = new WardAppearance();
            // An artwork failure is only logged; registration still finishes and the ShieldField
            // is still added.
            try { appearance.Apply(wardPrefab, piece); }
            catch (Exception wardAppearanceError) { Logger.LogWarning("Could not load the custom ward artwork: " + wardAppearanceError.Message); }

            wardPrefab.AddComponent<ShieldField>();
        }

        scene.m_prefabs.Add(wardPrefab);
        prefabs.Add(hash, wardPrefab);
        RegisterRecipe(ObjectDB.instance);
    }

    /// <summary>
    /// Called from both Awake postfixes because either can run first. It returns early until
    /// ObjectDB, the prefab and every needed item and workbench exist, and the Contains check keeps
    /// repeated calls from adding duplicate menu entries.
    /// </summary>
    private void RegisterRecipe(ObjectDB database)
    {
        if (!database || !wardPrefab) return;
        var hammer = database.GetItemPrefab("Hammer");
        var wood = database.GetItemPrefab("Wood");
        var stone = database.GetItemPrefab("Stone");
        var greydwarfEye = database.GetItemPrefab("GreydwarfEye");
        // ZNetScene.instance is dereferenced here without a check, which is why BuildMenuPatch
        // tests it before calling.
        var workbench = ZNetScene.instance.GetPrefab("piece_workbench");
        if (!hammer || !wood || !stone || !greydwarfEye || !workbench)
        {
            Logger.LogWarning("Hearthveil recipe registration is waiting for vanilla build assets.");
            return;
        }

        var piece = wardPrefab.GetComponent<Piece>();
        piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10, m_recover = true },
            new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 10, m_recover = true },
            new Piece.Requirement { m_resItem = greydwarfEye.GetComponent<ItemDrop>(), m_amount = 5, m_recover = true },
        };

        var buildMenu = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        if (!buildMenu.m_pieces.Contains(wardPrefab))
        {
            buildMenu.m_pieces.Add(wardPrefab);
            Logger.LogInfo("Registered Hearthveil Ward in the Hammer build menu.");
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class NetworkPrefabPatch
    {
        /// <summary>
        /// ___m_namedPrefabs is Harmony's injection of ZNetScene's private named-prefab dictionary.
        /// </summary>
        private static void Postfix(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
        {
            instance.RegisterPrefab(__instance, ___m_namedPrefabs);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class BuildMenuPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            if (ZNetScene.instance) instance.RegisterRecipe(__instance);
        }
    }
}

public sealed class ShieldField : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// This key name must stay equal to the one in the saved network data, or existing wards lose
    /// their power state.
    /// </summary>
    private static readonly int PowerKey = "SpawnShield_Powered".GetStableHashCode();
    /// <summary>
    /// Shared by all wards on this peer; Covers iterates it on every query, and each ward adds
    /// itself in Start and removes itself in OnDestroy.
    /// </summary>
    private static readonly HashSet<ShieldField> PlacedWards = new HashSet<ShieldField>();
    private static readonly int WardHash = Plugin.PrefabName.GetStableHashCode();
    private const string PowerRpc = "SpawnShield_SetPower";
    private ZNetView view;
    private MeshRenderer modelRenderer;
    private Light crystalLight;
    private AudioSource powerAudio;
    private bool? shownPower;
    private GameObject visual;
    private Material material;
    private float drawnRadius;
    /// <summary>
    /// A missing key reads as true, so a newly placed ward starts powered.
    /// </summary>
    private bool IsPowered => view && view.IsValid() && view.GetZDO().GetBool(PowerKey, true);

    /// <summary>
    /// Only objects with a valid ZDO whose prefab hash is the ward's are registered, and the rest
    /// disable themselves. Visual setup is skipped when there is no graphics device, as on a
    /// headless server.
    /// </summary>
    private void Start()
    {
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || view.GetZDO().GetPrefab() != WardHash)
        {
            enabled = false;
            return;
        }
        PlacedWards.Add(this);
        view.Register<bool>(PowerRpc, OnPowerRequested);

        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            var modelPiece = transform.Find(WardAppearance.ModelName);
            if (modelPiece)
            {
                modelRenderer = modelPiece.GetComponent<MeshRenderer>();
                var glow = modelPiece.Find(WardAppearance.GlowName);
                if (glow) crystalLight = glow.GetComponent<Light>();
            }
            RefreshState();
            // Polling every 0.2 s picks up power changes that other peers write to the ZDO, since
            // only the owner's RPC handler refreshes immediately.
            InvokeRepeating(nameof(RefreshState), 0.2f, 0.2f);
        }
    }

    private void OnDestroy()
    {
        PlacedWards.Remove(this);
        if (material) Destroy(material);
    }

    public string GetHoverName() => "Hearthveil Ward";
    public float GetHoverOffset() => 0;
    public string GetHoverText()
    {
        if (!view || !view.IsValid()) return "";
        var state = IsPowered ? "Powered" : "Off";
        var power = IsPowered ? "Turn off" : "Turn on";
        var dome = Plugin.ShowDome ? "Hide shield radius" : "Show shield radius";
        return Localization.instance.Localize(
            "Hearthveil Ward (" + state + ")\n[<color=yellow><b>$KEY_Use</b></color>] " + power +
            "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + dome);
    }

    /// <summary>
    /// The alternate use toggles the dome setting locally and redraws every ward. A plain use flips
    /// power, directly when this peer owns the ward and otherwise through an RPC to the owner. A
    /// held use is ignored.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !user || !view || !view.IsValid()) return false;
        if (alt)
        {
            Plugin.ToggleDome();
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                foreach (var ward in PlacedWards)
                    if (ward && ward.isActiveAndEnabled) ward.UpdateVisual();
            return true;
        }
        var powered = !IsPowered;
        if (view.IsOwner()) OnPowerRequested(0, powered);
        else view.InvokeRPC(PowerRpc, powered);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// Only the owner writes, and requests that would not change the state are dropped, so
    /// duplicate or stale RPCs are harmless.
    /// </summary>
    private void OnPowerRequested(long sender, bool powered)
    {
        if (!view || !view.IsValid() || !view.IsOwner() || IsPowered == powered) return;
        view.GetZDO().Set(PowerKey, powered);
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) RefreshState();
    }

    /// <summary>
    /// A spawn is refused only when the prefab exists, the point is covered, and the prefab's
    /// Character counts as hostile.
    /// </summary>
    internal static bool Blocks(GameObject prefab, Vector3 point) =>
        prefab && Covers(point) && IsHostile(prefab.GetComponent<Character>());

    /// <summary>
    /// Coverage is a vertical cylinder, not a sphere: with radius 40, a point 30 m away
    /// horizontally and 35 m above the ward is covered. Every ward uses this client's configured
    /// radius, and unpowered or disabled wards are skipped.
    /// </summary>
    internal static bool Covers(Vector3 point)
    {
        if (PlacedWards.Count == 0) return false;
        var radius = Plugin.Radius;
        foreach (var ward in PlacedWards)
        {
            if (!ward || !ward.isActiveAndEnabled || !ward.IsPowered) continue;
            var offset = point - ward.transform.position;
            if (Mathf.Abs(offset.y) <= radius && offset.x * offset.x + offset.z * offset.z <= radius * radius)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Null creatures and anything with AnimalAI are not hostile. Otherwise every faction except
    /// the five listed is treated as hostile.
    /// </summary>
    internal static bool IsHostile(Character creature)
    {
        if (!creature || creature.GetComponent<AnimalAI>()) return false;
        var faction = creature.m_faction;
        return faction != Character.Faction.Players && faction != Character.Faction.AnimalsVeg
            && faction != Character.Faction.Dverger && faction != Character.Faction.PlayerSpawned
            && faction != Character.Faction.TrainingDummy;
    }

    /// <summary>
    /// shownPower starts null, so the first call applies the state without a sound; later
    /// transitions play the chime.
    /// </summary>
    private void RefreshState()
    {
        var powered = IsPowered;
        var ready = shownPower.HasValue;
        if (shownPower != powered)
        {
            shownPower = powered;
            if (modelRenderer) Plugin.SetModelPower(modelRenderer, powered);
            if (crystalLight) crystalLight.enabled = powered;
            if (ready) PlayPowerSound(powered);
        }
        UpdateVisual();
    }

    private void PlayPowerSound(bool powered)
    {
        if (!powerAudio)
        {
            powerAudio = gameObject.AddComponent<AudioSource>();
            powerAudio.playOnAwake = false;
            powerAudio.spatialBlend = 1;
            powerAudio.dopplerLevel = 0;
            powerAudio.rolloffMode = AudioRolloffMode.Linear;
            powerAudio.minDistance = 2;
            powerAudio.maxDistance = 20;
        }

        powerAudio.clip = Plugin.GetPowerSound(powered);
        powerAudio.volume = 0.8f * (AudioMan.instance ? AudioMan.GetSFXVolume() : 1f);
        powerAudio.Play();
    }

    /// <summary>
    /// The dome is rebuilt only when the radius differs from the one drawn; otherwise the existing
    /// object is just re-enabled. If neither shader is found, nothing is drawn and the next refresh
    /// tries again.
    /// </summary>
    private void UpdateVisual()
    {
        if (!IsPowered || !Plugin.ShowDome)
        {
            if (visual) visual.SetActive(false);
            return;
        }
        var radius = Plugin.Radius;
        if (visual && drawnRadius == radius) { visual.SetActive(true); return; }
        if (!material)
        {
            var shader = Shader.Find("Sprites/Default");
            if (!shader) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (!shader) return;
            material = new Material(shader);
        }
        if (visual) Destroy(visual);
        visual = new GameObject("Hearthveil dome");
        visual.transform.SetParent(transform, false);
        drawnRadius = radius;

        // A ring of 96 points at 0.35 m height marks the boundary. Four arches follow, rotated in
        // 45° steps.
        const int segments = 96;
        var points = new Vector3[segments];
        const float baseHeight = 0.35f;
        for (var i = 0; i < points.Length; i++)
        {
            var angle = i * 2 * Mathf.PI / points.Length;
            points[i] = new Vector3(radius * Mathf.Cos(angle), baseHeight, radius * Mathf.Sin(angle));
        }
        AddLine("Boundary", points, true, 0.18f, 0.80f);

        for (var meridian = 0; meridian < 4; meridian++)
        {
            var direction = meridian * Mathf.PI / 4;
            for (var i = 0; i < points.Length; i++)
            {
                // i runs from 0 to 95 and is divided by 95, so each arch goes from angle 0 to
                // exactly π. It starts on the ring, peaks at radius + 0.35 above the ward, and
                // lands on the opposite side.
                var vertical = i * Mathf.PI / (points.Length - 1);
                var horizontal = radius * Mathf.Cos(vertical);
                points[i] = new Vector3(horizontal * Mathf.Cos(direction), baseHeight + radius * Mathf.Sin(vertical), horizontal * Mathf.Sin(direction));
            }
            AddLine("Arch", points, false, 0.14f, 0.44f);
        }
    }

    /// <summary>
    /// Local-space positions keep the lines attached to the ward. All lines share the one material,
    /// which OnDestroy releases.
    /// </summary>
    private void AddLine(string lineName, Vector3[] points, bool loop, float width, float alpha)
    {
        var lineObject = new GameObject(lineName);
        lineObject.transform.SetParent(visual.transform, false);
        var line = lineObject.AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.loop = loop;
        line.sharedMaterial = material;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.startWidth = line.endWidth = width;
        var color = new Color(0.25f, 0.8f, 1f, alpha);
        line.startColor = color;
        line.endColor = color;
        line.positionCount = points.Length;
        line.SetPositions(points);
    }
}

internal static class CreaturePassivity
{
    /// <summary>
    /// Acts only on the peer that owns the creature's view, so the AI is changed where it is
    /// simulated. Players, tamed creatures and creatures outside any powered ward are left alone.
    /// </summary>
    private static bool IsCalmed(Character creature, ZNetView view)
    {
        return creature && !creature.IsPlayer() && ShieldField.Covers(creature.transform.position)
            && view && view.IsValid() && view.IsOwner() && ShieldField.IsHostile(creature) && !creature.IsTamed();
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    private static class Targeting
    {
        /// <summary>
        /// Delegates built once by reflection to call BaseAI's non-public methods.
        /// </summary>
        private static readonly Action<BaseAI, bool> SetAlerted = AccessTools.MethodDelegate<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        private static readonly Action<BaseAI, ZDOID> SetTargetInfo = AccessTools.MethodDelegate<Action<BaseAI, ZDOID>>(AccessTools.Method(typeof(BaseAI), "SetTargetInfo"));

        /// <summary>
        /// __2 and __3 are UpdateTarget's third and fourth parameters, cleared by reference.
        /// Returning false skips the original, leaving a calmed creature with no target and not
        /// alerted.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, Character ___m_character, ZNetView ___m_nview,
            ref bool __2, ref bool __3, ref Character ___m_targetCreature, ref StaticTarget ___m_targetStatic,
            ref float ___m_updateTargetTimer, ref float ___m_timeSinceSensedTargetCreature)
        {
            if (!CreaturePassivity.IsCalmed(___m_character, ___m_nview)) return true;
            ___m_targetCreature = null;
            ___m_targetStatic = null;
            ___m_updateTargetTimer = 0;
            ___m_timeSinceSensedTargetCreature = 0;
            __2 = false;
            __3 = false;
            SetAlerted(__instance, false);
            SetTargetInfo(__instance, ZDOID.None);
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "SetAlerted")]
    private static class Alerting
    {
        /// <summary>
        /// Blocks only attempts to set alerted to true on a calmed MonsterAI; clearing the alert
        /// and other AI types pass through.
        /// </summary>
        private static bool Prefix(BaseAI __instance, bool __0, Character ___m_character, ZNetView ___m_nview)
        {
            return !__0 || !(__instance is MonsterAI) || !CreaturePassivity.IsCalmed(___m_character, ___m_nview);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static class AttackStart
    {
        /// <summary>
        /// A calmed creature's StartAttack reports false to its caller without running.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ZNetView ___m_nview, ref bool __result)
        {
            if (!CreaturePassivity.IsCalmed(__instance, ___m_nview)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    private static class AttackEffects
    {
        /// <summary>
        /// One prefix is applied to both Attack methods; ___m_character there is the Attack's
        /// owner.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "OnAttackTrigger");
            yield return AccessTools.Method(typeof(Attack), "FireProjectileBurst");
        }

        private static bool Prefix(Humanoid ___m_character)
        {
            // Players and attacks without a character pass; the creature's ZNetView is looked up
            // because Attack has no view field.
            return !___m_character || ___m_character.IsPlayer() || !CreaturePassivity.IsCalmed(___m_character, ___m_character.GetComponent<ZNetView>());
        }
    }
}

[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class BuildingDamage
{
    /// <summary>
    /// Only the piece's owner decides, and only inside a powered ward; __1 is the hit data. Damage
    /// is cancelled only for player-placed pieces hit by a hostile, untamed attacker. A hit with no
    /// attacker gets false from IsHostile(null), so it goes through.
    /// </summary>
    private static bool Prefix(WearNTear __instance, HitData __1, ZNetView ___m_nview)
    {
        if (!___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() || !ShieldField.Covers(__instance.transform.position)) return true;
        // This damage path applies to NPC builds too. The mod's stated purpose is to protect
        // player buildings, not to make a field inert for the entire world.
        var piece = __instance.GetComponent<Piece>();
        if (!piece || !piece.IsPlacedByPlayer()) return true;
        var attacker = __1?.GetAttacker();
        return !ShieldField.IsHostile(attacker) || attacker.IsTamed();
    }
}

[HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
internal static class WorldSpawns
{
    /// <summary>
    /// Only turns an accepted point into a rejected one, never the reverse.
    /// </summary>
    private static void Postfix(SpawnSystem.SpawnData __0, ref Vector3 __1, ref bool __result)
    {
        if (__result && ShieldField.Blocks(__0.m_prefab, __1)) __result = false;
    }
}

[HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
internal static class CreatureSpawns
{
    /// <summary>
    /// A blocked spawn returns null and skips the original, so no creature is created.
    /// </summary>
    private static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
    {
        if (!ShieldField.Blocks(__instance.m_creaturePrefab, __instance.transform.position)) return true;
        __result = null;
        return false;
    }
}

[HarmonyPatch(typeof(SpawnArea), "FindSpawnPoint")]
internal static class AreaSpawns
{
    /// <summary>
    /// Same rule as WorldSpawns, applied to the spawn area's chosen point.
    /// </summary>
    private static void Postfix(GameObject __0, ref Vector3 __1, ref bool __result)
    {
        if (__result && ShieldField.Blocks(__0, __1)) __result = false;
    }
}
