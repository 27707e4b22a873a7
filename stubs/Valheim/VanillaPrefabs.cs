// Stand-in for the game's own assets, which can't be had here: the vanilla prefabs and items that
// Hearthveil looks up, kept under an inactive root as the game keeps its prefabs, and the game's
// ZNetScene and ObjectDB woken with them. The start and the tests share it.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class VanillaPrefabs
{
    public readonly GameObject Root = new("Vanilla prefabs");
    public readonly List<GameObject> Prefabs = new(), Items = new();

    public VanillaPrefabs()
    {
        Root.SetActive(false);
        var ward = Add(Prefabs, "guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea), typeof(MeshRenderer), typeof(Light), typeof(BoxCollider));
        ward.GetComponent<Piece>().m_name = "$piece_guardstone";
        var area = new GameObject("PlayerBase", typeof(EffectArea), typeof(BoxCollider));
        area.GetComponent<BoxCollider>().isTrigger = true;
        area.transform.SetParent(ward.transform, false);
        Add(Prefabs, "piece_workbench", typeof(ZNetView), typeof(Piece), typeof(CraftingStation));
        Add(Items, "Hammer", typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new PieceTable();
        foreach (var item in new[] { "Wood", "Stone", "GreydwarfEye" }) Add(Items, item, typeof(ItemDrop));
    }

    private GameObject Add(List<GameObject> list, string name, params Type[] components)
    {
        var prefab = new GameObject(name, components);
        prefab.transform.SetParent(Root.transform, false);
        list.Add(prefab);
        return prefab;
    }

    public ZNetScene WakeScene() => Wake<ZNetScene>(scene => scene.m_prefabs.AddRange(Prefabs));
    public ObjectDB WakeDatabase() => Wake<ObjectDB>(database => database.m_items.AddRange(Items));

    private static T Wake<T>(Action<T> fill) where T : Component
    {
        // Like a loaded scene's objects, these hold their lists before they wake.
        var holder = new GameObject(typeof(T).Name);
        holder.SetActive(false);
        var component = holder.AddComponent<T>();
        fill(component);
        holder.SetActive(true);
        return component;
    }
}
