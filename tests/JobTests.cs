// One test a job of the plug-in, each through the real Plugin and the game's stand-ins.
using System;
using System.IO;
using System.Linq;
using SmartPortalColors;
using SmartPortalColors.Host;
using UnityEngine;
using Xunit;

public class JobTests : PortalTest
{
    [Fact]
    public void LoadWritesEverySettingClampsAndCountsChanges()
    {
        string path = LoadedPlugin.Config.ConfigFilePath;
        Assert.Equal("TelmeRa.SmartPortalColors.cfg", Path.GetFileName(path));
        string text = File.ReadAllText(path);
        // The listed lines cover section headers, a default of each kind (switch, mode, colour,
        // number, list) and a description written after ##, so a renamed key or changed default
        // fails here.
        foreach (var line in new[] { "[1 - General]", "Enabled = true", "Glow Mode = Destination", "[2 - Biome Colors]",
                     "Ocean - Use Vanilla Glow = true", "Swamp - Color = 7BD12BFF", "Deep North - Brightness = 80",
                     "[3 - Custom Portal Colors]", "Extra Swatches = FFFFFF,FF69B4", "## Master switch." })
            Assert.Contains(line, text);

        // Setting 999 reads back as 300, so the rune strength is held to a range whose top is 300
        // at the moment it is set.
        Plugin.RuneGlowStrength.Value = 999;
        Assert.Equal(300, Plugin.RuneGlowStrength.Value);

        // ConfigVersion rises by exactly one for one changed setting, and by one more for a reload
        // even with nothing edited.
        int version = Plugin.ConfigVersion;
        Plugin.Mode.Value = GlowMode.ThisPortal;
        Assert.Equal(version + 1, Plugin.ConfigVersion);
        LoadedPlugin.Config.Reload();
        Assert.Equal(version + 2, Plugin.ConfigVersion);
        // Editing the file to 500 and reloading shows the clamp also runs on values read from
        // disk: Glow Brightness ends at 200.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Glow Brightness = 100", "Glow Brightness = 500"));
        LoadedPlugin.Config.Reload();
        Assert.Equal(200, Plugin.GlowBrightness.Value);
    }

    [Fact]
    public void DestinationGlowTakesTheTargetBiomeAndEachOffSwitchRestores()
    {
        // The pair links a Swamp portal to a Plains one; in the default Destination mode portal a
        // takes the Plains colour.
        var (a, b) = LinkedPair(Heightmap.Biome.Swamp, Heightmap.Biome.Plains);
        // The look captured before any update is the reference that every off switch below must
        // bring back exactly.
        string original = Look(a);
        a.UpdatePortal();
        var plains = Plugin.BiomeColors[Heightmap.Biome.Plains].Color.Value;
        AssertHue(plains, StartColor(a, "TargetFound"));
        AssertHue(plains, Part(a, "Point light").GetComponent<Light>().color);
        AssertHue(plains, Slot(a, 0).GetColor("_Color"));

        // Each switch is turned off, the portal updated and compared with the untouched look, then
        // turned back on to show the tint returns, so no switch leaves a lasting change.
        void Restores(Action off, Action on)
        {
            off(); a.UpdatePortal();
            Assert.Equal(original, Look(a));
            on(); a.UpdatePortal();
            AssertHue(plains, StartColor(a, "TargetFound"));
        }
        Restores(() => Plugin.BiomeColors[Heightmap.Biome.Plains].UseVanilla.Value = true, () => Plugin.BiomeColors[Heightmap.Biome.Plains].UseVanilla.Value = false);
        Restores(() => Plugin.Enabled.Value = false, () => Plugin.Enabled.Value = true);
        Restores(() => Plugin.WoodPortals.Value = false, () => Plugin.WoodPortals.Value = true);
        // Clearing the connection to ZDOID.None leaves no destination, which must also fall back
        // to the untouched look; restoring the link to b's id brings the Plains tint back.
        Restores(() => Zdo(a).SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None),
                 () => Zdo(a).SetConnection(ZDOExtraData.ConnectionType.Portal, Zdo(b).m_uid));

