// Stand-in for the game's own assemblies and for the More World Locations mod's port list: only the members that the
// plug-in and the start call, kept plain and computed from the world that the start builds. The methods that the
// plug-in patches keep the game's signatures and are never inlined, so that each patch runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a: the same hash on every run, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text) { unchecked { int hash = (int)2166136261; foreach (char c in text) hash = (hash ^ c) * 16777619; return hash; } }
}
public static class ZDOVars { public static readonly int s_tag = "tag".GetStableHashCode(); }
public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; } public uint ID { get; }
}
public sealed class ZDO
{
    public ZDOID m_uid; private readonly int prefab; private readonly Vector3 position;
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    public ZDO(ZDOID uid, string prefabName, Vector3 position) { m_uid = uid; prefab = prefabName.GetStableHashCode(); this.position = position; }
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public void Set(int hash, string value) => strings[hash] = value;
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
}
public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    public ZDOMan() => instance = this;
    public ZDO CreateNewZDO(ZDOID uid, string prefabName, Vector3 position) => objects[uid] = new ZDO(uid, prefabName, position);
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid) { if (objects.Remove(uid, out ZDO zdo) && ZNetScene.instance) ZNetScene.instance.DestroyInstance(zdo); }
}
public sealed class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() => instance = this;
    /// <summary>
    /// Spawns a networked object of that prefab: its ZDO, and a view named as a clone of the prefab.
    /// </summary>
    public ZNetView CreateObject(string prefabName, Vector3 position, ZDOID uid)
    {
        GameObject go = new GameObject(prefabName + "(Clone)"); go.transform.position = position;
        ZNetView view = go.AddComponent<ZNetView>(); view.m_zdo = ZDOMan.instance.CreateNewZDO(uid, prefabName, position);
        m_instances.Add(view.m_zdo, view); return view;
    }
    internal void DestroyInstance(ZDO zdo) { if (m_instances.Remove(zdo, out ZNetView view)) { view.m_zdo = null; Destroy(view.gameObject); } }
}
public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance; public string m_worldName; public long m_worldUID;
    private void Awake() => instance = this;
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
}
public sealed class PlayerProfile
{
    private readonly string filename; public byte[] m_mapData;
    public PlayerProfile(string filename) => this.filename = filename;
    public string GetFilename() => filename;
}
public sealed class Game : MonoBehaviour
{
    public static Game instance; public PlayerProfile m_playerProfile;
    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
/// <summary>
/// No translations are loaded, so text comes back as it is.
/// </summary>
public sealed class Localization { public static Localization instance; public string Localize(string text) => text; }
public class Character : MonoBehaviour
{
    /// <summary>
    /// Interiors stand 5000 above their entrances.
    /// </summary>
    public static bool InInterior(Vector3 point) => point.y > 3000f;
}
public class Humanoid : Character { }
public sealed class Player : Humanoid
{
    public static Player m_localPlayer; public long m_playerID;
    public long GetPlayerID() => m_playerID;
}
public sealed class ZoneLocation { public string m_prefabName; public float m_exteriorRadius, m_interiorRadius; public bool m_iconPlaced; }
public sealed class ZoneSystem : MonoBehaviour
{
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
    public static ZoneSystem instance;
    public readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    private void Awake() => instance = this;
    public List<LocationInstance> GetLocationList() => m_locationInstances;
    /// <summary>
    /// The placed locations that show an icon on the map, by position.
    /// </summary>
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    { icons.Clear(); foreach (LocationInstance item in m_locationInstances) if (item.m_placed && item.m_location.m_iconPlaced) icons[item.m_position] = item.m_location.m_prefabName; }
    /// <summary>
    /// The 64-unit zones next to the local player's are loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point)
    {
        if (!Player.m_localPlayer) return false; Vector3 player = Player.m_localPlayer.transform.position;
        return Math.Abs(Zone(point.x) - Zone(player.x)) <= 1 && Math.Abs(Zone(point.z) - Zone(player.z)) <= 1;
    }
    private static int Zone(float value) => (int)Math.Floor((value + 32f) / 64f);
}
public sealed class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_hasInterior; public float m_exteriorRadius, m_interiorRadius;
    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
    /// <summary>
    /// The location whose exterior holds the point, or whose interior does for a point in an interior; with
    /// checkIfInside false, the nearest one.
    /// </summary>
    public static Location GetLocation(Vector3 point, bool checkIfInside = true)
    {
        float Distance(Location l) { float dx = l.transform.position.x - point.x, dz = l.transform.position.z - point.z; return dx * dx + dz * dz; }
        Location nearest = s_allLocations.Where(l => l).OrderBy(Distance).FirstOrDefault(); if (!nearest || !checkIfInside) return nearest;
        float radius = Character.InInterior(point) ? nearest.m_interiorRadius : nearest.m_exteriorRadius;
        return Distance(nearest) <= radius * radius ? nearest : null;
    }
}
/// <summary>
/// A dungeon's entrance or exit.
/// </summary>
public sealed class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    { if (hold || !m_targetPoint) return false; character.transform.position = m_targetPoint.transform.position; return true; }
}
public sealed class TeleportWorld : MonoBehaviour
{
    private ZDO Zdo => GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Opens the tag input, which answers with SetText.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => !hold;
    /// <summary>
    /// Moves the player to another portal with the same tag, if there is one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        string tag = Zdo.GetString(ZDOVars.s_tag);
        TeleportWorld target = ZNetScene.instance.m_instances.Values.Select(v => v.GetComponent<TeleportWorld>()).FirstOrDefault(t => t && t != this && t.Zdo.GetString(ZDOVars.s_tag) == tag);
        if (target) player.transform.position = target.transform.position;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text) => Zdo.Set(ZDOVars.s_tag, text);
}
public sealed class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Boss }
    public sealed class PinNameData { public TMP_Text PinNameText; }
    public sealed class PinData
    {
        public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked, m_doubleSize; public float m_worldSize;
        public RectTransform m_uiElement; public Image m_iconElement; public PinNameData m_NamePinData;
    }
    public static Minimap instance; public float m_exploreRadius = 100f;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    private readonly HashSet<(int, int)> explored = new HashSet<(int, int)>();
    private void Awake() => instance = this;
    private void Update()
    {
        if (Player.m_localPlayer) UpdateExplore(0.5f, Player.m_localPlayer);
        // The location pins follow the placed locations that show an icon.
        Dictionary<Vector3, string> icons = new Dictionary<Vector3, string>(); if (ZoneSystem.instance) ZoneSystem.instance.GetLocationIcons(icons);
        foreach (var pin in m_locationPins.Where(p => !icons.ContainsKey(p.Key)).ToArray()) { RemovePin(pin.Value); m_locationPins.Remove(pin.Key); }
        foreach (Vector3 pos in icons.Keys) if (!m_locationPins.ContainsKey(pos)) { PinData pin = AddPin(pos, PinType.Icon3, "", false, false, 0, new PlatformUserID()); pin.m_doubleSize = true; m_locationPins.Add(pos, pin); }
        UpdatePins();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateExplore(float dt, Player player) => Explore(player.transform.position, m_exploreRadius);
    /// <summary>
    /// Marks the 16-unit cells within the radius explored, and tells whether any was new.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Explore(Vector3 p, float radius)
    {
        bool added = false; int r = (int)(radius / 16f), cx = (int)Math.Floor(p.x / 16f), cz = (int)Math.Floor(p.z / 16f);
        for (int x = -r; x <= r; x++) for (int z = -r; z <= r; z++) if (x * x + z * z <= r * r) added |= explored.Add((cx + x, cz + z));
        return added;
    }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    { PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked }; m_pins.Add(pin); return pin; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin) { if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject); m_pins.Remove(pin); }
    /// <summary>
    /// Gives each new pin its icon and label.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins) if (!pin.m_uiElement)
        {
            GameObject ui = new GameObject(pin.m_name); pin.m_uiElement = ui.AddComponent<RectTransform>();
            pin.m_uiElement.localScale = pin.m_doubleSize ? new Vector3(2f, 2f, 2f) : Vector3.one;
            pin.m_iconElement = ui.AddComponent<Image>(); pin.m_NamePinData = new PinNameData { PinNameText = ui.AddComponent<TMP_Text>() };
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveMapData() { if (Game.instance) Game.instance.GetPlayerProfile().m_mapData = GetMapData(); }
    /// <summary>
    /// The explored cells, then the saved pins.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private byte[] GetMapData()
    {
        MemoryStream stream = new MemoryStream(); BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(explored.Count); foreach ((int x, int z) in explored) { writer.Write(x); writer.Write(z); }
        PinData[] saved = m_pins.Where(p => p.m_save).ToArray(); writer.Write(saved.Length);
        foreach (PinData pin in saved) { writer.Write(pin.m_name); writer.Write((int)pin.m_type); writer.Write(pin.m_pos.x); writer.Write(pin.m_pos.z); writer.Write(pin.m_checked); }
        writer.Flush(); return stream.ToArray();
    }
}
namespace More_World_Locations_AIO
{
    /// <summary>
    /// The port pins that the mod adds to the map.
    /// </summary>
    public static class PortMap
    {
        public sealed class Entry { public Minimap.PinData Pin; }
        public static readonly List<Entry> s_entries = new List<Entry>();
    }
}
