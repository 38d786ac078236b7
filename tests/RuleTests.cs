// The rules the jobs rest on: the biome lookup, the brightness product and the custom colour's
// fallback.
using SmartPortalColors;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks that biome lookup matches exactly or by a shared flag, that the two brightness settings
/// multiply, and that an unreadable custom colour falls back to the biome colour.
/// </summary>
public class RuleTests : PortalTest
{
    [Fact]
    public void GetEntryMatchesExactlyThenByAnySharedFlag()
    {
        Assert.Equal(Heightmap.Biome.Ocean, Plugin.GetEntry(Heightmap.Biome.Ocean).Biome);
        var mixed = Plugin.GetEntry(Heightmap.Biome.Swamp | Heightmap.Biome.Plains).Biome;
        Assert.True(mixed == Heightmap.Biome.Swamp || mixed == Heightmap.Biome.Plains);
        // None and a flag value with no entry both give null.
        Assert.Null(Plugin.GetEntry(Heightmap.Biome.None));
        Assert.Null(Plugin.GetEntry((Heightmap.Biome)128));
    }

    /// <summary>
    /// Rec. 709 luma weights; scaling every channel by k scales the result by k.
    /// </summary>
    private static float Luma(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

    [Fact]
    public void BiomeBrightnessTimesGlowBrightnessAndCustomColoursOnlyByGlow()
    {
        var (a, _) = LinkedPair(Heightmap.Biome.Meadows, Heightmap.Biome.Swamp);
        float original = Luma(Slot(a, 0).GetColor("_Color"));
        Plugin.BiomeColors[Heightmap.Biome.Swamp].Brightness.Value = 50;
        Plugin.GlowBrightness.Value = 50;
        a.UpdatePortal();
        // Swamp is the linked portal's biome, so both settings of 50 apply: 0.5 × 0.5 = 0.25 of
        // the original luma.
        Assert.Equal(original * 0.25f, Luma(Slot(a, 0).GetColor("_Color")), 3);

        Zdo(a).Set("TelmeRa.BPC.Color", "#FF00FF");
        a.UpdatePortal();
        // A custom colour takes only the glow brightness, giving 0.5.
        Assert.Equal(original * 0.5f, Luma(Slot(a, 0).GetColor("_Color")), 3);
    }

    [Fact]
    public void UnreadableCustomColourFallsBackToTheBiome()
    {
        var (a, _) = LinkedPair(Heightmap.Biome.Meadows, Heightmap.Biome.Swamp);
        // Not valid hex, so the linked portal's Swamp colour is expected.
        Zdo(a).Set("TelmeRa.BPC.Color", "#GGHHII");
        a.UpdatePortal();
        AssertHue(Plugin.BiomeColors[Heightmap.Biome.Swamp].Color.Value, StartColor(a, "TargetFound"));
    }
}
