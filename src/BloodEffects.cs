/*
 * Builds the five-stage blood greatsword line and the effects each stage's weapon carries. Build
 * runs first: it creates one bleed status effect per stage, a blood burst area effect for stages
 * with burst damage, and the flying shadow cut prefab, storing them on the stages and in static
 * fields. CreateItems then yields one item per stage, and each item's callbacks reach back here.
 * ApplyStage writes the stage's values into the weapon's shared data and records that data on the
 * stage. Describe reads that live state to build the tooltip, and BindSettings maps config entries
 * onto the same objects, so a changed setting shows in both the game and the tooltip.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Runeforged
{
    // The evolving blood sword: stage by stage it bleeds
    // more, gains life steal, and from stage 3 its hits can burst in blood.
    internal static partial class BloodEffects
    {
        /// <summary>
        /// Only a prefix: Build appends the stage number, so stage 3's effect is
        /// "SE_Runeforged_Sangramento3", and MakeShadowCut rebuilds the stage 5 name the same way
        /// to find its bleed.
        /// </summary>
        private const string BleedName = "SE_Runeforged_Sangramento";
        /// <summary>
        /// Also a prefix; MakeBurst appends the stage number, giving one burst prefab per stage.
        /// </summary>
        private const string BurstName = "Runeforged_ExplosaoSangue";
        private const string CutName = "Runeforged_CorteSombrio";

        private const string BaseSword = "THSwordGold_FrostFire";
        /// <summary>
        /// A fraction from 0 to 1: 0.12 means about one primary hit in eight spawns a burst, and
        /// Describe shows it as "12%".
        /// </summary>
        private const float BurstChance = 0.12f;
        private const float BurstRadius = 3.5f;

        /// <summary>
        /// Describe divides this by 3, the multiplier of a normal heavy attack, so the default 6
        /// reads as "2x" in the tooltip.
        /// </summary>
        private const float ShadowCutMultiplier = 6f;
        private const float ShadowCutHealthPercent = 33.3f;
        private const float CutSlash = 500f;
        private const float CutSlashPerLevel = 16f;
        private const float CutSpirit = 80f;

        internal static readonly Color BloodRed = new Color(0.85f, 0.03f, 0.06f);
        internal static readonly Color ShadowPurple = new Color(0.42f, 0.04f, 0.85f);

        /// <summary>
        /// CreateItems finds a stage's successor by Number + 1, so the numbers must run without
        /// gaps. Stages 1 and 2 leave BurstSlash at zero and get no burst, and stage 1 leaves
        /// LifeSteal at zero, so its heal line is hidden.
        /// </summary>
        internal static readonly BloodStage[] Stages =
        {
            new BloodStage { Number = 1, NameEN = "Bloodheart", NamePT = "Bloodheart",
                Visual = "Bloodheart_visual", Scale = 1f, Pendant = false,
                Slash = 90f, SlashPerLevel = 6f, Spirit = 30f,
                StatsFrom = "Battleaxe", BleedPerStack = 3f,
                Station = CraftingStations.Forge, StationLevel = 2,
                Requirements = new[] { new Req("Iron", 20, 10), new Req("Bloodbag", 10, 5), new Req("Chain", 3), new Req("TrophyDraugrElite", 1) } },
            new BloodStage { Number = 2, NameEN = "Bloodheart II", NamePT = "Bloodheart II",
                Visual = "Bloodheart_visual", Scale = 1.05f, Pendant = false,
                Slash = 110f, SlashPerLevel = 6f, Spirit = 30f,
                StatsFrom = "BattleaxeCrystal", BleedPerStack = 4f, LifeSteal = 3f,
                Station = CraftingStations.Forge, StationLevel = 3,
                Requirements = new[] { new Req("Bloodheart1", 1, 0), new Req("Silver", 20, 10), new Req("WolfClaw", 3), new Req("TrophyFenring", 1) } },
            new BloodStage { Number = 3, NameEN = "Bloodheart III", NamePT = "Bloodheart III",
                Visual = "Bloodheart_visual", Scale = 1.1f, Pendant = false,
                Slash = 130f, SlashPerLevel = 6f, Spirit = 30f,
                StatsFrom = "BattleaxeBlackmetal", BleedPerStack = 5f, LifeSteal = 3f,
                BurstSlash = 80f, BurstSlashPerLevel = 8f,
                Station = CraftingStations.Forge, StationLevel = 4,
                Requirements = new[] { new Req("Bloodheart2", 1, 0), new Req("BlackMetal", 20, 10), new Req("Needle", 10, 5), new Req("TrophyDeathsquito", 1) } },
            new BloodStage { Number = 4, NameEN = "Bloodheart IV", NamePT = "Bloodheart IV",
                Visual = "Bloodheart_visual", Scale = 1.15f, Pendant = true,
                Slash = 155f, SlashPerLevel = 6f, Spirit = 30f,
                StatsFrom = "THSwordKrom", BleedPerStack = 7f, LifeSteal = 4f,
                BurstSlash = 100f, BurstSlashPerLevel = 10f, Execution = true,
                Station = CraftingStations.BlackForge, StationLevel = 2,
                Requirements = new[] { new Req("Bloodheart3", 1, 0), new Req("Carapace", 15, 8), new Req("Eitr", 10, 5), new Req("TrophyTick", 1) } },
            new BloodStage { Number = 5, NameEN = "True Bloodheart", NamePT = "Bloodheart Verdadeira",
                Visual = "Bloodheart_visual", Scale = 1.4f, Pendant = true,
                Slash = 250f, SlashPerLevel = 8f, Spirit = 40f,
                StatsFrom = "THSwordGold", BleedPerStack = 9f, LifeSteal = 5f,
                BurstSlash = 125f, BurstSlashPerLevel = 12f, Execution = true, ShadowCut = true,
                Station = CraftingStations.BlackForge, StationLevel = 4,
                Requirements = new[] { new Req("Bloodheart4", 1, 0), new Req("Gold", 20, 10), new Req("OrbThunderBlood", 1), new Req("TrophyJotunWarrior", 1) } },
        };

        // The Executioner threshold each stage starts with: hits on creatures at or below this
        // fraction of health are fatal.
        internal const float DefaultExecutionThreshold = 0.05f;
        /// <summary>
        /// Filled once when the class is initialised, from the stages with Execution set (4 and 5
        /// here), each starting at 0.05. Values are fractions of health, while the config entry in
        /// BindSettings works in percent.
        /// </summary>
        internal static readonly Dictionary<string, float> ExecutionThreshold =
            Stages.Where(s => s.Execution).ToDictionary(s => s.Id, s => DefaultExecutionThreshold);

        /// <summary>
        /// Null until Build runs. ApplyStage and BindSettings attach it or bind its settings only
        /// when it exists.
        /// </summary>
        private static GameObject shadowCut;
        /// <summary>
        /// Stays null if the game's blood hit effect can't be found. That leaves the bleed without
        /// its tick effect and stops any bursts from being made.
        /// </summary>
        internal static GameObject BloodVfx;

        /// <summary>
        /// A lazy iterator: nothing is built until it is enumerated. Each item's callbacks keep
        /// hold of their own stage and its successor.
        /// </summary>
        internal static IEnumerable<ArsenalItem> CreateItems()
        {
            foreach (var s in Stages)
            {
                var stage = s;
                // Null for the last stage, so stage 5's tooltip has no "Evolves into" line.
                var next = Stages.FirstOrDefault(x => x.Number == s.Number + 1);
                yield return new ArsenalItem
                {
                    PrefabName = s.Id,
                    BasePrefab = BaseSword,
                    MeshPath = "attach/Krom",
                    Visual = s.Visual,
                    NameEN = s.NameEN,
                    NamePT = s.NamePT,
                    DescEN = "A blood greatsword that evolves with you. Its veins drink the blood of every foe.",
                    DescPT = "Uma espadona de sangue que evolui contigo. As veias bebem o sangue de cada inimigo.",
                    DescribeEffects = pt => Describe(stage, next, pt),
                    BindEffects = settings => BindSettings(stage, settings),
                    CopyBaseRecipe = false,
                    Station = s.Station,
                    StationLevel = s.StationLevel,
                    Requirements = s.Requirements,
                    ShowPendant = s.Pendant,
                    VisualScale = s.Scale,
                    PulseEmission = true,
                    Customize = (item, log) => ApplyStage(stage, item, log),
                };
            }
        }

        /// <summary>
        /// Builds the tooltip one line per active effect. It reads the bleed object, the recorded
        /// shared data and the threshold table at call time, so it shows values already changed
        /// through config. Anything not built yet is simply left out.
        /// </summary>
        private static string Describe(BloodStage s, BloodStage next, bool pt)
        {
            var lines = new List<string>();
            if (s.Bleed != null && s.Bleed.DamagePerStack > 0)
                lines.Add(pt ? string.Format("<color=#FF5A5A>Sangramento</color>: cada golpe faz o inimigo sangrar ({0:0.#} por segundo, acumula até {1}).", s.Bleed.DamagePerStack, s.Bleed.MaxStacks)
                             : string.Format("<color=#FF5A5A>Bleeding</color>: every hit makes the enemy bleed ({0:0.#} per second, stacks up to {1}).", s.Bleed.DamagePerStack, s.Bleed.MaxStacks));
            // Shared is set only by ApplyStage; before that the null check yields 0 and the heal
            // line is skipped.
            var heal = s.Shared?.m_attack.m_attackHealthReturnHit ?? 0;
            if (heal > 0)
                lines.Add(pt ? string.Format("<color=#FF5A5A>Sede de Sangue</color>: cada golpe cura-te {0:0.#} de vida.", heal)
                             : string.Format("<color=#FF5A5A>Bloodthirst</color>: each hit heals you {0:0.#} health.", heal));
            // Needs both a built burst and a positive spawn chance, so a chance set to 0 in config
            // hides the line.
            if (s.Burst != null && s.Shared != null && s.Shared.m_attack.m_spawnOnHitChance > 0)
            {
                var c = s.Shared.m_attack.m_spawnOnHitChance * 100f;
                lines.Add(pt ? string.Format("<color=#FF5A5A>Explosão de Sangue</color>: {0:0.#}% dos golpes rebentam em sangue à volta do alvo.", c)
                             : string.Format("<color=#FF5A5A>Blood Burst</color>: {0:0.#}% of hits burst in blood around the target.", c));
            }
            // A threshold of 0 hides the line. The default 0.05 prints as "5%".
            if (ExecutionThreshold.TryGetValue(s.Id, out var th) && th > 0)
                lines.Add(pt ? string.Format("<color=#FF5A5A>Execução</color>: um golpe numa criatura com {0:0.#}% de vida ou menos mata-a.", th * 100f)
                             : string.Format("<color=#FF5A5A>Execution</color>: a hit on a creature at {0:0.#}% health or less kills it.", th * 100f));
            if (s.ShadowCut && s.Shared != null)
            {
                var sec = s.Shared.m_secondaryAttack;
                // Worked example: the default multiplier 6 divided by 3 gives "2x the damage of a
                // heavy attack".
                var mult = sec.m_damageMultiplier / 3f;
                var cost = sec.m_attackHealthPercentage;
                lines.Add(pt ? string.Format("<color=#B07CFF>Corte Sombrio</color>: o ataque secundário faz {0:0.#}x o dano de um golpe forte e lança um corte roxo-preto à distância, mas custa {1:0.#}% da tua vida.", mult, cost)
                             : string.Format("<color=#B07CFF>Shadow Cut</color>: the secondary attack deals {0:0.#}x the damage of a heavy attack and throws a purple-black cut at range, but costs {1:0.#}% of your health.", mult, cost));
            }
            if (next != null)
                lines.Add(pt ? "<color=#B4B4B4>Evolui para " + next.NamePT + ".</color>" : "<color=#B4B4B4>Evolves into " + next.NameEN + ".</color>");
            // Returns an empty string when no effect applies.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Registers the stage's config entries. Each callback writes straight into the live
        /// objects the game reads: the stage's bleed effect, the weapon's shared data, the burst's
        /// Aoe and the shadow cut component. Entries are added only for effects this stage actually
        /// has and that Build managed to create.
        /// </summary>
        private static void BindSettings(BloodStage s, ItemSettings settings)
        {
            // Captured once, so every setter below edits the same shared data the item uses.
            var shared = settings.Custom.ItemDrop.m_itemData.m_shared;
            if (s.Bleed != null)
            {
                var bleed = s.Bleed;
                // These setters change the stage's bleed template, not the bleeds already running
                // on creatures.
                settings.Bind("Bleeding Damage Per Stack", bleed.DamagePerStack,
                    "Bleeding damage per second for each stack (0 = no bleeding).", v => bleed.DamagePerStack = v);
                settings.Bind("Bleeding Max Stacks", bleed.MaxStacks,
                    "How many hits can stack the bleeding.", v => bleed.MaxStacks = v, new AcceptableValueRange<int>(1, 20));
                settings.Bind("Bleeding Duration", bleed.m_ttl,
                    "Seconds the bleeding lasts after the last hit.", v => bleed.m_ttl = v);
            }
            settings.Bind("Bloodthirst Heal Per Hit", s.LifeSteal,
                "Health you get back for every enemy hit (0 = off).",
                v => { shared.m_attack.m_attackHealthReturnHit = v; shared.m_secondaryAttack.m_attackHealthReturnHit = v; });
            if (s.Burst != null)
            {
                // A burst prefab without an Aoe component gets no settings.
                var aoe = s.Burst.GetComponent<Aoe>();
                if (aoe != null)
                {
                    settings.Bind("Blood Burst Chance", shared.m_attack.m_spawnOnHitChance,
                        "Chance (0-1) that a primary hit bursts in blood.",
                        v => shared.m_attack.m_spawnOnHitChance = v, new AcceptableValueRange<float>(0f, 1f));
                    settings.Bind("Blood Burst Slash Damage", aoe.m_damage.m_slash,
                        "Slash damage of the blood burst.", v => aoe.m_damage.m_slash = v);
                    settings.Bind("Blood Burst Slash Damage Per Level", aoe.m_damagePerLevel.m_slash,
                        "Extra slash damage of the blood burst per upgrade level.", v => aoe.m_damagePerLevel.m_slash = v);
                    settings.Bind("Blood Burst Radius", aoe.m_radius,
                        "Radius of the blood burst (metres).", v => aoe.m_radius = v);
                }
            }
            // The entry is in percent and the table holds fractions: 5 becomes 0.05. Negative
            // input is raised to 0, which turns execution off.
            if (ExecutionThreshold.ContainsKey(s.Id))
                settings.Bind("Execution Health Percent", ExecutionThreshold[s.Id] * 100f,
                    "Creatures at or below this % of health die on hit (0 = off). Never players or tames.",
                    v => ExecutionThreshold[s.Id] = Mathf.Max(0f, v) / 100f,
                    new AcceptableValueRange<float>(0f, 50f));
            if (s.ShadowCut)
            {
                var sec = shared.m_secondaryAttack;
                settings.Bind("Shadow Cut Damage Multiplier", sec.m_damageMultiplier,
                    "Damage multiplier of the secondary attack (a normal heavy attack is 3).", v => sec.m_damageMultiplier = v);
                settings.Bind("Shadow Cut Health Cost Percent", sec.m_attackHealthPercentage,
                    "% of your CURRENT health each Shadow Cut costs (so it never kills you).",
                    v => sec.m_attackHealthPercentage = v, new AcceptableValueRange<float>(0f, 99f));
                // Only one prefab backs the cut, so its damage, speed and lifetime are shared by
                // every weapon that spawns it.
                if (shadowCut != null)
                {
                    var cut = shadowCut.GetComponent<CorteSombrio>();
                    if (cut != null)
                    {
                        settings.Bind("Shadow Cut Slash Damage", cut.Damage.m_slash,
                            "Slash damage of the flying cut.", v => cut.Damage.m_slash = v);
                        settings.Bind("Shadow Cut Slash Damage Per Level", cut.DamagePerLevel.m_slash,
                            "Extra slash damage of the flying cut per upgrade level.", v => cut.DamagePerLevel.m_slash = v);
                        settings.Bind("Shadow Cut Spirit Damage", cut.Damage.m_spirit,
                            "Spirit damage of the flying cut.", v => cut.Damage.m_spirit = v);
                        settings.Bind("Shadow Cut Speed", cut.Speed,
                            "Speed of the flying cut (metres per second). Range = speed x lifetime.", v => cut.Speed = v);
                        settings.Bind("Shadow Cut Lifetime", cut.Life,
                            "Seconds the flying cut lasts.", v => cut.Life = v);
                    }
                }
            }
        }

        /// <summary>
        /// The keys are the lowercase forms of the $ tokens Build puts on each bleed effect's name
        /// and tooltip.
        /// </summary>
        internal static void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> pt)
        {
            en["se_runeforged_sangramento"] = "Bleeding";
            en["se_runeforged_sangramento_tooltip"] = "Losing blood every second. Up to 3 stacks.";
            pt["se_runeforged_sangramento"] = "Sangramento";
            pt["se_runeforged_sangramento_tooltip"] = "A perder sangue a cada segundo. Acumula até 3.";
        }

        internal static void Build(ManualLogSource log)
        {
            // Build has already run if stage 1 has its bleed, so a second call returns at once
            // instead of registering duplicate effects and prefabs.
            if (Stages[0].Bleed != null) return;

            BloodVfx = Find<GameObject>("fx_bloodweapon_hit");
            if (BloodVfx == null) log.LogWarning("fx_bloodweapon_hit not found: blood effects will have no vfx");

            // Borrows the first icon of the Bloodbag item. Any missing link in the chain gives a
            // null icon rather than an error.
            var icon = Find<GameObject>("Bloodbag")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?.FirstOrDefault();

            foreach (var s in Stages)
            {
                // Every stage gets its own instance, so bleed damage and config changes stay
                // separate per stage.
                var se = ScriptableObject.CreateInstance<SE_Sangramento>();
                se.name = BleedName + s.Number;
                se.m_name = "$se_runeforged_sangramento";
                se.m_tooltip = "$se_runeforged_sangramento_tooltip";
                se.m_icon = icon;
                // Five seconds by default; each new hit restarts this timer through ResetTime.
                se.m_ttl = 5f;
                se.DamagePerStack = s.BleedPerStack;
                if (BloodVfx != null)
                    se.m_tickEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = BloodVfx, m_enabled = true, m_variant = -1 } } };
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false)); // local prefab, reference intact
                // Storing the effect on the stage is what lets ApplyStage, Describe and
                // BindSettings find it, and what marks the stages as built.
                s.Bleed = se;

                // With the current table this makes bursts for stages 3 to 5, and only when the
                // blood vfx was found, because the burst is a clone of it.
                if (s.BurstSlash > 0 && BloodVfx != null)
                    s.Burst = MakeBurst(s, se.name);
            }

            // Comes after the loop because the cut takes BloodVfx as its hit effect and names
            // stage 5's bleed, which the loop registers.
            shadowCut = MakeShadowCut(log);
        }

        private static GameObject MakeBurst(BloodStage s, string bleedName)
        {
            // The burst starts as a copy of the blood hit effect, so its look comes from that
            // effect.
            var burst = PrefabManager.Instance.CreateClonedPrefab(BurstName + s.Number, BloodVfx);
            burst.transform.localScale = Vector3.one * 2.5f; // visibly bigger than the hit burst
            // Only adds a network view if the clone has none, marked non-persistent so bursts are
            // not saved with the world.
            if (burst.GetComponent<ZNetView>() == null) burst.AddComponent<ZNetView>().m_persistent = false;
            var aoe = burst.AddComponent<Aoe>();
            aoe.m_damage = new HitData.DamageTypes { m_slash = s.BurstSlash };
            aoe.m_damagePerLevel = new HitData.DamageTypes { m_slash = s.BurstSlashPerLevel };
            aoe.m_radius = BurstRadius;
            aoe.m_attackForce = 30f;
            // Refers to the bleed by name, so creatures caught in the burst also start or stack
            // the bleed of the same stage.
            aoe.m_statusEffect = bleedName;
            // Together with the flags below, the burst hurts only enemy characters. It spares the
            // wielder, allies, props and terrain, and can't be dodged or blocked.
            aoe.m_hitOwner = false; aoe.m_hitParent = false; aoe.m_hitSame = false;
            aoe.m_hitFriendly = false; aoe.m_hitEnemy = true; aoe.m_hitCharacters = true;
            aoe.m_hitProps = false; aoe.m_hitTerrain = false;
            aoe.m_dodgeable = false; aoe.m_blockable = false;
            aoe.m_useTriggers = false;
            // The area effect lasts two seconds.
            aoe.m_ttl = 2f;
            PrefabManager.Instance.AddPrefab(burst);
            return burst;
        }

        // Corte Sombrio: the flying crescent cut of the final stage, in dark colors.
        private static GameObject MakeShadowCut(ManualLogSource log)
        {
            var damage = new HitData.DamageTypes { m_slash = CutSlash, m_spirit = CutSpirit };
            var perLevel = new HitData.DamageTypes { m_slash = CutSlashPerLevel };
            // Uses a fixed slash and spirit damage, stage 5's bleed and the purple tint; the 0 is
            // the value given for OnComboHit.
            return MakeCrescentCut(CutName, damage, perLevel, BleedName + 5, ShadowPurple, 0, log);
        }

        internal static GameObject MakeCrescentCut(string name, HitData.DamageTypes damage, HitData.DamageTypes perLevel, string statusEffect, Color color, int onComboHit, ManualLogSource log)
        {
            // Starts from an empty prefab; the true argument asks for a network view, which the
            // code below then relies on.
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            // Strips every collider, renderer and mesh filter the new prefab carries, so only the
            // visual child added below is drawn.
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
            foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(f);
            // Non-persistent so cuts are not saved, and ZSyncTransform keeps the moving cut's
            // position in step across the network.
            prefab.GetComponent<ZNetView>().m_persistent = false;
            prefab.AddComponent<ZSyncTransform>();
            var cut = prefab.AddComponent<CorteSombrio>();
            cut.Damage = damage;
            cut.DamagePerLevel = perLevel;
            cut.StatusEffect = statusEffect;
            cut.HitVfx = BloodVfx;
            cut.OnComboHit = onComboHit;

            var visual = new GameObject("visual");
            visual.transform.SetParent(prefab.transform, false);
            // Shifted back along the local z axis, so the crescent sits behind the prefab's
            // origin.
            visual.transform.localPosition = new Vector3(0f, 0f, -1.2f);
            var mf = visual.AddComponent<MeshFilter>();
            mf.sharedMesh = CorteSombrio.BuildCrescent(1.7f, 0.45f, 150f, 24);
            var mr = visual.AddComponent<MeshRenderer>();
            // Borrows the base sword's own material. If that sword or its mesh is missing, the cut
            // gets no material, and the warning below reports it as invisible.
            var swordMat = Find<GameObject>(BaseSword)?.transform.Find("attach/Krom")?.GetComponent<MeshRenderer>()?.sharedMaterial;
            if (swordMat != null)
            {
                // A new material, so blacking it out doesn't change the sword it came from.
                var mat = new Material(swordMat);
                mat.name = name + "_mat";
                mat.SetTexture("_MainTex", Texture2D.blackTexture);
                if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", Texture2D.blackTexture);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.02f, 0.01f, 0.03f));
                mat.SetTexture("_EmissionMap", CorteSombrio.BuildGlowTexture());
                // The colour is scaled by five so the emission glows brightly against the black
                // base.
                mat.SetColor("_EmissionColor", color * 5f);
                mat.EnableKeyword("_EMISSION");
                mr.sharedMaterial = mat;
            }
            else log.LogWarning("Shadow Cut: sword material not found, the cut will be invisible");

            // the sword's own Burny vfx fire, recoloured, along the cut's edge
            var burny = Find<GameObject>(BaseSword)?.transform.Find("attach/Krom/Burny vfx");
            // Three copies of the flame effect are set on an arc of radius 1.55. At 45 degrees,
            // sin and cos are both about 0.707, so that copy sits near (1.10, 0, 1.10) inside the
            // visual. At 0 degrees it sits at (0, 0, 1.55).
            if (burny != null)
                foreach (var angle in new[] { -45f, 0f, 45f })
                {
                    var fx = Object.Instantiate(burny.gameObject, visual.transform, false);
                    fx.name = "flames";
                    var a = angle * Mathf.Deg2Rad;
                    fx.transform.localPosition = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 1.55f;
                    fx.transform.localRotation = Quaternion.identity;
                    VfxTint.Apply(fx, color, null, null);
                }

            PrefabManager.Instance.AddPrefab(prefab);
            return prefab;
        }

        /// <summary>
        /// Turns a stage's values into the item's stats. Base damage comes from the stage and
        /// block, deflection, durability and tool tier from a donor weapon. It also sets the blood
        /// hit effects, bleed on every hit, life steal, the chance of a burst, and for the last
        /// stage the shadow cut secondary attack.
        /// </summary>
        private static void ApplyStage(BloodStage s, CustomItem item, ManualLogSource log)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Recorded here so that Describe can read the live heal, burst chance and
            // secondary-attack values.
            s.Shared = shared;
            shared.m_damages = new HitData.DamageTypes { m_slash = s.Slash, m_spirit = s.Spirit };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = s.SlashPerLevel };

            // If the donor weapon isn't found, the cloned Frostfire keeps its own block and
            // durability values, as the warning says.
            var donor = Find<GameObject>(s.StatsFrom)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (donor != null)
            {
                shared.m_blockPower = donor.m_blockPower;
                shared.m_blockPowerPerLevel = donor.m_blockPowerPerLevel;
                shared.m_deflectionForce = donor.m_deflectionForce;
                shared.m_deflectionForcePerLevel = donor.m_deflectionForcePerLevel;
                shared.m_timedBlockBonus = donor.m_timedBlockBonus;
                shared.m_maxDurability = donor.m_maxDurability;
                shared.m_durabilityPerLevel = donor.m_durabilityPerLevel;
                shared.m_toolTier = donor.m_toolTier;
            }
            else log.LogWarning(s.Id + ": reference weapon " + s.StatsFrom + " not found, keeping the Frostfire's block/durability");

            // blood impact splash (overrides the base sword's hit vfx)
            var slayerBlood = Find<GameObject>("THSwordSlayerBlood")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // When the donor sword is missing, the base sword's hit effects are kept.
            if (slayerBlood != null)
            {
                shared.m_hitEffect = slayerBlood.m_hitEffect;
                shared.m_attack.m_hitEffect = slayerBlood.m_attack.m_hitEffect;
                shared.m_secondaryAttack.m_hitEffect = slayerBlood.m_secondaryAttack.m_hitEffect;
            }

            shared.m_attackStatusEffect = s.Bleed;
            // A chance of 1 puts the bleed, or one more stack of it, on every hit.
            shared.m_attackStatusEffectChance = 1f;
            shared.m_attack.m_attackHealthReturnHit = s.LifeSteal;
            shared.m_secondaryAttack.m_attackHealthReturnHit = s.LifeSteal;
            if (s.Burst != null)
            {
                // The burst is set only on the primary attack, so the secondary attack never
                // spawns it.
                shared.m_attack.m_spawnOnHit = s.Burst;
                shared.m_attack.m_spawnOnHitChance = BurstChance;
            }

            if (s.ShadowCut)
            {
                var sec = shared.m_secondaryAttack;
                sec.m_damageMultiplier = ShadowCutMultiplier;
                // The secondary attack costs 33.3 percent of health, and its multiplier becomes 6.
                sec.m_attackHealthPercentage = ShadowCutHealthPercent;
                sec.m_attackHealthLowBlockUse = false;
                if (shadowCut != null)
                    sec.m_spawnOnTrigger = shadowCut;
            }

            // Tints the item prefab's visual effects blood red, using the stage id as the label.
            VfxTint.Apply(item.ItemPrefab, BloodRed, log, s.Id);
        }
    }

    // Bleeding: a damage-over-time effect that stacks up to a cap.
    public class SE_Sangramento : SE_Stats
    {
        /// <summary>
        /// Build overwrites this with the stage's BleedPerStack. MaxStacks keeps 3 unless it is
        /// changed in config.
        /// </summary>
        public float DamagePerStack = 3f;
        public int MaxStacks = 3;

        /// <summary>
        /// Kept for each instance, so every bleeding creature counts its own stacks.
        /// </summary>
        private int stacks;

        /// <summary>
        /// The stack count is shown on the status icon.
        /// </summary>
        public override string GetIconText() => stacks.ToString();

        public override void Setup(Character character)
        {
            base.Setup(character);
            // The first hit starts at one stack, and the damage is set right away so the first
            // tick already counts.
            stacks = 1;
            ApplyStacks();
        }

        // fresh hit: refresh the duration and add a stack (up to the cap)
        public override void ResetTime()
        {
            base.ResetTime();
            // Stops at MaxStacks but still refreshes the damage, in case DamagePerStack or the cap
            // changed meanwhile.
            if (stacks < MaxStacks) stacks++;
            ApplyStacks();
        }

        private void ApplyStacks()
        {
            m_tickInterval = 1f;
            // The damage grows with the stacks. At stage 3, with 5 per stack and 3 stacks, the
            // creature loses 15 health on each one-second tick.
            m_healthPerTick = -DamagePerStack * stacks;
            // A floor of zero means the ticks keep draining health no matter how low it falls.
            m_healthPerTickMinHealthPercentage = 0f;
        }
    }
}
