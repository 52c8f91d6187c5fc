// Plays the host's part, in the order the game does it: the game wakes, BepInEx loads the plugin,
// Jötunn registers what it made; then a local player wears the amulet, and the game quits.
using System;
using System.Linq;
using TjalfesMarrow;
using UnityEngine;

// Wake creates the ZNetScene and ObjectDB instances with the vanilla prefabs, and everything below
// reads them, so it has to run first.
VanillaPrefabs.Wake();
// AddComponent runs the plugin's Awake at once, so whatever the plugin does on start happens
// before registration.
Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
// Moves the status effects, items and recipes queued with ItemManager into ObjectDB and ZNetScene,
// raising Jötunn's events on the way; the lookups below find the mod's items only after this.
Jotunn.Main.RegisterAll();

GameObject amulet = ObjectDB.instance.GetItemPrefab("TjalfesMarrow");
GameObject ring = ObjectDB.instance.GetItemPrefab("TrinketBloodGoldHealth");
ItemDrop.ItemData.SharedData shared = amulet.GetComponent<ItemDrop>().m_itemData.m_shared;
Console.WriteLine();
Console.WriteLine($"Amulet {amulet.name}: '{shared.m_name}'");
// With no equip effect the ?. makes the tooltip null, which prints as nothing; newlines become
// commas to keep one line.
Console.WriteLine($"  equip effect: {Name(shared.m_equipStatusEffect)}, tooltip: {shared.m_equipStatusEffect?.m_tooltip.Replace("\n", ", ")}");
Console.WriteLine($"  set effect: {Name(shared.m_setStatusEffect)} (set '{shared.m_setName}', size {shared.m_setSize})");
Console.WriteLine($"  adrenaline: max {shared.m_maxAdrenaline}, full effect {Name(shared.m_fullAdrenalineSE)}, perfect block {shared.m_perfectBlockAdrenaline}");
foreach (string id in new[] { "TjalfesMarrowMould_TM", "TjalfesMarrowCast_TM" })
{
    GameObject made = ObjectDB.instance.GetItemPrefab(id);
    Console.WriteLine(made != null ? $"{id}: '{made.GetComponent<ItemDrop>().m_itemData.m_shared.m_name}'" : $"{id}: not made");
}
// Wake adds no recipes, so each recipe listed here came in through RegisterAll.
foreach (Recipe recipe in ObjectDB.instance.m_recipes)
{
    string station = recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "none";
    Console.WriteLine($"{recipe.name}: {(recipe.m_enabled ? "enabled" : "disabled")}, station {station}, level {recipe.m_minStationLevel}");
    foreach (Piece.Requirement r in recipe.m_resources)
        Console.WriteLine($"  {r.m_resItem.name} {r.m_amount} (+{r.m_amountPerLevel} per level){(r.m_recover ? ", recovered" : "")}");
}
foreach (CookingStation.ItemConversion c in ZNetScene.instance.GetPrefab("piece_FrostFoundry").GetComponent<CookingStation>().m_conversion)
    Console.WriteLine($"Frost Foundry: {c.m_from.name} -> {c.m_to.name} in {c.m_cookTime} s");
Material ringMaterial = ring.GetComponent<Renderer>().sharedMaterials[0], amuletMaterial = amulet.GetComponent<Renderer>().sharedMaterials[0];
// The first pixel is the bottom-left one: the ring's 2x2 texture has its lower row in (0.9, 0.7,
// 0.2, 1), so the ring prints RGBA(0.900, 0.700, 0.200, 1.000).
Console.WriteLine($"Texture: ring {First(ringMaterial.mainTexture)}, amulet {First(amuletMaterial.mainTexture)}");
Console.WriteLine($"Colour:  ring {ringMaterial.color}, amulet {amuletMaterial.color}");
Sprite ringIcon = ring.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], amuletIcon = shared.m_icons[0];
// The ring icon's rect starts at (2, 2) of a 4x4 atlas, so Icon reads pixel 2*4+2 = 10, which is
// in the upper half and prints RGBA(0.850, 0.650, 0.150, 1.000).
Console.WriteLine($"Icon:    ring {Icon(ringIcon)}, amulet {Icon(amuletIcon)}");

Player player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
SEMan seman = new SEMan { m_character = player };
Minimap minimap = new GameObject("_GameMain").AddComponent<Minimap>();
Values("Trinket slot empty");
// m_shared is the amulet prefab's own SharedData rather than a copy, so the worn item reads
// whatever the prefab holds.
player.m_trinketItem = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = amulet };
Values("Wearing the amulet");
// Destroy calls the plugin's OnDestroy right away.
UnityEngine.Object.Destroy(plugin);
Values("Plugin destroyed, amulet still worn");

void Values(string title)
{
    // Starts at 1, so the printed value is the whole multiplier that ModifyStaminaRegen leaves.
    float regen = 1f;
    seman.ModifyStaminaRegen(ref regen);
    minimap.UpdateExplore(0.1f, player);
    Console.WriteLine($"{title}: movement {player.GetEquipmentMovementModifier():0.00}, run stamina {player.GetEquipmentRunStaminaModifier():0.00}, " +
                      $"jump stamina {player.GetEquipmentJumpStaminaModifier():0.00}, stamina regeneration x{regen:0.00}, " +
                      $"explored with {minimap.m_exploredRadius} m, radius after {minimap.m_exploreRadius} m");
}

static string Name(StatusEffect effect) => effect != null ? effect.name : "none";

static Color First(Texture texture) => ((Texture2D)texture).GetPixels()[0];

static Color Icon(Sprite icon) => icon.texture.GetPixels((int)icon.textureRect.x, (int)icon.textureRect.y, 1, 1)[0];
