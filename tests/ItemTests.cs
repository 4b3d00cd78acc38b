/*
 * Checks that the mod's items and its chest piece are registered in the running game, and that a
 * modelled item carries its bundle mesh, material, child pieces and stats. Also checks that an
 * item whose visual is missing is skipped and logged while the rest still load.
 */
using System.Linq;
using Runeforged;
using UnityEngine;
using Xunit;

[Collection("game")]
public class ItemTests
{
    /// <summary>
    /// The name token, icon name and recipe checked for each item are all derived from these
    /// entries.
    /// </summary>
    public static readonly string[] Names =
    {
        "Rimeheart", "Starcrusher", "EclipseReaper", "Thunderfang", "CrimsonFury", "SurtSword", "SurtShield",
        "Bloodheart1", "Bloodheart2", "Bloodheart3", "Bloodheart4", "Bloodheart5",
        "RF_EternalHoe", "RF_EternalCultivator", "RF_EternalScythe", "RF_GoldenHammer", "RF_ChestSeal",
    };

    [Fact]
    public void SeventeenItemsAndTheChestAreRegistered()
    {
        foreach (string name in Names)
        {
            GameObject prefab = World.Item(name);
            Assert.NotNull(prefab);
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // For example, "CrimsonFury" needs the token "$item_crimsonfury" and the icon
            // "CrimsonFury_icon".
            Assert.Equal("$item_" + name.ToLowerInvariant(), drop.m_itemData.m_shared.m_name);
            Assert.Equal(name + "_icon", drop.m_itemData.m_shared.m_icons[0].name);
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item == drop);
        }
        // The chest is looked up by ChestEffects.PieceName and must be in the hammer's build
        // table.
        GameObject chest = ZNetScene.instance.GetPrefab(ChestEffects.PieceName);
        PieceTable hammer = World.Shared("Hammer").m_buildPieces;
        Assert.Contains(chest, hammer.m_pieces);
    }

    [Fact]
    public void ModelledItemCarriesTheBundleMeshAndItsPieces()
    {
        Transform blade = World.Item("Starcrusher").transform.Find("attach/default");
        Assert.Equal("Starcrusher_mesh", blade.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("Starcrusher_mat", blade.GetComponent<MeshRenderer>().sharedMaterial.name);
        Transform core = blade.Find("Nucleo");
        Assert.NotNull(core.GetComponent<Girar>());
        Assert.NotNull(core.GetComponent<Pulsar>());
        Assert.NotNull(blade.Find("Pedras").GetComponent<Girar>());
        // The core's renderer must be among those of the most detailed LOD level.
        Renderer[] lod0 = World.Item("Starcrusher").GetComponent<LODGroup>().GetLODs()[0].renderers;
        Assert.Contains(core.GetComponent<MeshRenderer>(), lod0);
        Assert.NotNull(World.Item("SurtShield").transform.Find("attach/default/Magma").GetComponent<BrilhoCargas>());
        // the pendant shows only from stage IV on
        Assert.NotNull(World.Item("Bloodheart4").transform.Find("attach/Krom/Pingente").GetComponent<Pendulo>());
        Assert.Null(World.Item("Bloodheart1").transform.Find("attach/Krom/Pingente"));
        // Thunderfang's first dagger keeps its turn, lying as a pair with the second
        Transform skoll = World.Item("Thunderfang").transform.Find("attach/skoll");
        // Within 0.1° of a 90° turn about x.
        Assert.InRange(Quaternion.Angle(Quaternion.Euler(90f, 0f, 0f), skoll.localRotation), 0f, 0.1f);
        HitData.DamageTypes damage = World.Shared("Rimeheart").m_damages;
        Assert.Equal((150f, 70f, 15f), (damage.m_slash, damage.m_frost, damage.m_fire));
        Assert.Equal(110f, World.Shared("SurtShield").m_blockPower);
    }

    [Fact]
    public void AnItemWithoutItsVisualIsSkippedAndTheRestCreated()
    {
        // Loading the broken entry logs this exception, World.BrokenItem has no prefab, and a
        // later item still exists.
        Assert.Contains("BrokenBlade: System.Exception: Missing_visual not found in the bundle", World.Log);
        Assert.Null(World.Item(World.BrokenItem));
        Assert.NotNull(World.Item("Starcrusher"));
    }
}
