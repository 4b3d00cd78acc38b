/*
 * Tests the Sealed Chest piece, its seal item, the eternal tools and the Golden Hammer against the
 * shared game world. With changes one config entry for the length of a lambda and puts the old
 * value back in a finally, so nested With calls unwind innermost first even when an assertion
 * fails. Prefab and Piece are looked up anew on each read, so a setting change shows on the
 * registered prefab at once. Tests that place pieces with Place destroy them in a finally, and
 * tests that change the player's state restore it before returning.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Runeforged;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit runs the classes of one collection one after another, so these tests never overlap the
/// others that share the local player, the scene and the settings.
/// </summary>
[Collection("game")]
public class ChestTests
{
    const string Chest = "Sealed Chest";
    static readonly string[] Tools = { "RF_EternalHoe", "RF_EternalCultivator", "RF_EternalScythe", "RF_GoldenHammer" };

    static readonly Color Red = new Color(1f, 0f, 0f), Blue = new Color(0f, 0f, 1f);
    static GameObject Prefab => ZNetScene.instance.GetPrefab(ChestEffects.PieceName);
    static Piece Piece => Prefab.GetComponent<Piece>();
    /// <summary>
    /// Every placement lands at the same fixed spot, (3, 0, 3), with no rotation; the placed object
    /// is the one returned, not the prefab.
    /// </summary>
    static GameObject Place(string prefab = ChestEffects.PieceName) =>
        Player.m_localPlayer.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), new Vector3(3f, 0f, 3f), Quaternion.identity);

    /// <summary>Sets a setting for the action, then puts its old value back.</summary>
    static void With<T>(string section, string key, T value, Action action)
    {
        ConfigEntry<T> entry = World.Setting<T>(section, key);
        T old = entry.Value;
        // The old value is read before the new one is set, so an exception from the setter or the
        // action still restores exactly what was there.
        try { entry.Value = value; action(); }
        finally { entry.Value = old; }
    }

    [Fact]
    public void SealedChestIsAPrivateFurniturePieceForOneSealAtTheWorkbench()
    {
        Assert.Contains(Prefab, World.Shared("Hammer").m_buildPieces.m_pieces);
        Assert.Equal(Piece.PieceCategory.Furniture, Piece.m_category);
        Assert.True(Piece.m_enabled);
        Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), Piece.m_craftingStation);
        Piece.Requirement seal = Assert.Single(Piece.m_resources);
        // The seal requirement is compared as one tuple: the RF_ChestSeal ItemDrop, an amount of 1
        // and recovery on removal.
        Assert.Equal((World.Item("RF_ChestSeal").GetComponent<ItemDrop>(), 1, true), (seal.m_resItem, seal.m_amount, seal.m_recover));
        Assert.Equal(Container.PrivacySetting.Private, Prefab.GetComponent<Container>().m_privacy);
    }

    [Fact]
    public void PlacedChestRefusesDamageWhileIndestructible()
    {
        // The plain grausten chest is the control: the same 100 damage must land on it, so a
        // refusal on the sealed chest comes from its own setting.
        GameObject chest = Place(), plain = Place("piece_chest_grausten");
        try
        {
            WearNTear wear = chest.GetComponent<WearNTear>();
            // ApplyDamage reports false and health stays at 1500; with Indestructible off, the
            // same 100 damage brings it to 1400.
            Assert.False(wear.ApplyDamage(100f));
            Assert.Equal(1500f, wear.GetHealth());
            Assert.True(plain.GetComponent<WearNTear>().ApplyDamage(100f));
            With(Chest, "Indestructible", false, () =>
            {
                Assert.True(wear.ApplyDamage(100f));
                Assert.Equal(1400f, wear.GetHealth());
            });
        }
        finally { UnityEngine.Object.DestroyImmediate(chest); UnityEngine.Object.DestroyImmediate(plain); }
    }

    [Fact]
    public void OnlyItsBuilderMayRemoveIt()
    {
        GameObject chest = Place(), plain = Place("piece_chest_grausten");
        Player player = Player.m_localPlayer;
        try
        {
            Piece piece = chest.GetComponent<Piece>();
            Assert.True(piece.CanBeRemoved());
            // A creator id one above the local player's is some other builder, which blocks
            // removal of the sealed chest but not of the plain one.
            piece.SetCreator(player.GetPlayerID() + 1);
            plain.GetComponent<Piece>().SetCreator(player.GetPlayerID() + 1);
            Assert.False(piece.CanBeRemoved());
            Assert.True(plain.GetComponent<Piece>().CanBeRemoved());
            piece.SetCreator(player.GetPlayerID());
            // With no local player, even the chest's own builder id no longer allows removal.
            Player.m_localPlayer = null;
            Assert.False(piece.CanBeRemoved());
        }
        finally
        {
            Player.m_localPlayer = player;
            UnityEngine.Object.DestroyImmediate(chest); UnityEngine.Object.DestroyImmediate(plain);
        }
    }

    [Fact]
    public void EnabledStationAndCostsReachThePieceAndBrokenOnesKeepTheOld()
    {
        // The assert after With shows that restoring the setting re-enables the piece, not just
        // that disabling works.
        With(Chest, "Enabled", false, () => Assert.False(Piece.m_enabled));
        Assert.True(Piece.m_enabled);
        With(Chest, "Build Station", "forge", () =>
        {
            Assert.Same(ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>(), Piece.m_craftingStation);
            // An unknown station name leaves the forge in place and only logs; an empty name
            // clears the station to null.
            With(Chest, "Build Station", "no_such_station", () =>
                Assert.Same(ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>(), Piece.m_craftingStation));
            Assert.Contains("build station 'no_such_station' not found", World.Log);
            With(Chest, "Build Station", "", () => Assert.Null(Piece.m_craftingStation));
        });
        With(Chest, "Build Costs", "Wood:5, Stone:2", () =>
        {
            Assert.Equal(new[] { ("Wood", 5), ("Stone", 2) }, Piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            // An entry list with no valid item is refused, so the two costs set just before
            // remain.
            With(Chest, "Build Costs", "NoSuchItem:3", () => Assert.Equal(2, Piece.m_resources.Length));
            Assert.Contains("build cost item 'NoSuchItem' not found, skipped", World.Log);
            // "Wood" with no amount is still accepted as the first cost, while "Stone:0" and ":4"
            // do not push it out of first place.
            With(Chest, "Build Costs", "Wood, Stone:0, :4", () => Assert.Equal("Wood", Piece.m_resources[0].m_resItem.name));
        });
        // After every With has unwound, the costs are back to the single seal.
        Assert.Equal("RF_ChestSeal", Assert.Single(Piece.m_resources).m_resItem.name);
    }

    [Fact]
    public void GildedColoursAndShineFollowTheSettingsLive()
    {
        // The material is taken before any setting changes, so the final glossiness check reads
        // that same object after the restore.
        Material body = Prefab.transform.Find("body").GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(ChestEffects.StoneColor, body.GetColor("_Color"));
        // The plain chest keeps a white body, so the stone tint is not written into a material the
        // two prefabs share.
        Assert.Equal(Color.white, ZNetScene.instance.GetPrefab("piece_chest_grausten").transform.Find("body").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color"));
        With(Chest, "Chest Color", Red, () =>
        With(Chest, "Chest Metal Color", Blue, () =>
        With(Chest, "Chest Shine", 0.9f, () =>
        {
            foreach (string part in new[] { "body", "lid" })
            {
                Material mat = Prefab.transform.Find(part).GetComponent<MeshRenderer>().sharedMaterial;
                Assert.Equal((Red, Blue, 0.9f), (mat.GetColor("_Color"), mat.GetColor("_MetalColor"), mat.GetFloat("_Glossiness")));
            }
        })));
        // 0.35 is the shine read back from the captured body material once the settings are
        // restored.
        Assert.Equal(0.35f, body.GetFloat("_Glossiness"));
    }

    [Fact]
    public void EmblemMovesToEachFaceOnTheNextFrame()
    {
        GameObject chest = Place();
        try
        {
            // One frame lets the placed chest lay out its emblem before its position is read.
            World.Run(0.02f);
            Transform emblem = chest.transform.Find("RF_GlitnirEmblem");
            // the chest's bounds: centre (0, 0.1, 0), size (1.6, 1, 1); height 0.45, shift -0.139, depth -0.2
            var faces = new (EmblemPlacer.Face face, Vector3 at, float yaw)[]
            {
                (EmblemPlacer.Face.Back, new Vector3(0.139f, 0.05f, -0.3f), 180f), (EmblemPlacer.Face.Left, new Vector3(-0.6f, 0.05f, -0.139f), -90f),
                (EmblemPlacer.Face.Right, new Vector3(0.6f, 0.05f, 0.139f), 90f), (EmblemPlacer.Face.Front, new Vector3(-0.139f, 0.05f, 0.3f), 0f),
            };
            // With no setting changed, the emblem sits on the front face, the last entry of the
            // table.
            Assert.True((emblem.localPosition - faces[3].at).magnitude < 1e-4f);
            With(Chest, "Emblem Side", EmblemPlacer.Face.Front, () =>
            {
                foreach (var (face, at, yaw) in faces)
                {
                    Vector3 before = emblem.localPosition;
                    World.Setting<EmblemPlacer.Face>(Chest, "Emblem Side").Value = face;
                    // Changing the setting moves nothing by itself; the emblem moves only when the
                    // next frame runs.
                    Assert.Equal(before, emblem.localPosition);
                    World.Run(0.02f);
                    Assert.True((emblem.localPosition - at).magnitude < 1e-4f, face + ": " + emblem.localPosition);
                    // The rotation must match the face's yaw about the up axis to within a tenth
                    // of a degree.
                    Assert.True(Quaternion.Angle(Quaternion.Euler(0f, yaw, 0f), emblem.localRotation) < 0.1f, face.ToString());
                }
            });
        }
        finally { UnityEngine.Object.DestroyImmediate(chest); }
    }

    [Fact]
    public void ChestSealStacksTenWeighsOneTeleportsAndIsTheEmblem()
    {
        ItemDrop.ItemData.SharedData seal = World.Shared("RF_ChestSeal");
        Assert.Equal((10, 1f, true), (seal.m_maxStackSize, seal.m_weight, seal.m_teleportable));
        // The bundle's emblem mesh is the reference object for the seal's looks.
        Mesh emblem = RuneforgedPlugin.Bundle.LoadAsset<GameObject>("GlitnirEmblem_visual").GetComponentInChildren<MeshFilter>(true).sharedMesh;
        GameObject item = World.Item("RF_ChestSeal");
        // Of all renderers, inactive ones included, exactly one is enabled, and it must show that
        // very Mesh instance (Assert.Same, not an equal copy).
        MeshRenderer shown = Assert.Single(item.GetComponentsInChildren<MeshRenderer>(true), r => r.enabled);
        Assert.Same(emblem, shown.GetComponent<MeshFilter>().sharedMesh);
        // The seal has one collider in total, a box, and no LOD group.
        Assert.IsType<BoxCollider>(Assert.Single(item.GetComponentsInChildren<Collider>(true)));
        Assert.Null(item.GetComponent<LODGroup>());
    }

    [Fact]
    public void EternalToolsSwingForOneStaminaWithoutWearOrUpgradesTinted()
    {
        Player p = Player.m_localPlayer;
        float stamina = p.GetStamina();
        foreach (string name in Tools)
        {
            ItemDrop.ItemData.SharedData s = World.Shared(name);
            Assert.Equal((false, 1, 1f), (s.m_useDurability, s.m_maxQuality, s.m_secondaryAttack.m_attackStamina));
            Material mat = World.Item(name).transform.Find("attach/default").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(name + "_mat", mat.name);
            Assert.NotEqual(Color.white, mat.GetColor("_Color"));
            // Each tool is a clone of the prefab's item data, so equipping and swinging never
            // change the registered item.
            ItemDrop.ItemData tool = World.Item(name).GetComponent<ItemDrop>().m_itemData.Clone();
            try
            {
                p.EquipItem(tool);
                Assert.True(p.StartAttack(null, false));
                // The stamina comparison uses three decimal places, so the drop must be 1 to
                // within about 0.0005.
                Assert.Equal(stamina - 1f, p.GetStamina(), 3);
            }
            finally { p.UnequipItem(tool); p.AddStamina(stamina - p.GetStamina()); World.Run(1f); }
        }
        // The vanilla Hoe stays white, so the tools' tint lives only in their own materials.
        Assert.Equal(Color.white, World.Item("Hoe").transform.Find("attach/default").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color"));
    }

    /// <summary>The health a fall from 12 m takes off the player.</summary>
    static float FallDamage()
    {
        Player p = Player.m_localPlayer;
        // The player is put 12 m up and given two seconds of frames to fall and land; health is
        // then refilled so each call starts equal.
        p.transform.position = new Vector3(0f, 12f, 0f);
        World.Run(2f);
        float lost = p.GetMaxHealth() - p.GetHealth();
        p.SetHealth(p.GetMaxHealth());
        return lost;
    }

    [Fact]
    public void GoldenHammerInHandGivesLightFallFollowingItsSetting()
    {
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData hammer = World.Item("RF_GoldenHammer").GetComponent<ItemDrop>().m_itemData.Clone();
        // The status effect is looked up by the stable hash of its name.
        int se = "SE_Runeforged_QuedaLeve".GetStableHashCode();
        try
        {
            float plain = FallDamage();
            Assert.True(plain > 0f);
            p.EquipItem(hammer);
            Assert.True(p.GetSEMan().HaveStatusEffect(se));
            // With the default setting the hammer leaves a tenth of the plain fall damage, to
            // three decimals; a setting of 0.5 leaves half.
            Assert.Equal(plain * 0.1f, FallDamage(), 3);
            p.UnequipItem(hammer);
            Assert.False(p.GetSEMan().HaveStatusEffect(se));
            // Unequipping takes the effect away, so the fall hurts exactly as much as with no
            // hammer.
            Assert.Equal(plain, FallDamage());
            With("Golden Hammer", "Fall Damage Reduction", 0.5f, () =>
            {
                p.EquipItem(hammer);
                Assert.Equal(plain * 0.5f, FallDamage(), 3);
                p.UnequipItem(hammer);
            });
        }
        finally { p.UnequipItem(hammer); }
    }
}
