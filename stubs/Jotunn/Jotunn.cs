// Small working replacement for Jotunn (the modding library, not served by any registry here):
// custom items, creatures and status effects cloned from the game's prefabs and registered with it,
// translations from JSON, and the events raised once the game's prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace Jotunn
{
    /// <summary>The library's own plug-in: each frame it checks whether the game's databases came
    /// up, then registers every custom prefab with them and raises the managers' events.</summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.30.2")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private ObjectDB database;
        private void Update()
        {
            if (!ObjectDB.instance || !ZNetScene.instance || database == ObjectDB.instance) return;
            database = ObjectDB.instance;
            PrefabManager.RaiseVanillaPrefabsAvailable();
            CreatureManager.RaiseVanillaCreaturesAvailable();
            ItemManager.Instance.Register();
            CreatureManager.Instance.Register();
            PrefabManager.Instance.Register();
        }
    }
}

namespace Jotunn.Extensions
{
    // The plug-in imports this namespace but calls none of its extensions.
    internal static class Extensions { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>
    /// Nothing in this stub reads this attribute, so no mod or version check happens when a peer
    /// connects. Jotunn compares both sides against it and can refuse the connection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }

    public static class AssetUtils
    {
        public static bool LoadImage(Texture2D texture, byte[] data) => texture.LoadImage(data);
    }
}

namespace Jotunn.Configs
{
    public sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nothing in this stub reads IsAdminOnly. In Jotunn, a setting marked this way can be
        /// changed only by an admin and is sent from the server to clients.
        /// </summary>
        public bool? IsAdminOnly;
    }

    public sealed class ItemConfig
    {
        public string Name, Description;
        public Sprite Icon;
        /// <summary>
        /// Amount is never read here, and no recipe is made from this config. In Jotunn it is the
        /// number of items a crafting recipe yields.
        /// </summary>
        public int Amount = 1;
        public int StackSize;
        public float Weight;
        internal void Apply(ItemDrop drop)
        {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icon) shared.m_icons = new[] { Icon };
            if (StackSize > 0) shared.m_maxStackSize = StackSize;
            if (Weight > 0f) shared.m_weight = Weight;
        }
    }

    public sealed class CreatureConfig
    {
        public string Name;
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) throw new ArgumentException("No prefab " + basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            itemConfig.Apply(ItemDrop);
        }
    }

    public sealed class CustomCreature
    {
        public GameObject Prefab { get; }
        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!Prefab) throw new ArgumentException("No prefab " + basePrefabName);
            if (creatureConfig.Name != null && Prefab.GetComponent<Character>()) Prefab.GetComponent<Character>().m_name = creatureConfig.Name;
        }
    }

    public sealed class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>
        /// fixReference is ignored, so no mock references are resolved. In Jotunn, passing true
        /// replaces the effect's mock references with the game's real objects when it is
        /// registered.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
    }

    /// <summary>Translations by language, handed to the game's Localization.</summary>
    public sealed class CustomLocalization
    {
        public void AddTranslation(string language, string key, string text) => Localization.instance.AddWord(language, key, text);
        public void AddJsonFile(string language, string fileContent)
        {
            Dictionary<string, string> words = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent)
                ?? throw new ArgumentException("Empty translation " + language);
            foreach (KeyValuePair<string, string> word in words) AddTranslation(language, word.Key, word.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;
        private Transform Container
        {
            get
            {
                if (!container) { container = new GameObject("Prefabs"); container.SetActive(false); }
                return container.transform;
            }
        }
        /// <summary>A custom prefab by name, else the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject prefab) && prefab) return prefab;
            return Cache.GetPrefab<GameObject>(name);
        }
        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) return null;
            GameObject clone = UnityEngine.Object.Instantiate(prefab, Container);
            clone.name = name;
            return clone;
        }
        public void AddPrefab(GameObject prefab)
        {
            if (prefabs.ContainsKey(prefab.name)) return;
            prefabs[prefab.name] = prefab;
            Registry.AddToScene(prefab);
        }
        internal void Register() { foreach (GameObject prefab in prefabs.Values) Registry.AddToScene(prefab); }

        /// <summary>The game's own prefabs and status effects, found by name.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                if (typeof(T) == typeof(GameObject))
                    return (T)(UnityEngine.Object)((ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null) ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null));
                if (typeof(StatusEffect).IsAssignableFrom(typeof(T)))
                    return ObjectDB.instance ? ObjectDB.instance.m_StatusEffects.OfType<T>().FirstOrDefault(s => s.name == name) : null;
                // Any other type gives null here. Jotunn's cache looks up loaded Unity objects of
                // the requested type by name, such as shaders, materials or sprites.
                return null;
            }
        }
    }

    internal static class Registry
    {
        internal static void AddToScene(GameObject prefab)
        {
            if (!ZNetScene.instance) return;
            int hash = prefab.name.GetStableHashCode();
            if (!ZNetScene.instance.m_namedPrefabs.ContainsKey(hash)) { ZNetScene.instance.m_prefabs.Add(prefab); ZNetScene.instance.m_namedPrefabs[hash] = prefab; }
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> effects = new List<CustomStatusEffect>();
        /// <summary>False for a name that is already registered.</summary>
        public bool AddItem(CustomItem item)
        {
            if (items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name) || (ObjectDB.instance && ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name))) return false;
            items.Add(item);
            Add(item);
            return true;
        }
        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            if (effects.Any(e => e.StatusEffect.name == effect.StatusEffect.name)) return false;
            effects.Add(effect);
            Add(effect);
            return true;
        }
        /// <summary>Registers everything again with a new ObjectDB.</summary>
        internal void Register()
        {
            foreach (CustomItem item in items) Add(item);
            foreach (CustomStatusEffect effect in effects) Add(effect);
        }
        private static void Add(CustomItem item)
        {
            if (!ObjectDB.instance) return;
            if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
            Registry.AddToScene(item.ItemPrefab);
        }
        private static void Add(CustomStatusEffect effect)
        {
            if (ObjectDB.instance && !ObjectDB.instance.m_StatusEffects.Contains(effect.StatusEffect)) ObjectDB.instance.m_StatusEffects.Add(effect.StatusEffect);
        }
    }

    public sealed class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();
        public static event Action OnVanillaCreaturesAvailable;
        internal static void RaiseVanillaCreaturesAvailable() => OnVanillaCreaturesAvailable?.Invoke();
        private readonly List<CustomCreature> creatures = new List<CustomCreature>();
        public bool AddCreature(CustomCreature creature)
        {
            if (creatures.Any(c => c.Prefab.name == creature.Prefab.name) || (ZNetScene.instance && ZNetScene.instance.GetPrefab(creature.Prefab.name))) return false;
            creatures.Add(creature);
            Registry.AddToScene(creature.Prefab);
            return true;
        }
        internal void Register() { foreach (CustomCreature creature in creatures) Registry.AddToScene(creature.Prefab); }
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs { }

    public static class SynchronizationManager
    {
        /// <summary>Raised on a client when the server's admin-only settings arrive; this host is the server.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }
}
