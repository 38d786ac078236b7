/*
 * Stand-in for the game's own classes that the plug-in calls (global namespace): the portal and
 * its network view and world object (ZDO), the text dialog, the biome map and the translation
 * table. Not the game: one local player, no network; a host fills the map and the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }
}

public class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0);
    public readonly long ID;
    public ZDOID(long id) { ID = id; }

    public bool Equals(ZDOID other) => ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// A world object's saved data.
public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private bool m_owner = true;
    private Vector3 m_position;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public readonly ZDOID m_uid;
    public Vector3 GetPosition() => m_position;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
    public bool IsOwner() => m_owner;
    // True makes this player the owner; false hands the object to another player.
    public void SetOwner(bool local) => m_owner = local;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public class ZDOMan
{
    public static ZDOMan instance { get; } = new ZDOMan();
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private long m_nextId = 1;

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(m_nextId++), position);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
}

// Ties a GameObject to its ZDO and carries remote calls by name.
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake() { m_zdo = ZDOMan.instance.CreateNewZDO(transform.position); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    // Delivers the call to the handler registered under that name, as if sent by this player.
    public void InvokeRPC(string method, params object[] parameters) => HandleRPC(0L, method, parameters);

    public void HandleRPC(long sender, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f)) f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    // Set by the prefab; see SetPrefabFields.
    private ZNetView m_nview;
    private Component m_target_found;
    private Renderer m_model;
    private Color m_colorTargetfound = new Color(1f, 0.5f, 0f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Stands in for the engine filling a prefab's serialized fields.
    public void SetPrefabFields(Component targetFound, Renderer model, Color runeColor)
    {
        m_target_found = targetFound;
        m_model = model;
        m_colorTargetfound = runeColor;
    }

    public Color RuneColor => m_colorTargetfound;

    // The game's regular update: the target-found effect shows while the portal is linked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
        if (!m_nview.IsValid()) return;
        bool linked = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None;
        if (m_target_found != null) m_target_found.gameObject.SetActive(linked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "Portal \"" + GetText() + "\"\n[E] Set tag";

    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString("tag") : string.Empty;
    public void SetText(string text) { if (m_nview.IsValid()) m_nview.GetZDO().Set("tag", text); }
}

// The rename dialog: one panel with a topic label and an input field.
public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }

    private GameObject m_panel;
    private TMP_Text m_topic;
    private TMP_InputField m_inputField;
    private TextReceiver m_queuedSign;

    private void Awake()
    {
        instance = this;
        m_panel = new GameObject("panel", typeof(RectTransform));
        m_panel.transform.SetParent(transform, false);
        m_topic = new GameObject("topic", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_topic.transform.SetParent(m_panel.transform, false);
        m_topic.font = new TMP_FontAsset { name = "Dialog Font" };
        var field = new GameObject("InputField", typeof(RectTransform));
        field.transform.SetParent(m_panel.transform, false);
        m_inputField = field.AddComponent<TMP_InputField>();
        m_panel.SetActive(false);
    }

    public bool IsVisible() => m_panel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_panel.SetActive(true);
        m_topic.text = topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
    }

    // Enter: the receiver gets the typed text and the dialog closes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        Hide();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_panel.SetActive(false);
        m_queuedSign = null;
    }
}

// The world's biome map: each position takes the biome of the nearest marked point.
public class WorldGenerator
{
    public static WorldGenerator instance { get; } = new WorldGenerator();
    private readonly List<(Vector3 position, Heightmap.Biome biome)> m_marks = new List<(Vector3, Heightmap.Biome)>();

    public void MarkBiome(Vector3 position, Heightmap.Biome biome)
    {
        m_marks.RemoveAll(m => m.position.Equals(position));
        m_marks.Add((position, biome));
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        if (m_marks.Count == 0) return Heightmap.Biome.None;
        return m_marks.OrderBy(m => Sqr(m.position.x - point.x) + Sqr(m.position.z - point.z)).First().biome;
    }

    private static float Sqr(float f) => f * f;
}

// Replaces each $word with its translation; unknown words stay as given.
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}
