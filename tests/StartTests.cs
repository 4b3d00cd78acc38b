/*
 * Checks startup: every Harmony patch class in the plug-in's assembly must have at least one
 * prefix or postfix owned by the plug-in's Guid, and item names must translate into English and
 * both Portuguese variants.
 */
using System.Linq;
using HarmonyLib;
using Runeforged;
using UnityEngine;
using Xunit;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void EveryPatchClassIsApplied()
    {
        Assert.DoesNotContain("Harmony patches failed", World.Log);
        // Only classes that carry [HarmonyPatch] directly are counted.
        var patchClasses = typeof(RuneforgedPlugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes))
            .Where(p => p.owner == RuneforgedPlugin.Guid).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // The count is fixed, so adding or removing a patch class means changing this number.
        Assert.Equal(12, patchClasses.Count);
        Assert.All(patchClasses, t => Assert.Contains(t, applied));
    }

    [Fact]
    public void TranslationsInEnglishAndPortuguese()
    {
        try
        {
            Assert.Equal("Crimson Fury", Localization.instance.Localize("$item_crimsonfury"));
            PlayerPrefs.SetString("language", "Portuguese_European");
            Assert.Equal("Punhos da Fúria Carmesim", Localization.instance.Localize("$item_crimsonfury"));
            PlayerPrefs.SetString("language", "Portuguese_Brazilian");
            // The Brazilian and European Portuguese variants give the same text.
            Assert.Equal("Punhos da Fúria Carmesim", Localization.instance.Localize("$item_crimsonfury"));
        }
        finally { PlayerPrefs.SetString("language", "English"); }
    }
}
