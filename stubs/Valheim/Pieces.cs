// Stand-in for the game's building pieces, items, texts and sound settings, which can't run here.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public sealed class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }

    [Flags]
    public enum UsageTagFlags { }

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }

    public string m_name, m_description;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = [];
    /// <summary>The peer of the player who built the piece; 0 for pieces the world placed.</summary>
    public long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0;
}

public sealed class PieceTable
{
    public List<GameObject> m_pieces = new();
}

public sealed class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public sealed class SharedData
        {
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new();
    }

    public ItemData m_itemData = new();
}

public sealed class CraftingStation : MonoBehaviour { }

public sealed class PrivateArea : MonoBehaviour { }

public sealed class EffectArea : MonoBehaviour { }

public sealed class HitData
{
    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public sealed class WearNTear : MonoBehaviour
{
    private ZNetView m_nview;
    public float m_health = 100;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Raw damage comes straight off the health here; the game's WearNTear applies its damage
    /// modifiers first.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit) => m_health -= hit.m_damage;
}

public sealed class Localization
{
    // The game's default key bindings, by the names that texts use.
    private static readonly Dictionary<string, string> Keys = new() { ["Use"] = "E", ["AltPlace"] = "Left Shift" };

    public static Localization instance { get; } = new();

    /// <summary>
    /// Only $KEY_ tokens are replaced, by fixed bindings; the game also translates its other $
    /// tokens from its language tables.
    /// </summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$KEY_(\w+)", match => Keys.GetValueOrDefault(match.Groups[1].Value, match.Value));
}

public sealed class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public float m_sfxVolume = 1;

    private void Awake() => instance = this;

    public static float GetSFXVolume() => instance.m_sfxVolume;
}
