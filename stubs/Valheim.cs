// Stand-in for the game's own classes (Valheim's assembly_valheim, global namespace), which can't be
// had here: a plain replacement with the members that the mod, the start and the tests call, and
// VanillaPrefabs.Wake, which wakes ZNetScene and ObjectDB with the vanilla prefabs that the mod names.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// This stub scans m_items by name on each call, so items added after Awake are found; the game
    /// looks the name up in a hash table built from the list.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// As with ObjectDB, this stub scans the list by name, while the game uses a table filled in
    /// Awake.
    /// </summary>
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    internal override Component Copy()
    {
        ItemDrop copy = (ItemDrop)base.Copy();
        copy.m_itemData = m_itemData.Copy();
        return copy;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        internal ItemData Copy()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_shared = m_shared.Copy();
            return copy;
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public float m_perfectBlockAdrenaline;
            public float m_movementModifier;
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;

            internal SharedData Copy()
            {
                SharedData copy = (SharedData)MemberwiseClone();
                copy.m_icons = (Sprite[])m_icons.Clone();
                return copy;
            }
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
}

public class SE_Stats : StatusEffect
{
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}

public class Character : MonoBehaviour
{
}

public class Player : Character
{
    public static Player m_localPlayer;

    public ItemDrop.ItemData m_trinketItem;

    // The sums of the worn equipment's modifiers; the stand-in has the trinket slot only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentMovementModifier() => m_trinketItem != null ? m_trinketItem.m_shared.m_movementModifier : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentRunStaminaModifier() => m_trinketItem != null ? m_trinketItem.m_shared.m_runStaminaModifier : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentJumpStaminaModifier() => m_trinketItem != null ? m_trinketItem.m_shared.m_jumpStaminaModifier : 0f;
}

public class SEMan
{
    public Character m_character;

    // No status effect of the stand-in changes the multiplier.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
    }
}

public class Minimap : MonoBehaviour
{
    public float m_exploreRadius = 100f;

    // The radius that the last UpdateExplore uncovered the map with.
    public float m_exploredRadius;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        if (player == null) return;
        m_exploredRadius = m_exploreRadius;
    }
}

// The vanilla prefabs that the mod names, made in one place for the start and the tests.
public static class VanillaPrefabs
{
    public static void Wake()
    {
        GameObject main = new GameObject("_GameMain");
        ZNetScene scene = main.AddComponent<ZNetScene>();
        ObjectDB db = main.AddComponent<ObjectDB>();

        GameObject ring = Item("TrinketBloodGoldHealth", "$item_trinket_bloodgoldhealth");
        ItemDrop.ItemData.SharedData shared = ring.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_equipStatusEffect = Effect("SE_TrinketBloodGoldHealth");
        shared.m_setStatusEffect = Effect("SE_BloodGoldSet");
        shared.m_setName = "bloodgold";
        shared.m_setSize = 2;
        shared.m_maxAdrenaline = 30f;
        shared.m_fullAdrenalineSE = Effect("SE_BloodGoldAdrenaline");
        shared.m_perfectBlockAdrenaline = 5f;
        Material material = new Material { name = "trinket_bloodgold" };
        material.mainTexture = Texture(2, 2, new Color(0.9f, 0.7f, 0.2f, 1f), new Color(0.6f, 0.4f, 0.1f, 1f));
        material.color = new Color(1f, 0.8f, 0.3f, 1f);
        material.SetColor("_EmissionColor", new Color(0.8f, 0.5f, 0.1f, 1f));
        ring.AddComponent<Renderer>().sharedMaterials = new[] { material };
        // The icon is one region of a larger texture, as in the game's icon atlas.
        Texture2D atlas = Texture(4, 4, new Color(0.1f, 0.1f, 0.1f, 1f), new Color(0.85f, 0.65f, 0.15f, 1f));
        shared.m_icons = new[] { Sprite.Create(atlas, new Rect(2f, 2f, 2f, 2f), new Vector2(0.5f, 0.5f), 100f) };

        db.m_items.AddRange(new[]
        {
            ring, Item("AmberPearl", "$item_amberpearl"), Item("LeatherScraps", "$item_leatherscraps"),
            Item("BoneFragments", "$item_bonefragments"), Item("MoldSmallParts", "$item_moldsmallparts"),
            Item("SmallPartsGoldUncooked", "$item_smallpartsgolduncooked"), Item("Flint", "$item_flint")
        });
        scene.m_prefabs.AddRange(db.m_items);
        GameObject workbench = new GameObject("piece_workbench");
        workbench.AddComponent<CraftingStation>();
        GameObject blackforge = new GameObject("blackforge");
        blackforge.AddComponent<CraftingStation>();
        GameObject foundry = new GameObject("piece_FrostFoundry");
        foundry.AddComponent<CookingStation>();
        scene.m_prefabs.AddRange(new[] { workbench, blackforge, foundry });
    }

    private static GameObject Item(string prefabName, string name)
    {
        GameObject prefab = new GameObject(prefabName);
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        return prefab;
    }

    private static StatusEffect Effect(string name)
    {
        SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = name;
        return effect;
    }

    // The lower half of the rows in one colour, the upper half in the other.
    private static Texture2D Texture(int width, int height, Color lower, Color upper)
    {
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[width * height];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = i < pixels.Length / 2 ? lower : upper;
        texture.SetPixels(pixels);
        return texture;
    }
}
