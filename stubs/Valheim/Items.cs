// Stand-in for the game's items, crafting and building pieces (the game is not rebuilt here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    [Serializable]
    public sealed class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }
        public enum AiTarget { Enemy, FriendHurt, Friend }

        [Serializable]
        public sealed class SharedData
        {
            public string m_name = "", m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f, m_food, m_foodStamina;
            public StatusEffect m_consumeStatusEffect, m_attackStatusEffect;
            public HitData.DamageTypes m_damages;
            public float m_attackForce, m_aiAttackRange = 2f, m_aiAttackRangeMin;
            public AiTarget m_aiTargetType;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public GameObject m_spawnOnHit;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showAll)
        {
            // Every parameter except item is ignored here, and only the localized description plus
            // a weight line come back; the game's tooltip also lists further stats such as damage
            // and durability.
            string text = Localization.instance.Localize(item.m_shared.m_description);
            return text + "\n" + Localization.instance.Localize("$item_weight") + ": " + (item.m_shared.m_weight * item.m_stack).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public ItemData m_itemData = new ItemData();
}

/// <summary>A grid of slots; stackable items merge into stacks of the same item.</summary>
public sealed class Inventory
{
    /// <summary>
    /// Entries have no grid position here and each one just uses up one of width × height slots,
    /// whereas the game stores a slot position on every item.
    /// </summary>
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public string m_name;
    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name &&
        (a.m_dropPrefab ? a.m_dropPrefab.name : "") == (b.m_dropPrefab ? b.m_dropPrefab.name : "") && a.m_customData.Count == 0 && b.m_customData.Count == 0;
    private int StackRoom(ItemDrop.ItemData item) => m_inventory.Where(i => Same(i, item)).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        return stack <= StackRoom(item) + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
    }
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => Same(i, item)))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += Math.Max(0, moved); left -= Math.Max(0, moved);
        }
        while (left > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            left -= part.m_stack;
            m_inventory.Add(left == 0 && part.m_stack == item.m_stack ? item : part);
        }
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0 || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    /// <summary>
    /// This matches on the drop prefab's name, while the game's count matches the shared item name,
    /// so the same string can give different totals.
    /// </summary>
    public int CountItems(string name) => m_inventory.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == name).Sum(i => i.m_stack);
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.NameHash() == nameHash);
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public sealed class Piece : MonoBehaviour
{
    [Serializable]
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
    public string m_name = "";
}

public sealed class CraftingStation : MonoBehaviour { public string m_name = ""; }

/// <summary>A stand that holds an item's "attach" child, for the item types it supports.</summary>
public sealed class ItemStand : MonoBehaviour
{
    public enum Orientation { Down, Wall, Up }
    [Serializable]
    public sealed class OrientationSettings
    {
        public Orientation m_orientations;
        public Vector3 m_position, m_rotation;
    }
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item ? item.transform.Find("attach") : null;
        return attach ? attach.gameObject : null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item) => GetAttachPrefab(item.m_dropPrefab) != null && m_supportedTypes.Contains(item.m_shared.m_itemType);
}

/// <summary>Anything built or grown that a hit wears down until it breaks.</summary>
public abstract class Breakable : MonoBehaviour
{
    public float m_health = 100f;
    protected void Hit(HitData hit)
    {
        // Damage comes straight off m_health with no resistances, tool tier or owner check, unlike
        // the game's pieces and trees, which apply damage modifiers and minimum tool tiers.
        m_health -= hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (m_health <= 0f) { if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject); }
    }
}
public sealed class WearNTear : Breakable, IDestructible { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hit(hit); }
public sealed class Destructible : Breakable, IDestructible { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hit(hit); }
public sealed class TreeBase : Breakable, IDestructible { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hit(hit); }
public sealed class TreeLog : Breakable, IDestructible { [MethodImpl(MethodImplOptions.NoInlining)] public void Damage(HitData hit) => Hit(hit); }

/// <summary>
/// These components carry no behaviour here, unlike the game's versions, which handle riding,
/// drops, taming, breeding and ragdolls.
/// </summary>
public sealed class Sadle : MonoBehaviour { }
public sealed class CharacterDrop : MonoBehaviour { }
public sealed class Tameable : MonoBehaviour { }
public sealed class Procreation : MonoBehaviour { }
public sealed class Ragdoll : MonoBehaviour { }
public sealed class Tail : MonoBehaviour { public float m_tailRadius = 0.5f; }

[Serializable]
public sealed class EffectList
{
    [Serializable]
    public sealed class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach, m_follow, m_inheritParentRotation, m_inheritParentScale, m_multiplyParentVisualScale, m_randomRotation, m_scale;
        public int m_variant = -1;
        public string m_childTransform = "";
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];
}
