// The start: does the hosts' part in loading Hearthveil, then shows what a player sees of it.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

// BepInEx's part: each plug-in class in the plug-in's assembly joins the manager object, so its
// Awake runs.
var manager = new GameObject("BepInEx_Manager");
foreach (var type in Assembly.Load("Hearthveil").GetTypes())
    if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);

// The game's part: a world loads its prefabs and items, and a player takes the ward from the
// Hammer's build menu and places it.
var vanilla = new VanillaPrefabs();
vanilla.WakeScene();
vanilla.WakeDatabase();
var buildMenu = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
var piece = buildMenu.m_pieces.Select(prefab => prefab.GetComponent<Piece>()).First(p => p.m_name == "Hearthveil Ward");
Console.WriteLine($"Hammer, {piece.m_category}: {piece.m_name}. {piece.m_description}");
Console.WriteLine("Needs " + string.Join(", ", piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}")) + $" at {piece.m_craftingStation.name}.");

var ward = UnityEngine.Object.Instantiate(piece.gameObject);
ward.GetComponent<Piece>().m_creator = ZDO.LocalPeer;
Time.Advance(1f);
Console.WriteLine(ward.GetComponent<Hoverable>().GetHoverText());
