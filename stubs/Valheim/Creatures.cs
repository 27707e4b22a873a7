// Stand-in for the game's creatures, their AI and attacks, and its spawners, which can't run here:
// each method that Hearthveil patches has the plain body that the patch stops or lets through.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new();
    protected ZNetView m_nview;
    public Faction m_faction;
    public bool m_tamed;
    public float m_health = 100;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsPlayer() => m_faction == Faction.Players;
    public bool IsTamed() => m_tamed;
}

public class Humanoid : Character
{
    public Attack m_currentAttack;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Always starts here; the game can refuse, for instance while another attack runs or
        // stamina is short.
        m_currentAttack = new Attack { m_character = this, m_target = target };
        return true;
    }
}

public sealed class Attack
{
    public Humanoid m_character;
    public Character m_target;
    public float m_damage = 10;

    public void OnAttackTrigger() => Hit();

    // The burst's projectile flies straight to the target.
    public void FireProjectileBurst() => Hit();

    private void Hit()
    {
        if (m_target) m_target.m_health -= m_damage;
    }
}

public sealed class StaticTarget : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_alerted;
    public ZDOID m_targetInfo;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAlerted() => m_alerted;
    public void SetTargetInfo(ZDOID targetID) => m_targetInfo = targetID;
}

public sealed class AnimalAI : BaseAI { }

public sealed class MonsterAI : BaseAI
{
    private float m_updateTargetTimer, m_timeSinceSensedTargetCreature;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    /// <summary>Every 2 s picks a player as the target, senses it and turns alert.</summary>
    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_timeSinceSensedTargetCreature += dt;
        canHearTarget = canSeeTarget = false;
        if ((m_updateTargetTimer -= dt) > 0) return m_targetCreature;
        m_updateTargetTimer = 2;
        // The first player in the list, at any distance; the game's target search weighs range,
        // sight and hearing.
        m_targetCreature = Character.GetAllCharacters().FirstOrDefault(character => character && character.IsPlayer());
        canHearTarget = canSeeTarget = m_targetCreature;
        if (!m_targetCreature) return false;
        m_timeSinceSensedTargetCreature = 0;
        SetAlerted(true);
        SetTargetInfo(m_targetCreature.GetComponent<ZNetView>().GetZDO().m_uid);
        return true;
    }
}

public sealed class SpawnSystem : MonoBehaviour
{
    public sealed class SpawnData
    {
        public GameObject m_prefab;
    }

    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint) => spawn.m_prefab;
}

public sealed class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    public ZNetView Spawn()
    {
        var creature = Instantiate(m_creaturePrefab);
        creature.transform.position = transform.position;
        return creature.GetComponent<ZNetView>();
    }
}

public sealed class SpawnArea : MonoBehaviour
{
    public bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        point = transform.position;
        return prefab;
    }
}
