/*
 * Exercises the ward's protection against hostile creatures: refusing spawns, calming creatures
 * already near it and shielding player-built pieces from their hits. Each test calls Guard to load
 * the plugin and place a powered ward at the origin, then builds throwaway creature prefabs and
 * checks one behaviour inside and outside the field. SwitchWard flips power with a plain use. A
 * call before a check shows the effect stops when the ward is off, and a pair of calls lets a
 * creature act first and be calmed afterwards.
 */
using System;
using UnityEngine;
using Xunit;

namespace Hearthveil.Tests;

public sealed class ProtectionTests : PluginTest
{
    private GameObject ward;

    /// <summary>
    /// A null radius leaves the setting to its default; a string is handed to Load as the radius
    /// text, which lets the theory feed text such as NaN.
    /// </summary>
    private void Guard(string radius = null)
    {
        Load(radius);
        ward = Place(World(), default);
        Time.Advance(0.1f);
    }

    /// <summary>
    /// A plain use by the local player, neither held nor alternate, flips the ward's power; the
    /// ward starts powered, so one call turns it off.
    /// </summary>
    private void SwitchWard() => ward.GetComponent<ShieldField>().Interact(Player.GetComponent<Humanoid>(), false, false);

    private GameObject Creature(Character.Faction faction, params Type[] components)
    {
        // Every creature gets a ZNetView; the extra components decide whether it has a Character
        // at all and which AI drives it.
        var prefab = new GameObject(faction + " creature", [typeof(ZNetView), .. components]);
        prefab.transform.SetParent(Vanilla.Root.transform, false);
        // The faction is set only when a component is a Character or derives from it; a creature
        // built with no components keeps none.
        if (prefab.GetComponent<Character>() is { } character) character.m_faction = faction;
        return prefab;
    }

    private GameObject Greydwarf() => Creature(Character.Faction.ForestMonsters, typeof(Humanoid), typeof(MonsterAI));

    /// <summary>Spawns through all three spawners, which must agree.</summary>
    private bool Spawns(GameObject prefab, Vector3 at)
    {
        // One object carries all three spawner kinds at the given point, so world, point and area
        // spawning are judged at the same spot.
        var spawner = Make(new GameObject("Spawner", typeof(SpawnSystem), typeof(CreatureSpawner), typeof(SpawnArea)));
        spawner.transform.position = at;
        var world = spawner.GetComponent<SpawnSystem>().IsSpawnPointGood(new SpawnSystem.SpawnData { m_prefab = prefab }, ref at);
        spawner.GetComponent<CreatureSpawner>().m_creaturePrefab = prefab;
        var spawned = spawner.GetComponent<CreatureSpawner>().Spawn();
        // A creature exists only when the spawner let it through; it is handed to Make like the
        // spawner.
        if (spawned) Make(spawned.gameObject);
        // The world spawner's answer is the reference: the point spawner must produce a creature
        // exactly when it does, and the area spawner must find a point exactly when it does.
        Assert.Equal(world, (bool)spawned);
        Assert.Equal(world, spawner.GetComponent<SpawnArea>().FindSpawnPoint(prefab, out _));
        return world;
    }

    [Fact]
    public void HostileCreaturesAreNotSpawnedInsideAPoweredWard()
    {
        Guard();
        var greydwarf = Greydwarf();

        // The straight-line distance here is about 50.2, past the default radius of 40. Spawning
        // is still refused because the horizontal distance is about 36.1 and the height 35, so the
        // field is not a plain sphere.
        Assert.False(Spawns(greydwarf, new Vector3(30, 35, 20)));
        Assert.True(Spawns(greydwarf, new Vector3(45, 0, 0)));
        // Directly above the ward but 41 high, so this point is outside by height alone.
        Assert.True(Spawns(greydwarf, new Vector3(0, 41, 0)));
        // Hostility needs a MonsterAI: a creature with an animal AI, a Dverger humanoid and a
        // creature with no Character all spawn inside.
        Assert.True(Spawns(Creature(Character.Faction.ForestMonsters, typeof(Character), typeof(AnimalAI)), new Vector3(5, 0, 0)));
        Assert.True(Spawns(Creature(Character.Faction.Dverger, typeof(Humanoid)), new Vector3(5, 0, 0)));
        Assert.True(Spawns(Creature(Character.Faction.ForestMonsters), new Vector3(5, 0, 0)));
        SwitchWard();
        // Once unpowered, the same greydwarf that was refused spawns within 5 of the ward.
        Assert.True(Spawns(greydwarf, new Vector3(5, 0, 0)));
    }

