/*
 * Runs the plug-in inside the test world and checks what start-up leaves behind: the load log, the
 * config file, Harmony patches, bottle and resting items, shrunken guardian prefabs, recipes and a
 * console command. All tests share the "world" collection, and each constructor calls World.Start.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using TrophyGuard.Example;
using UnityEngine;
using Xunit;

namespace TrophyGuard.Tests
{
    /// <summary>From the start, as the example joins the plug-in to the game.</summary>
    [Collection("world")]
    public sealed class StartTests
    {
        public StartTests() => World.Start();

        [Fact]
        public void LoadsAndUnloads()
        {
            Assert.Contains(World.Log, l => l.Contains("9 Bottle Guardians 0.14.4 | Ixnora"));
            Assert.Contains(World.Log, l => l.Contains("Guardian network ready (server)."));
            Assert.Contains("EmptyBottlePrefab = BlobVial", File.ReadAllText(Path.Combine(World.ConfigPath, "com.ixnora.trophyguard.cfg")));
            // Adding a second Plugin and destroying it leaves UseItem without its prefix. The test
            // patches again and restores Instance so later tests in the collection still run
            // patched.
            var use = AccessTools.Method(typeof(Humanoid), "UseItem");
            Plugin loaded = Plugin.Instance;
            var second = new GameObject("second").AddComponent<Plugin>();
            Object.Destroy(second.gameObject);
            Assert.Empty(Harmony.GetPatchInfo(use).Prefixes);
            new Harmony(Plugin.Guid).PatchAll(typeof(Plugin).Assembly);
            Plugin.Instance = loaded;
            Assert.Single(Harmony.GetPatchInfo(use).Prefixes);
        }

        [Fact]
        public void RegistersBottleItems()
        {
            foreach (Species species in Catalog.All)
            {
                ItemDrop bottle = ObjectDB.instance.GetItemPrefab(species.BottleName).GetComponent<ItemDrop>();
                ItemDrop resting = ObjectDB.instance.GetItemPrefab(species.RestingName).GetComponent<ItemDrop>();
                // Bottles are Misc items that stack to 20; resting bottles stack to 1.
                Assert.Equal((ItemDrop.ItemData.ItemType.Misc, 20, 1), (bottle.m_itemData.m_shared.m_itemType, bottle.m_itemData.m_shared.m_maxStackSize, resting.m_itemData.m_shared.m_maxStackSize));
                Assert.StartsWith("TG_frasco_", bottle.m_itemData.m_shared.m_icons[0].name);
                Assert.NotNull(bottle.transform.Find("attach").GetComponent<BottleMotion>());
                Assert.NotEmpty(bottle.GetComponentsInChildren<MeshFilter>(true));
                // Resting bottles carry two item-stand offsets.
                Assert.Equal(2, resting.m_itemData.m_shared.m_itemStandOffsets.Count);
            }
            // A horizontal item stand must accept a bottle item.
            var stand = Object.Instantiate(ZNetScene.instance.GetPrefab("itemstandh")).GetComponent<ItemStand>();
            var item = ObjectDB.instance.GetItemPrefab("TG_Bottle_Neck").GetComponent<ItemDrop>().m_itemData;
            Assert.True(stand.CanAttach(item));
            ZNetScene.instance.Destroy(stand.gameObject);
        }

        [Fact]
        public void RegistersShrunkenGuardians()
        {
            foreach (Species species in Catalog.All)
            {
                GameObject vanilla = ZNetScene.instance.GetPrefab(species.Id), guardian = ZNetScene.instance.GetPrefab(species.CreatureName);
                // Guardians have a fifth of the vanilla health, the species scale, and none of the
                // drop, taming or breeding components.
                Assert.Equal(vanilla.GetComponent<Character>().m_health * 0.2f, guardian.GetComponent<Character>().m_health, 3);
                Assert.Equal(species.Scale, guardian.transform.localScale.x, 3);
                Assert.Equal(species.Id, guardian.GetComponent<Guardian>().SpeciesId);
                Assert.Null(guardian.GetComponent<CharacterDrop>() ?? (Component)guardian.GetComponent<Tameable>() ?? guardian.GetComponent<Procreation>());
                // Each default weapon must be the very item registered under its own name, which
                // starts with "TG_", the species id and "_".
                foreach (GameObject weapon in guardian.GetComponent<Humanoid>()?.m_defaultItems ?? new GameObject[0])
                    Assert.Same(weapon, ObjectDB.instance.GetItemPrefab("TG_" + species.Id + "_" + weapon.name.Substring(4 + species.Id.Length)));
            }
        }

        [Fact]
        public void BuildsRecipesFromTheConfiguredBottle()
        {
            Recipe Recipe(string id) => ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_TG_Bottle_" + id);
            // Runs a frame and then steps through a bound of 260 with a condition that never
            // holds, giving the recipe rebuild frames to run in.
            void Rebuild() { Host.Frame(); Host.RunUntil(() => false, 260); }
            Rebuild();
            Recipe frozen = Recipe("Greydwarf_Frozen");
            Assert.True(frozen.m_enabled);
            Assert.Equal("piece_artisanstation", frozen.m_craftingStation.name);
            Assert.Equal(new[] { "BlobVial:1", "TrophyGreydwarf:2", "SurtlingCore:1", "FineWood:1", "Ice:2" }, frozen.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.Equal(4, Recipe("Greydwarf").m_resources.Length);
            // An unknown bottle prefab disables every recipe and logs that the bottle is
            // unresolved. Setting "BlobVial" again re-enables them.
            Plugin.EmptyBottle.Value = "NoSuchBottle";
            Rebuild();
            Assert.All(Catalog.All, s => Assert.False(Recipe(s.Id).m_enabled));
            Assert.Contains(World.Log, l => l.Contains("Merchant bottle unresolved"));
            Plugin.EmptyBottle.Value = "BlobVial";
            Rebuild();
            Assert.All(Catalog.All, s => Assert.True(Recipe(s.Id).m_enabled));
        }

        [Fact]
        public void ConsoleListsBottles()
        {
            global::Console.instance.TryRunCommand("tg_bottles");
            Assert.Contains("BlobVial = Corked vial", global::Console.instance.m_chatBuffer);
            // The listing ends with the configured prefab.
            Assert.Equal("EmptyBottlePrefab: BlobVial", global::Console.instance.m_chatBuffer.Last());
        }
    }
}
