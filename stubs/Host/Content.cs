// The host's part: the game's placeholder content. Blank stand-ins for the vanilla prefabs the plug-in
// names (item bases and donors, recipe items, icons, effects, stations, the Grausten chest, the player
// and two creatures), with the paths, components and values it looks up; art is a blank cube. Not the game.
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace Host
{
    internal static class Content
    {
        private static GameObject holder;
        private static ZNetScene scene;
        private static ObjectDB db;

        internal static void Load(ZNetScene netScene, ObjectDB objectDB)
        {
            scene = netScene;
            db = objectDB;
            holder = new GameObject("VanillaPrefabs");
            holder.SetActive(false);

            var frostResist = ScriptableObject.CreateInstance<SE_Stats>();
            frostResist.name = "Potion_frostresist";
            frostResist.m_icon = new Sprite { name = "frostresist_icon" };
            db.m_StatusEffects.Add(frostResist);

            var hammerTable = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            hammerTable.transform.SetParent(holder.transform, false);

            // item bases: two-handed unless said otherwise
            Weapon("THSwordGold_FrostFire", "attach/Krom", SkillType.Swords, slash: 110, fire: 30, block: 50, lod: true);
            Effect("Burny vfx", scene.GetPrefab("THSwordGold_FrostFire").transform.Find("attach/Krom"));
            Weapon("SledgeDemolisher", "attach/default", SkillType.Clubs, blunt: 130, lightning: 30, block: 60, lod: true);
            Weapon("BattleaxeGold", "attach/battleaxe", SkillType.Axes, slash: 120, chop: 40, block: 40, lod: true);
            Daggers();
            Fists();
            Weapon("SwordGold", "attach/default", SkillType.Swords, slash: 90, block: 30, type: ItemType.OneHandedWeapon, lod: true);
            Weapon("ShieldGold", "attach/default", SkillType.Blocking, block: 80, type: ItemType.Shield, lod: true);
            foreach (string tool in new[] { "Hoe", "Cultivator", "Scythe", "Hammer" })
            {
                ItemDrop.ItemData.SharedData shared = Weapon(tool, "attach/default", tool == "Scythe" ? SkillType.Farming : SkillType.None, blunt: 5, type: ItemType.Tool);
                shared.m_attack.m_attackStamina = 5f;
                shared.m_secondaryAttack = new Attack { m_attackType = tool == "Scythe" ? Attack.AttackType.Area : Attack.AttackType.None, m_attackStamina = 12f };
                shared.m_icons = new[] { new Sprite { name = tool + "_icon" } };
            }
            db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;
            ItemDrop ruby = Material("Ruby");
            ruby.gameObject.AddComponent<SphereCollider>();
            Blank.Model("model", ruby.transform);
            AddLod(ruby.gameObject, ruby.GetComponentsInChildren<Renderer>(true));

            // donors of block, durability and tool tier, the blood hit effects and the emblem's metal
            string[] donors = { "Battleaxe", "BattleaxeCrystal", "BattleaxeBlackmetal", "THSwordKrom", "THSwordGold", "THSwordSlayerBlood", "SwordIron" };
            for (int i = 0; i < donors.Length; i++)
            {
                ItemDrop.ItemData.SharedData shared = Weapon(donors[i], "attach/default", SkillType.Swords, slash: 60 + 20 * i, block: 30 + 10 * i);
                shared.m_maxDurability = 150 + 50 * i;
                shared.m_toolTier = i;
            }

            foreach (string fx in new[] { "fx_iceshard_hit", "fx_frozenking_punch_aoe", "fx_bloodweapon_hit", "fx_sledge_demolisher_hit",
                         "fx_fireskeleton_nova", "vfx_torch_hit", "fx_chainlightning_red" })
                EffectPrefab(fx);
            GameObject lightningHit = EffectPrefab("fx_lightningweapon_hit");
            lightningHit.AddComponent<ZSFX>();
            lightningHit.AddComponent<AudioSource>();
            lightningHit.AddComponent<Light>().color = new Color(1f, 0.9f, 0.5f);
            Prefab("sfx_weapons_lightning_impact").AddComponent<AudioSource>();
            EffectPrefab("staff_iceshard_projectile").AddComponent<Projectile>();
            Aoe chain = EffectPrefab("ChainLightningRed").AddComponent<Aoe>();
            chain.m_damage = new HitData.DamageTypes { m_lightning = 20f };
            chain.m_radius = 4f;
            chain.m_chainObj = chain.gameObject;
            chain.m_chainEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = scene.GetPrefab("fx_chainlightning_red") } };
            ItemDrop.ItemData.SharedData blood = db.GetItemPrefab("THSwordSlayerBlood").GetComponent<ItemDrop>().m_itemData.m_shared;
            var splash = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = scene.GetPrefab("fx_bloodweapon_hit") } } };
            blood.m_hitEffect = splash; blood.m_attack.m_hitEffect = splash; blood.m_secondaryAttack.m_hitEffect = splash;

            // recipe items, and the ones whose icons the effects borrow
            foreach (string item in new[] { "FlametalNew", "GemstoneBlue", "MorgenSinew", "TrophyFallenValkyrie", "Iron", "Eitr", "BlackCore",
                         "TrophySeekerBrute", "MechanicalSpring", "TrophyGjall", "Silver", "Crystal", "Thunderstone", "TrophySGolem", "BlackMetal",
                         "Tar", "GoblinTotem", "TrophyGoblinBrute", "GemstoneRed", "TrophyMorgen", "Blackwood", "MoltenCore", "TrophyCharredMelee",
                         "Bloodbag", "Chain", "TrophyDraugrElite", "WolfClaw", "TrophyFenring", "Needle", "TrophyDeathsquito", "Carapace",
                         "TrophyTick", "Gold", "OrbThunderBlood", "TrophyJotunWarrior", "Wood", "Wishbone", "Feathers", "Stone" })
                Material(item).m_itemData.m_shared.m_icons = new[] { new Sprite { name = item + "_icon" } };

            foreach (string station in new[] { "piece_workbench", "forge", "blackforge", "piece_cauldron", "piece_artisanstation", "piece_stonecutter", "piece_magetable" })
            {
                GameObject go = Prefab(station);
                go.AddComponent<Piece>().m_name = "$" + station;
                go.AddComponent<CraftingStation>().m_name = "$" + station;
            }

            GameObject chest = Prefab("piece_chest_grausten");
            Piece piece = chest.AddComponent<Piece>();
            piece.m_name = "$piece_chestgrausten";
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Material("Grausten"), m_amount = 20 } };
            Container container = chest.AddComponent<Container>();
            container.m_name = "$piece_chestgrausten";
            container.m_width = 6;
            container.m_height = 4;
            chest.AddComponent<WearNTear>().m_health = 1500f;
            chest.AddComponent<BoxCollider>().size = new Vector3(1.6f, 1f, 1f);
            Blank.Model("body", chest.transform).transform.localScale = new Vector3(1.6f, 0.8f, 1f);
            GameObject lid = Blank.Model("lid", chest.transform);
            lid.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            lid.transform.localScale = new Vector3(1.6f, 0.2f, 1f);

            Creature("Player", Character.Faction.Players, 100f, player: true);
            Creature("Greydwarf", Character.Faction.ForestMonsters, 150f);
            Creature("Eikthyr", Character.Faction.Boss, 500f).m_boss = true;
        }

        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<ZNetView>();
            scene.AddPrefab(go);
            return go;
        }

        private static ItemDrop Material(string name)
        {
            GameObject go = Prefab(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            drop.m_itemData.m_dropPrefab = go;
            db.m_items.Add(go);
            return drop;
        }

        private static ItemDrop.ItemData.SharedData Weapon(string name, string meshPath, SkillType skill, float slash = 0, float blunt = 0,
            float fire = 0, float lightning = 0, float chop = 0, float block = 0, ItemType type = ItemType.TwoHandedWeapon, bool lod = false)
        {
            ItemDrop drop = Material(name);
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_itemType = type;
            shared.m_skillType = skill;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 4;
            shared.m_useDurability = true;
            shared.m_damages = new HitData.DamageTypes { m_slash = slash, m_blunt = blunt, m_fire = fire, m_lightning = lightning, m_chop = chop };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = slash > 0 ? 6 : 0, m_blunt = blunt > 0 ? 6 : 0, m_chop = chop > 0 ? 6 : 0 };
            shared.m_blockPower = block;
            shared.m_blockPowerPerLevel = block > 0 ? 5 : 0;
            shared.m_deflectionForce = block > 0 ? 40 : 0;
            shared.m_attack = new Attack { m_attackStamina = 15f };
            shared.m_secondaryAttack = new Attack { m_attackStamina = 25f, m_damageMultiplier = 3f, m_attackType = Attack.AttackType.Vertical };
            shared.m_hitEffect = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };
            shared.m_icons = new[] { new Sprite { name = name + "_icon" } };
            Transform parent = drop.transform;
            string[] parts = meshPath.Split('/');
            foreach (string part in parts.Take(parts.Length - 1))
                parent = parent.Find(part) ?? new GameObject(part) { transform = { parent = parent } }.transform;
            GameObject blade = Blank.Model(parts.Last(), parent);
            blade.AddComponent<MeshCollider>().sharedMesh = blade.GetComponent<MeshFilter>().sharedMesh;
            blade.AddComponent<MeleeWeaponTrail>();
            if (lod) AddLod(drop.gameObject, new Renderer[] { blade.GetComponent<MeshRenderer>() });
            return shared;
        }

        private static void AddLod(GameObject go, Renderer[] renderers) =>
            go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, renderers), new LOD(0.1f, new Renderer[0]) });

        /// <summary>Skoll and Hati: two modelled daggers and the skinned fists with their hand bones.</summary>
        private static void Daggers()
        {
            Weapon("KnifeSkollAndHati", "attach/skoll", SkillType.Knives, slash: 30, block: 10, lod: true);
            Transform item = scene.GetPrefab("KnifeSkollAndHati").transform;
            Blank.Model("hatti", item.Find("attach")).AddComponent<BoxCollider>();
            Skin(item, "RightHand", "LeftHand");
        }

        /// <summary>The gold fists: the hand mesh on attach, its pieces named with their bone suffix, the skinned arms.</summary>
        private static void Fists()
        {
            Weapon("FistGold", "attach", SkillType.Unarmed, blunt: 40, block: 20);
            Transform item = scene.GetPrefab("FistGold").transform;
            Blank.Model("plate_ForeArm", item.Find("attach"));
            Blank.Model("claw_Hand", item.Find("attach"));
            Skin(item, "LeftHand", "RightHand", "LeftForeArm", "RightForeArm");
        }

        private static void Skin(Transform item, params string[] bones)
        {
            var skin = new GameObject("attach_skin");
            skin.transform.SetParent(item, false);
            var model = new GameObject("skin");
            model.transform.SetParent(skin.transform, false);
            SkinnedMeshRenderer renderer = model.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = Blank.Cube("skin_mesh");
            renderer.sharedMaterial = Blank.Material("skin_mat");
            renderer.bones = bones.Select(b => { var t = new GameObject(b).transform; t.SetParent(skin.transform, false); return t; }).ToArray();
        }

        private static GameObject EffectPrefab(string name)
        {
            GameObject go = Prefab(name);
            go.AddComponent<TimedDestruction>().m_timeout = 2f;
            Effect("particles", go.transform);
            return go;
        }

        private static void Effect(string name, Transform parent) => Blank.Effect(name, parent);

        private static Character Creature(string name, Character.Faction faction, float health, bool player = false)
        {
            GameObject go = Prefab(name);
            go.layer = LayerMask.NameToLayer("character");
            Humanoid body = player ? go.AddComponent<Player>() : go.AddComponent<Humanoid>();
            body.m_name = "$enemy_" + name.ToLowerInvariant();
            body.m_faction = faction;
            body.m_health = health;
            go.AddComponent<Rigidbody>().mass = player ? 1f : 10f;
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.radius = 0.4f;
            go.AddComponent<ZSyncAnimation>();
            ItemDrop unarmed = Material(name + "_unarmed");
            unarmed.m_itemData.m_shared.m_itemType = ItemType.TwoHandedWeapon;
            unarmed.m_itemData.m_shared.m_skillType = SkillType.Unarmed;
            unarmed.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_blunt = player ? 10f : 30f };
            body.m_unarmedWeapon = unarmed;
            if (player)
            {
                VisEquipment vis = go.AddComponent<VisEquipment>();
                var model = new GameObject("body");
                model.transform.SetParent(go.transform, false);
                var hips = new GameObject("Hips");
                hips.transform.SetParent(go.transform, false);
                hips.transform.localPosition = new Vector3(0f, 1f, 0f);
                vis.m_bodyModel = model.AddComponent<SkinnedMeshRenderer>();
                vis.m_bodyModel.bones = new[] { hips.transform };
            }
            return body;
        }
    }
}
