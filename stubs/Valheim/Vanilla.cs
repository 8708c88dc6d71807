// Stand-in for the game's own content (the game is not rebuilt here), as plain data: the items,
// pieces, player and creature bodies that the plug-in names, built into the game scene's ObjectDB
// and ZNetScene. Figures are round values, not the game's.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameScene
{
    private static readonly string[] Creatures = ("Greydwarf:40 Troll:600 Neck:5 Greydwarf_Elite:150 Greydwarf_Shaman:60 Skeleton:40 Greyling:20 " +
        "Skeleton_Poison:100 Ghost:60 Bjorn:800 Abomination:800 Blob:50 Draugr:100 Draugr_Elite:200 Leech:60 Surtling:20 Wraith:100 " +
        "BogWitchKvastur:300 Fenring_Cultist:200 Hatchling:100 Fenring:300 StoneGolem:1500 Ulv:200 Wolf:80 Deathsquito:10 Goblin:175 " +
        "GoblinBrute:800 GoblinShaman:100 BlobTar:600 Dverger:200 DvergerMageFire:150 DvergerMageIce:150 DvergerMageSupport:150 Hare:20 " +
        "Gjall:1500 Seeker:300 SeekerBrute:2000 Tick:20 Asksvin:600 BonemawSerpent:3000 FallenValkyrie:2500 Charred_Archer:400 Morgen:5000 " +
        "Volture:200 Charred_Mage:700 Charred_Melee:600 TrollFrost:6000 JotunWarrior:2000 JotunWarriorDualWield:2000 JotunWitch:1500 " +
        "Elaking:700 ElakingLantern:700 Barka:4000 ElakingMole:500 BlobMork:300 Moose:800 Seal:100 Greydwarf_Frozen:100 " +
        "Greydwarf_Shaman_Frozen:150 Skeleton_DeepNorth:150").Split(' ');
    private static readonly string[] Trophies = ("TrophyGreydwarf TrophyForestTroll TrophyNeck TrophyGreydwarfBrute TrophyGreydwarfShaman TrophySkeleton " +
        "TrophySkeletonPoison TrophyGhost TrophyBjorn TrophyAbomination TrophyBlob TrophyDraugr TrophyDraugrElite TrophyLeech TrophySurtling TrophyWraith " +
        "TrophyKvastur TrophyCultist TrophyHatchling TrophyFenring TrophySGolem TrophyUlv TrophyWolf TrophyDeathsquito TrophyGoblin TrophyGoblinBrute " +
        "TrophyGoblinShaman TrophyGrowth TrophyDvergr TrophyHare TrophyGjall TrophySeeker TrophySeekerBrute TrophyTick TrophyAsksvin TrophyBonemawSerpent " +
        "TrophyFallenValkyrie TrophyCharredArcher TrophyMorgen TrophyVolture TrophyCharredMage TrophyCharredMelee TrophyFrostTroll TrophyJotunWarrior " +
        "TrophyJotunWitch TrophyElaking TrophyBarka TrophyMole TrophyBlob_Morkhalla TrophyMoose TrophySeal").Split(' ');
    private static readonly string[] Northern = "TrollFrost JotunWarrior JotunWarriorDualWield JotunWitch Elaking ElakingLantern Barka ElakingMole BlobMork Moose Seal Greydwarf_Frozen Greydwarf_Shaman_Frozen Skeleton_DeepNorth".Split(' ');
    private static readonly Dictionary<string, string> Ranged = new Dictionary<string, string>
    {
        { "DvergerMageFire", "DvergerStaffFire_fire_aoe" }, { "Charred_Mage", "charred_fireball_aoe" },
        { "FallenValkyrie", "FallenValkyrie_projectile_explosion" }, { "Fenring_Cultist", "cultist_fire_aoe" }
    };

    private static Transform root;
    private static readonly List<GameObject> Prefabs = new List<GameObject>();
    private static readonly List<GameObject> Items = new List<GameObject>();
    private static readonly List<StatusEffect> Effects = new List<StatusEffect>();

    private static GameObject Prefab(string name, string layer, bool item = false)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(root, false);
        Prefabs.Add(go);
        if (item) Items.Add(go);
        return go;
    }

    private static ItemDrop Item(string name, string displayName, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject go = Prefab(name, "item", true);
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        Localization.instance.AddWord("English", "item_" + name.ToLowerInvariant(), displayName);
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.3f, 0.2f);
        return drop;
    }

    private static T Effect<T>(string name) where T : StatusEffect
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name; effect.m_name = "$se_" + name.ToLowerInvariant();
        Effects.Add(effect);
        return effect;
    }

    /// <summary>An area effect; support ones carry no damage of their own.</summary>
    private static GameObject Area(string name, float radius)
    {
        GameObject go = Prefab(name, "effect");
        Aoe aoe = go.AddComponent<Aoe>();
        aoe.m_radius = radius;
        return go;
    }

    private static ItemDrop Weapon(string name, float damage, ItemDrop.ItemData.AiTarget target = ItemDrop.ItemData.AiTarget.Enemy, StatusEffect status = null, GameObject projectile = null)
    {
        ItemDrop weapon = Item(name, name, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        ItemDrop.ItemData.SharedData shared = weapon.m_itemData.m_shared;
        shared.m_damages.m_slash = damage; shared.m_damages.m_chop = damage; shared.m_damages.m_pickaxe = damage;
        shared.m_aiTargetType = target; shared.m_attackStatusEffect = status; shared.m_attackForce = 20f;
        shared.m_aiAttackRange = projectile ? 15f : 2f;
        shared.m_attack.m_attackRange = projectile ? 20f : 2.5f;
        shared.m_attack.m_attackProjectile = projectile;
        if (projectile) shared.m_attack.m_attackType = Attack.AttackType.Projectile;
        return weapon;
    }

    private static void Body(string id, float health)
    {
        GameObject go = Prefab(id, "character");
        go.AddComponent<ZNetView>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.5f; capsule.height = 1.8f; capsule.center = new Vector3(0f, 0.9f, 0f);
        bool animal = id == "Hare" || id == "Seal";
        Character character = animal ? go.AddComponent<Character>() : go.AddComponent<Humanoid>();
        character.m_name = "$enemy_" + id.ToLowerInvariant();
        character.m_health = health;
        character.m_faction = id.StartsWith("Dverger") ? Character.Faction.Dverger : animal || id == "Moose" ? Character.Faction.AnimalsVeg : Character.Faction.ForestMonsters;
        BaseAI ai = animal ? (BaseAI)go.AddComponent<AnimalAI>() : go.AddComponent<MonsterAI>();
        ai.m_aggravatable = id.StartsWith("Dverger");
        go.AddComponent<CharacterDrop>();
        if (animal || id == "Wolf" || id == "Asksvin" || id == "Moose") { go.AddComponent<Tameable>(); go.AddComponent<Procreation>(); }
        if (Northern.Contains(id))
        {
            GameObject ragdoll = Prefab(id + "_ragdoll", "effect");
            ragdoll.AddComponent<Ragdoll>();
            var effects = new List<EffectList.EffectData> { new EffectList.EffectData { m_prefab = ragdoll } };
            if (id == "TrollFrost") effects.Add(new EffectList.EffectData { m_prefab = Prefab("sfx_gameltroll_death", "effect") });
            character.m_deathEffects = new EffectList { m_effectPrefabs = effects.ToArray() };
        }
        if (id == "Asksvin" || id == "Moose" || id == "TrollFrost")
        {
            var saddle = new GameObject("saddle"); saddle.transform.SetParent(go.transform, false); saddle.AddComponent<Sadle>();
            var run = new GameObject("RunHitDamager"); run.transform.SetParent(go.transform, false); run.AddComponent<Aoe>(); run.AddComponent<BoxCollider>();
        }
        if (id == "BonemawSerpent") { var tail = new GameObject("tail"); tail.transform.SetParent(go.transform, false); tail.AddComponent<Tail>(); }
        if (!(character is Humanoid humanoid)) return;
        var items = new List<GameObject> { Weapon(id + "_attack", health / 10f).gameObject };
        if (id == "Tick") items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attach = true;
        if (id == "TrollFrost") items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_spawnOnHit = Area("trollsnow_groundslam_aoe", 4f);
        if (Ranged.TryGetValue(id, out string impact))
        {
            GameObject shot = Prefab(id + "_projectile", "effect");
            Projectile projectile = shot.AddComponent<Projectile>();
            projectile.m_aoe = 1f; projectile.m_spawnOnHit = Area(impact, 3f);
            items.Add(Weapon(id + "_staff", health / 10f, ItemDrop.ItemData.AiTarget.Enemy, null, shot).gameObject);
        }
        if (id == "Greydwarf_Shaman" || id == "Greydwarf_Shaman_Frozen")
            items.Add(Weapon(id + "_heal", 0f, ItemDrop.ItemData.AiTarget.FriendHurt, Effect<SE_Stats>(id + "_Heal").Configure(20f), Area(id + "_heal_aoe", 6f)).gameObject);
        if (id == "GoblinShaman")
        {
            SE_Shield shield = Effect<SE_Shield>("GoblinShaman_shield"); shield.m_absorbDamage = 50f; shield.m_absorbDamageWorldLevel = 10f; shield.m_absorbDamagePerSkillLevel = 1f;
            items.Add(Weapon("GoblinShaman_attack_protect", 0f, ItemDrop.ItemData.AiTarget.Friend, shield, Area("GoblinShaman_protect_aoe", 6f)).gameObject);
        }
        if (id == "DvergerMageSupport")
        {
            items.Add(Weapon("DvergerMistile", 10f).gameObject);
            items.Add(Weapon("DvergerStaffHeal_heal", 0f, ItemDrop.ItemData.AiTarget.FriendHurt, Effects.First(e => e.name == "SE_Dvergr_heal"), Area("DvergerStaffHeal_heal_aoe", 6f)).gameObject);
            items.Add(Weapon("DvergerStaffSupport_buff", 0f, ItemDrop.ItemData.AiTarget.Friend, Effects.First(e => e.name == "SE_Dvergr_buff"), Area("DvergerStaffSupport_buff_aoe", 6f)).gameObject);
        }
        if (id == "Gjall") items.Add(Weapon("gjall_attack_egg", 10f).gameObject);
        if (id == "Charred_Mage") items.Add(Weapon("charred_magestaff_summon", 0f).gameObject);
        humanoid.m_defaultItems = items.ToArray();
    }

    private static SE_Stats Configure(this SE_Stats effect, float heal)
    {
        effect.m_healthUpFront = heal; effect.m_healthPerTick = heal / 10f; effect.m_healthOverTime = heal; effect.m_healthRegenMultiplier = 1.5f;
        return effect;
    }

    /// <summary>Loads the game scene: its content, ObjectDB, ZNetScene, ZNet, Game, the map, the
    /// console, the text box, the message and enemy HUDs, on flat ground above the water.</summary>
    public static GameObject Load(float groundHeight = 32f)
    {
        // Unity's Physics has no ground height and finds ground only through colliders and
        // terrain. The stubbed Physics used here instead takes a flat ground plane at this height.
        Physics.groundHeight = groundHeight;
        root = new GameObject("_Vanilla").transform;
        root.gameObject.SetActive(false);
        Prefabs.Clear(); Items.Clear(); Effects.Clear();
        Localization.instance.AddWord("English", "KEY_Use", "E");
        Localization.instance.AddWord("English", "item_weight", "Weight");
        Item("BlobVial", "Corked vial", ItemDrop.ItemData.ItemType.Material, 50);
        foreach (string trophy in Trophies) Item(trophy, trophy, ItemDrop.ItemData.ItemType.Trophy, 20);
        Item("SurtlingCore", "Surtling core", ItemDrop.ItemData.ItemType.Material, 50);
        Item("FineWood", "Fine wood", ItemDrop.ItemData.ItemType.Material, 50);
        Item("Ice", "Ice", ItemDrop.ItemData.ItemType.Material, 50);
        Weapon("Dverger_melee", 10f);
        Effect<SE_Stats>("SE_Dvergr_heal").Configure(30f);
        Effect<SE_Stats>("SE_Dvergr_buff").m_damageModifier = 1.5f;
        GameObject station = Prefab("piece_artisanstation", "piece");
        station.AddComponent<ZNetView>(); station.AddComponent<CraftingStation>().m_name = "$piece_artisanstation"; station.AddComponent<Piece>();
        foreach (string stand in new[] { "itemstand", "itemstandh" })
        {
            GameObject go = Prefab(stand, "piece");
            go.AddComponent<ZNetView>();
            go.AddComponent<ItemStand>().m_supportedTypes.AddRange(new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.Trophy });
        }
        GameObject wall = Prefab("wood_wall", "piece");
        wall.AddComponent<ZNetView>(); wall.AddComponent<WearNTear>(); wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        foreach (string creature in Creatures) Body(creature.Split(':')[0], float.Parse(creature.Split(':')[1], System.Globalization.CultureInfo.InvariantCulture));
        GameObject player = Prefab("Player", "character");
        player.AddComponent<ZNetView>();
        var body = player.AddComponent<CapsuleCollider>(); body.radius = 0.4f; body.height = 1.85f; body.center = new Vector3(0f, 0.9f, 0f);
        player.AddComponent<Player>().m_name = "$player";

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ObjectDB>().m_items.AddRange(Items);
        main.GetComponent<ObjectDB>().m_StatusEffects.AddRange(Effects);
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs);
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Game>().m_playerPrefab = player;
        main.AddComponent<Minimap>();
        main.AddComponent<Console>();
        main.AddComponent<TextInput>();
        main.AddComponent<MessageHud>();
        main.AddComponent<EnemyHud>();
        main.SetActive(true);
        return main;
    }
}