    /// <summary>
    /// A radius of 5 ends up as 10, since 9.9 is refused and 10.1 allowed; NaN falls back to 40,
    /// checked with the same pair of points.
    /// </summary>
    [Theory]
    [InlineData("5", 9.9f, 10.1f)]
    [InlineData("NaN", 39.9f, 40.1f)]
    public void TheRadiusIsClampedAndNaNReadsAsForty(string radius, float inside, float outside)
    {
        Guard(radius);

        Assert.False(Spawns(Greydwarf(), new Vector3(inside, 0, 0)));
        // The outside point lies on the z axis, so the boundary holds in both horizontal
        // directions.
        Assert.True(Spawns(Greydwarf(), new Vector3(0, 0, outside)));
    }

    private (Humanoid, MonsterAI) Monster(Vector3 at)
    {
        var monster = Place(Greydwarf(), at);
        return (monster.GetComponent<Humanoid>(), monster.GetComponent<MonsterAI>());
    }

    [Fact]
    public void HostileCreaturesInsideAPoweredWardAreCalmed()
    {
        Guard();
        // The ward is turned off first so the greydwarf can acquire the player and become alerted
        // before the field returns.
        SwitchWard();
        var player = Player.GetComponent<Humanoid>();
        var (monster, ai) = Monster(new Vector3(10, 0, 0));
        Assert.True(ai.UpdateTarget(monster, 1, out _, out _));
        Assert.True(ai.IsAlerted());

        SwitchWard();
        // Powered again, the same update finds nothing: no hearing, no sight, no target and no
        // alert.
        Assert.False(ai.UpdateTarget(monster, 1, out var canHear, out var canSee));
        Assert.False(canHear || canSee);
        Assert.Null(ai.m_targetCreature);
        Assert.False(ai.IsAlerted());
        Assert.Equal(ZDOID.None, ai.m_targetInfo);
        // A direct request to alert is also ignored inside the field.
        ai.SetAlerted(true);
        Assert.False(ai.IsAlerted());
        Assert.False(monster.StartAttack(player, false));
        var attack = new Attack { m_character = monster, m_target = player };
        // Both attack paths run without a started attack; the player's health staying at 100 shows
        // that neither deals damage.
        attack.OnAttackTrigger();
        attack.FireProjectileBurst();
        Assert.Equal(100, player.m_health);
    }

    [Fact]
    public void TamedCreaturesOthersCreaturesPlayersAndCreaturesOutsideAreNotCalmed()
    {
        Guard();
        var player = Player.GetComponent<Humanoid>();
        var (tamed, _) = Monster(new Vector3(10, 0, 0));
        tamed.m_tamed = true;
        var (remote, _) = Monster(new Vector3(10, 0, 0));
        // Owner 2 is not the local peer, so this creature is simulated elsewhere and is left
        // alone.
        remote.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        var (outside, _) = Monster(new Vector3(50, 0, 0));

        Assert.True(tamed.StartAttack(player, false));
        Assert.True(remote.StartAttack(player, false));
        Assert.True(outside.StartAttack(player, false));
        // The player's own attacks go through as well: the hit on the tamed creature leaves it at
        // 90.
        Assert.True(player.StartAttack(tamed, false));
        new Attack { m_character = player, m_target = tamed }.OnAttackTrigger();
        Assert.Equal(90, tamed.m_health);
    }

    private float DamageAfterHit(long creator, Character attacker)
    {
        // Places the vanilla prefab at index 1 five units from the ward and records who built it.
        var wall = Place(Vanilla.Prefabs[1], new Vector3(5, 0, 0));
        wall.GetComponent<Piece>().m_creator = creator;
        // A 10-point hit from the given attacker; the result is the health lost from 100, so 0
        // means fully blocked and 10 means untouched.
        wall.AddComponent<WearNTear>().RPC_Damage(0, new HitData { m_damage = 10, m_attacker = attacker });
        return 100 - wall.GetComponent<WearNTear>().m_health;
    }

    [Fact]
    public void PlayerBuiltPiecesInsideAPoweredWardTakeNoDamageFromHostileAttackers()
    {
        Guard();
        // Built by the local player and hit by a hostile greydwarf inside a powered ward, so
        // nothing is lost.
        Assert.Equal(0, DamageAfterHit(ZDO.LocalPeer, Monster(new Vector3(10, 0, 0)).Item1));
    }

    [Fact]
    public void OtherDamageAndPiecesNotBuiltByAPlayerAreUnchanged()
    {
        Guard();
        var (monster, _) = Monster(new Vector3(10, 0, 0));
        var (tamed, _) = Monster(new Vector3(10, 0, 0));
        tamed.m_tamed = true;

        // Each case drops one condition: a tamed attacker, no attacker, a piece with creator 0,
        // and finally an unpowered ward.
        Assert.Equal(10, DamageAfterHit(ZDO.LocalPeer, tamed));
        Assert.Equal(10, DamageAfterHit(ZDO.LocalPeer, null));
        Assert.Equal(10, DamageAfterHit(0, monster));
        SwitchWard();
        Assert.Equal(10, DamageAfterHit(ZDO.LocalPeer, monster));
    }
}
