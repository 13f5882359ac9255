/*
 * Runs the plugin start-up and checks that two cloned backpacks are registered with
 * AdventureBackpacks. Each registered definition and its item data are compared with the matching
 * spec. The Mistlands source prefab in its loaded bundle must keep its original name and frost
 * resistance, which shows that editing the clones did not write through to the source. The log is
 * also checked for per-pack warnings and a final summary.
 */
using System.Linq;
using AdventureBackpacks.API;
using UnityEngine;
using Xunit;

namespace GalriLin.Tests;

public sealed class StartTests : Host
{
    [Fact]
    public void StartRegistersBothClonesAndLeavesTheSourceAsItWas()
    {
        Start();

        // Registration order is expected to match this array: Ashlands first, then DeepNorth.
        var specs = new[] { Backpacks.Ashlands, Backpacks.DeepNorth };
        Assert.Equal(specs.Select(spec => spec.PrefabName), ABAPI.RegisteredBackpacks.Select(definition => definition.BackpackPrefab.name));
        foreach (var (definition, spec) in ABAPI.RegisteredBackpacks.Zip(specs))
        {
            // Names and descriptions are stored as tokens with a leading "$".
            Assert.Equal("$" + spec.NameToken, definition.ItemName);
            Assert.Equal(spec.Biome, definition.BackpackBiome);
            Assert.Equal(spec.CarryBonus, definition.CarryBonus);
            Assert.Equal(spec.SizeByQuality, definition.BackpackSizeByQuality.Values);
            var shared = definition.BackpackPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$" + spec.NameToken, shared.m_name);
            Assert.Equal("$" + spec.DescriptionToken, shared.m_description);
            Assert.Equal(spec.DamageModifiers, shared.m_damageModifiers);
        }

        // Single also asserts that exactly one bundle with this name is loaded.
        var source = AssetBundle.GetAllLoadedAssetBundles().Single(bundle => bundle.name == "backpack_mistlands")
            .LoadAsset<GameObject>("BackpackMistlands").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("$item_backpack_mistlands", source.m_name);
        Assert.Equal(new[] { new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant } }, source.m_damageModifiers);
        // On a client the blank icon bundle fails each pack's visuals, which is only a warning.
        Assert.Contains("BackpackAshlands visual assets failed; item registration will continue", Log);
        Assert.Contains("BackpackDeepNorth visual assets failed; item registration will continue", Log);
        // The summary line still appears after both visual failures, so a failure in the visuals
        // does not block registration.
        Assert.Contains("Registered BackpackAshlands and BackpackDeepNorth with AdventureBackpacks.", Log);
    }
}
