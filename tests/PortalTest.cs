// Shared start for the tests: the real Plugin loaded once, as the host loads it, and every
// setting put back to its default after each test.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using SmartPortalColors;
using SmartPortalColors.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Gives all tests one plugin, loaded through the host after its config path is pointed at a
/// per-process temporary folder. Helpers place portals on spots that never repeat, link them in
/// pairs and read back particle start colours and glow materials. This static state is shared by
/// all tests, which is why the assembly turns off parallel runs, and Dispose puts it back after
/// each test.
/// </summary>
public abstract class PortalTest : IDisposable
{
    /// <summary>
    /// Advanced before each portal is made, so the first sits at x 10000, the next at 20000, and so
    /// on.
    /// </summary>
    private static float s_nextSpot;
    protected static readonly Plugin LoadedPlugin;

    static PortalTest()
    {
        // Set before LoadPlugin runs, so anything read from Paths.ConfigPath during loading
        // already sees the temporary folder.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "spc-tests-" + Environment.ProcessId);
        LoadedPlugin = GameHost.LoadPlugin();
    }

    // A portal placed on a fresh spot of the world map marked with the given biome.
    protected static TeleportWorld MakePortal(string prefab, Heightmap.Biome biome)
    {
        s_nextSpot += 10000f;
        var at = new Vector3(s_nextSpot, 0f, 0f);
        WorldGenerator.instance.MarkBiome(at, biome);
        return PortalPrefab.Create("p" + s_nextSpot, prefab, at);
    }

    protected static (TeleportWorld from, TeleportWorld to) LinkedPair(Heightmap.Biome here, Heightmap.Biome there, string prefab = "portal_wood")
    {
        var a = MakePortal(prefab, here);
        var b = MakePortal("portal_stone", there);
        // The link is written on both ZDOs, so each portal has the other as its portal connection;
        // the second portal is always stone, whatever prefab the first uses.
        Zdo(a).SetConnection(ZDOExtraData.ConnectionType.Portal, Zdo(b).m_uid);
        Zdo(b).SetConnection(ZDOExtraData.ConnectionType.Portal, Zdo(a).m_uid);
        return (a, b);
    }

    protected static ZDO Zdo(TeleportWorld p) => p.GetComponent<ZNetView>().GetZDO();

    // What show prints, with the marks of instancing and activity left out.
    protected static string Look(TeleportWorld p) => PortalPrefab.Show(p).Replace(" (Instance)", "").Replace(" (inactive)", "");

    /// <summary>
    /// Searches inactive children too, and First throws if no part has that name.
    /// </summary>
    protected static GameObject Part(TeleportWorld p, string name) => p.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;
    protected static Color StartColor(TeleportWorld p, string part) => Part(p, part).GetComponent<ParticleSystem>().main.startColor.color;
    protected static Material Slot(TeleportWorld p, int slot) => Part(p, "TargetFound").GetComponent<Renderer>().sharedMaterials[slot];

    protected static void AssertHue(Color expected, Color actual)
    {
        // Each colour is divided by its largest channel, so brightness is ignored: (1, 0, 1) and
        // (0.5, 0, 0.5) both become (1, 0, 1) and pass.
        float e = Math.Max(expected.r, Math.Max(expected.g, expected.b)), a = Math.Max(actual.r, Math.Max(actual.g, actual.b));
        Assert.True(Math.Abs(expected.r / e - actual.r / a) < 0.01f && Math.Abs(expected.g / e - actual.g / a) < 0.01f
            && Math.Abs(expected.b / e - actual.b / a) < 0.01f, $"expected the hue of {expected}, got {actual}");
    }

    protected static Color Hex(string hex) { ColorUtility.TryParseHtmlString(hex, out var c); return c; }

    public void Dispose()
    {
        if (TextInput.instance.IsVisible()) TextInput.instance.Hide();
        // Reflection gathers every static non-public ConfigEntryBase field on Plugin and each
        // biome's three entries, then resets them all to their defaults.
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Select(f => f.GetValue(null)).OfType<ConfigEntryBase>()
            .Concat(Plugin.BiomeColors.Values.SelectMany(b => new ConfigEntryBase[] { b.UseVanilla, b.Color, b.Brightness }));
        foreach (var e in entries) e.BoxedValue = e.DefaultValue;
    }
}