        // With StonePortals and OtherPortals off, neither the stone prefab nor modded_portal
        // changes, even in ThisPortal mode, where their own Swamp biome would otherwise give them
        // a colour.
        var stone = MakePortal("portal", Heightmap.Biome.Swamp);
        var other = MakePortal("modded_portal", Heightmap.Biome.Swamp);
        Plugin.StonePortals.Value = false;
        Plugin.OtherPortals.Value = false;
        Plugin.Mode.Value = GlowMode.ThisPortal;
        foreach (var p in new[] { stone, other })
        {
            string before = Look(p);
            p.UpdatePortal();
            Assert.Equal(before, Look(p));
        }
    }

    [Fact]
    public void ThisPortalModeFollowsTheBiomeUnderThePortal()
    {
        // Only the mode differs from the destination test: a now takes the Swamp colour of the
        // ground under it, not the Plains colour of its target.
        var (a, _) = LinkedPair(Heightmap.Biome.Swamp, Heightmap.Biome.Plains);
        Plugin.Mode.Value = GlowMode.ThisPortal;
        a.UpdatePortal();
        AssertHue(Plugin.BiomeColors[Heightmap.Biome.Swamp].Color.Value, StartColor(a, "TargetFound"));
    }

    [Fact]
    public void ExtraEffectsFlamesTexturesAndRunes()
    {
        var (a, _) = LinkedPair(Heightmap.Biome.Meadows, Heightmap.Biome.Mountain);
        var hazeBefore = StartColor(a, "Haze");
        var frameLightBefore = Part(a, "FrameLight").GetComponent<Light>().color;
        var runeBefore = a.RuneColor;
        // The source texture is read before the update, since the update replaces slot 0's
        // _MainTex with a grey copy.
        var source = (Texture2D)Slot(a, 0).GetTexture("_MainTex");
        var blue = Plugin.BiomeColors[Heightmap.Biome.Mountain].Color.Value;
        a.UpdatePortal();
        AssertHue(blue, StartColor(a, "Haze"));
        AssertHue(blue, Part(a, "FrameLight").GetComponent<Light>().color);
        AssertHue(blue, a.RuneColor);

        // Slot 1, the flames, is moved to the additive particle shader, tinted through _TintColor
        // and given the flames texture.
        var flame = Slot(a, 1);
        Assert.Equal("Legacy Shaders/Particles/Additive", flame.shader.name);
        AssertHue(blue, flame.GetColor("_TintColor"));
        Assert.Equal("flames", flame.mainTexture.name);
        var swirl = Slot(a, 0);
        Assert.Equal("swirl_normal", swirl.GetTexture("_BumpMap").name);
        var gray = (Texture2D)swirl.GetTexture("_MainTex");
        // The grey copy keeps alpha and sets r, g and b to their maximum: a pixel (200, 50, 10,
        // 128) becomes (200, 200, 200, 128).
        var expected = source.GetPixels32().Select(p => { byte v = Math.Max(p.r, Math.Max(p.g, p.b)); return new Color32(v, v, v, p.a); });
        Assert.Equal(expected, gray.GetPixels32());

        // Turning extra effects off restores the haze and the frame light, but the main glow still
        // carries the destination colour.
        Plugin.RecolorExtraEffects.Value = false;
        a.UpdatePortal();
        Assert.Equal(hazeBefore, StartColor(a, "Haze"));
        Assert.Equal(frameLightBefore, Part(a, "FrameLight").GetComponent<Light>().color);
        AssertHue(blue, StartColor(a, "TargetFound"));

        // With texture neutralising off, the flames go back to the gradient-mapped shader and the
        // swirl goes back to its own texture.
        Plugin.NeutralizeTextures.Value = false;
        a.UpdatePortal();
        Assert.Equal("Custom/Gradient Mapped", Slot(a, 1).shader.name);
        Assert.Equal("swirl", Slot(a, 0).GetTexture("_MainTex").name);

        Plugin.RecolorRunes.Value = false;
        a.UpdatePortal();
        Assert.Equal(runeBefore, a.RuneColor);
    }

    [Fact]
    public void PickerPreviewsCommitsAndReverts()
    {
        var (a, _) = LinkedPair(Heightmap.Biome.Meadows, Heightmap.Biome.Swamp);
        // Two valid entries sit around an unreadable one, with a comma and a semicolon as
        // separators; of the four extra swatch slots from index 8, only the first and third are
        // expected to show.
        Plugin.ExtraSwatches.Value = "FF0000,nope;00FF00";
        TextInput.instance.RequestText(a, "Tag", 10);
        Assert.True(GameHost.Picker().activeSelf);
        var swatches = GameHost.Buttons();
        // Swatch 1 carries the Black Forest biome colour, which pins the order of the biome
        // swatches.
        Assert.Equal(Plugin.BiomeColors[Heightmap.Biome.BlackForest].Color.Value, swatches[1].targetGraphic.color);
        Assert.Equal(new[] { true, false, true, false }, swatches.Skip(8).Take(4).Select(s => s.gameObject.activeSelf));

        // Clicking a swatch previews the colour at once, before anything is stored.
        swatches[8].onClick.Invoke();
        AssertHue(Hex("#FF0000"), StartColor(a, "TargetFound"));
        // The three-digit #00f leaves the red preview in place, while the six-digit form below
        // changes it, so a short code is not previewed.
        GameHost.HexField().text = "#00f";
        AssertHue(Hex("#FF0000"), StartColor(a, "TargetFound"));
        GameHost.HexField().text = "#0000ff";
        AssertHue(Hex("#0000FF"), StartColor(a, "TargetFound"));
        // Clearing the text of a focused field keeps its focus.
        GameHost.HexField().ActivateInputField();
        GameHost.HexField().text = "";
        Assert.True(GameHost.HexField().isFocused);
        GameHost.HexField().text = "#0000ff";
        // Submitting closes the text input and stores the colour on the portal in upper case.
        GameHost.HexField().onSubmit.Invoke("#0000ff");
        Assert.False(TextInput.instance.IsVisible());
        Assert.Equal("#0000FF", Zdo(a).GetString("TelmeRa.BPC.Color"));

        // On reopening, the last swatch's outline starts off; clicking that swatch previews the
        // Swamp destination's own biome colour.
        TextInput.instance.RequestText(a, "Tag", 10);
        Assert.False(GameHost.Buttons().Last().GetComponent<UnityEngine.UI.Outline>().enabled);
        GameHost.Buttons().Last().onClick.Invoke();
        AssertHue(Plugin.BiomeColors[Heightmap.Biome.Swamp].Color.Value, StartColor(a, "TargetFound"));
        // Hiding without submitting drops the preview: the glow goes back to the stored blue and
        // the stored value is unchanged.
        TextInput.instance.Hide();
        AssertHue(Hex("#0000FF"), StartColor(a, "TargetFound"));
        Assert.Equal("#0000FF", Zdo(a).GetString("TelmeRa.BPC.Color"));

        // With custom colours off, the picker stays hidden and the stored blue is ignored, so the
        // glow falls back to the biome colour.
        Plugin.AllowCustomColors.Value = false;
        TextInput.instance.RequestText(a, "Tag", 10);
        Assert.False(GameHost.Picker().activeSelf);
        a.UpdatePortal();
        AssertHue(Plugin.BiomeColors[Heightmap.Biome.Swamp].Color.Value, StartColor(a, "TargetFound"));
    }

    [Fact]
    public void ColorRpcIsStoredOnlyByTheOwner()
    {
        var a = MakePortal("portal_wood", Heightmap.Biome.Plains);
        var nview = a.GetComponent<ZNetView>();
        // The portal starts owned, so the RPC from peer 2 is stored; once ownership is dropped,
        // the same RPC leaves the value as it was.
        nview.HandleRPC(2L, "TelmeRa_BPC_SetColor", "#123456");
        Assert.Equal("#123456", Zdo(a).GetString("TelmeRa.BPC.Color"));
        Zdo(a).SetOwner(false);
        nview.HandleRPC(2L, "TelmeRa_BPC_SetColor", "#654321");
        Assert.Equal("#123456", Zdo(a).GetString("TelmeRa.BPC.Color"));
    }

    [Fact]
    public void HoverNamesTheDestinationInItsColour()
    {
        var (a, _) = LinkedPair(Heightmap.Biome.Meadows, Heightmap.Biome.AshLands);
        a.UpdatePortal();
        // With no localised word for the biome, the raw name AshLands is shown in the biome's
        // colour.
        Assert.EndsWith("\n<color=#FF0000>Leads to: AshLands</color>", a.GetHoverText());
        Localization.instance.AddWord("biome_ashlands", "Ashlands");
        // A stored custom colour replaces the biome colour in the hover line and is written in
        // upper case, and the added word now gives the localised name.
        Zdo(a).Set("TelmeRa.BPC.Color", "#00ff00");
        Assert.EndsWith("\n<color=#00FF00>Leads to: Ashlands</color>", a.GetHoverText());
        Plugin.ShowBiomeInHoverText.Value = false;
        Assert.DoesNotContain("Leads to", a.GetHoverText());
    }

    [Fact]
    public void DebugLogDumpsEachPrefabOnce()
    {
        Plugin.DebugLog.Value = true;
        var output = new StringWriter();
        // Console output is captured for the dump and restored in finally, so a failing update
        // cannot leave it redirected.
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // Two portals built from the same prefab name are updated, yet the header must appear
            // once, so the dump is made per prefab, not per portal.
            LinkedPair(Heightmap.Biome.Meadows, Heightmap.Biome.Swamp, "portal_debug").from.UpdatePortal();
            LinkedPair(Heightmap.Biome.Meadows, Heightmap.Biome.Swamp, "portal_debug").from.UpdatePortal();
        }
        finally { Console.SetOut(console); }
        string log = output.ToString();
        Assert.Single(log.Split("==== portal_debug ====").Skip(1));
        // The dump lists each part by path and component type, and each material by its instance
        // name and shader.
        Assert.Contains("portal_debug(Clone)/TargetFound/Point light  [Light]", log);
        Assert.Contains("mat=portal_flames (Instance) shader=Custom/Gradient Mapped", log);
    }
}
