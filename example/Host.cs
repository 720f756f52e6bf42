// The start: loads the plug-in into the stand-in game as BepInEx does, then plays what a player does from a script,
// one command a line. `dotnet run --project example -- SCRIPT [CONFIGDIR]`; README lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using More_World_Locations_AIO;
using SolreTec.QuietMap;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Host
{
    /// <summary>
    /// Every object made through Make is kept here, so that Unload can destroy the whole world
    /// before a new one or on closing.
    /// </summary>
    private readonly List<GameObject> world = new List<GameObject>();
    /// <summary>
    /// Portals are keyed by the number given to the portal command, which is also their ZDO id;
    /// Portal looks them up here and throws for an unknown number.
    /// </summary>
    private readonly Dictionary<uint, TeleportWorld> portals = new Dictionary<uint, TeleportWorld>();
    /// <summary>
    /// Entrances are keyed by location prefab, ignoring case, so "enter crypt2" finds the entrance
    /// of Crypt2; a later location of the same prefab replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, Teleport> entrances = new Dictionary<string, Teleport>(StringComparer.OrdinalIgnoreCase);
    private Plugin plugin; private Player player; private Game game;
    /// <summary>
    /// The loaded plug-in list is static, so it is emptied here; otherwise plug-ins declared by an
    /// earlier host in the same process would still count as loaded.
    /// </summary>
    public Host(string configPath) { Paths.ConfigPath = Path.GetFullPath(configPath); Chainloader.PluginInfos.Clear(); }
    /// <summary>
    /// The first argument is the script file and the second the configuration directory, which is
    /// "config" below the working directory when left out.
    /// </summary>
    public static void Main(string[] args) => new Host(args.Length > 1 ? args[1] : "config").Run(File.ReadLines(args[0]));
    /// <summary>
    /// Plays the lines, then closes the game. A bad line is reported with its number and the script goes on.
    /// </summary>
    public void Run(IEnumerable<string> lines)
    {
        int number = 0;
        // The finally closes the game even when reading the lines throws, as a test's script
        // iterator does when one of its assertions fails.
        try { foreach (string line in lines)
            {
                number++; string text = line.Split('#')[0].Trim(); if (text.Length == 0) continue;
                try { Command(text); } catch (Exception e) { Console.WriteLine($"line {number}: {e.Message}"); }
            } }
        finally { Quit(); }
    }
    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static Vector3 At(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
    /// <summary>
    /// Joins the remaining words with single spaces, so "pin Icon3 40 40  burial chambers " names
    /// the pin "burial chambers"; with no word left it throws.
    /// </summary>
    private static string Rest(string[] a, int i) => a.Length > i ? string.Join(" ", a.Skip(i)) : throw new FormatException("a name is missing");
    private static List<Minimap.PinData> Pins() => (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance);
    private static Minimap.PinData Pin(string name) => Pins().FirstOrDefault(p => p.m_name == name) ?? throw new KeyNotFoundException("no pin named " + name);
    private TeleportWorld Portal(string id) => portals[uint.Parse(id, CultureInfo.InvariantCulture)];
    private T Make<T>(string name) where T : Component, new() { GameObject go = new GameObject(name); world.Add(go); return go.AddComponent<T>(); }
    private void Command(string text)
    {
        string[] a = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // BepInEx has loaded the other plug-ins before this one.
        if (a[0] != "plugin" && plugin is null) plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        switch (a[0])
        {
            // Marks the plug-in of that id as loaded; it must come before every other command,
            // since the first other command creates the plug-in.
            case "plugin": Chainloader.PluginInfos[a[1]] = new PluginInfo(); break;
            // Destroys the previous world first, then builds the game's singletons; "world Midgard
            // 42" names the world Midgard and gives it the id 42.
            case "world": Unload(); new ZDOMan(); Make<ZoneSystem>("_ZoneSystem"); Make<ZNetScene>("_ZNetScene"); Make<Minimap>("_Minimap");
                ZNet net = Make<ZNet>("_ZNet"); net.m_worldName = a[1]; net.m_worldUID = long.Parse(a[2], CultureInfo.InvariantCulture); break;
            case "player":
                // Logs the previous character out first; the first word is the player id and the
                // rest is the profile name, so "player 7 ann" gives id 7 and name ann.
                Logout(); game = new GameObject("_GameMain").AddComponent<Game>(); game.m_playerProfile = new PlayerProfile(Rest(a, 2));
                player = new GameObject("Player(Clone)").AddComponent<Player>(); player.m_playerID = long.Parse(a[1], CultureInfo.InvariantCulture); Player.m_localPlayer = player; break;
            case "set":
                // Splits at the first = only and at the first dot of the name, so "set
                // Tracking.Cross off visited locations = false" sets key "Cross off visited
                // locations" of section Tracking; the raw text is used so spaces in keys and
                // values survive, and a name without a dot throws.
                string[] setting = text.Substring(4).Split('=', 2); string name = setting[0].Trim(); int dot = name.IndexOf('.');
                plugin.Config[name.Substring(0, dot), name.Substring(dot + 1)].SetSerializedValue(setting[1].Trim()); break;
            // The words are prefab, x, y and z, then an optional radius and the flags interior and
            // icon; "location Crypt2 40 0 40 10 interior" has radius 10, while "location Old_Ruin
            // 10 0 -50" falls back to 20.
            case "location": Location(a[1], At(a, 2), a.Length > 5 && float.TryParse(a[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : 20f, a.Contains("interior"), a.Contains("icon")); break;
            case "portal":
                // The portal number becomes the second part of its ZDOID; any words after x, y and
                // z become its tag.
                ZNetView view = ZNetScene.instance.CreateObject("portal_wood", At(a, 2), new ZDOID(1, uint.Parse(a[1], CultureInfo.InvariantCulture)));
                if (a.Length > 5) view.GetZDO().Set(ZDOVars.s_tag, Rest(a, 5)); portals[view.GetZDO().m_uid.ID] = view.gameObject.AddComponent<TeleportWorld>(); break;
            // The pin is saved, unchecked and owned by the current player, so a player command
            // must come first; y is always 0.
            case "pin": Minimap.instance.AddPin(new Vector3(F(a[2]), 0f, F(a[3])), Enum.Parse<Minimap.PinType>(a[1]), Rest(a, 4), true, false, player.m_playerID, default); break;
            // An unsaved, unowned Icon3 pin, also entered in PortMap's static list, which Unload
            // empties.
            case "port": PortMap.s_entries.Add(new PortMap.Entry { Pin = Minimap.instance.AddPin(new Vector3(F(a[1]), 0f, F(a[2])), Minimap.PinType.Icon3, Rest(a, 3), false, false, 0, default) }); break;
            case "move": player.transform.position = At(a, 1); break;
            // Plays one frame per started half second: "wait 1" plays 2 frames, "wait 0.7" also 2,
            // and "wait 0" none.
            case "wait": for (float t = F(a[1]); t > 0f; t -= 0.5f) Frame(); break;
            // Renames only when the portal accepts the interaction.
            case "rename": if (Portal(a[1]).Interact(player, false, false)) Portal(a[1]).SetText(Rest(a, 2)); break;
            case "use": Portal(a[1]).Teleport(player); break;
            // Only the portal's ZDO is destroyed; its object and its entry in portals stay.
            case "destroy": ZDOMan.instance.DestroyZDO(Portal(a[1]).GetComponent<ZNetView>().GetZDO()); break;
            case "enter": entrances[a[1]].Interact(player, false, false); break;
            case "remove": Minimap.instance.RemovePin(Pin(Rest(a, 1))); break;
            case "check": Minimap.PinData pin = Pin(Rest(a, 1)); pin.m_checked = !pin.m_checked; break;
            case "save": Minimap.instance.gameObject.SendMessage("SaveMapData"); break;
            // The "map:" header lets tests cut the output into one part per map command; a pin
            // without an icon or UI element shows opacity and scale 1.
            case "map": Console.WriteLine("map:"); foreach (Minimap.PinData p in Pins()) Console.WriteLine(FormattableString.Invariant(
                $"pin '{p.m_name}' {p.m_type} at {p.m_pos.x:0.#} {p.m_pos.z:0.#} checked={p.m_checked} saved={p.m_save} opacity={(p.m_iconElement ? p.m_iconElement.color.a : 1f):0.##} scale={(p.m_uiElement ? p.m_uiElement.localScale.x : 1f):0.##}")); break;
            case "quit": Quit(); break;
            default: throw new FormatException("unknown command " + a[0]);
        }
    }
    /// <summary>
    /// A placed location, and for one with an interior, its entrance and the exit 5000 above.
    /// </summary>
    private void Location(string prefab, Vector3 pos, float radius, bool interior, bool icon)
    {
        // An interior gets the same radius as the exterior; without one the interior radius is 0.
        ZoneLocation zone = new ZoneLocation { m_prefabName = prefab, m_exteriorRadius = radius, m_interiorRadius = interior ? radius : 0f, m_iconPlaced = icon };
        ZoneSystem.instance.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_location = zone, m_position = pos, m_placed = true });
        Location location = Make<Location>(prefab + "(Clone)"); location.transform.position = pos;
        location.m_hasInterior = interior; location.m_exteriorRadius = radius; location.m_interiorRadius = zone.m_interiorRadius;
        if (!interior) return;
        Teleport entrance = Make<Teleport>("Entrance"), exit = Make<Teleport>("Exit");
        entrance.transform.position = pos; exit.transform.position = pos + new Vector3(0f, 5000f, 0f);
        // Entrance and exit point at each other, and the entrance is kept under its prefab for the
        // enter command.
        entrance.m_targetPoint = exit; exit.m_targetPoint = entrance; entrances[prefab] = entrance;
    }
    /// <summary>
    /// Half a second passes: the map's frame, then the plug-in's Update, as Unity orders them.
    /// </summary>
    private void Frame()
    {
        // Time moves before either update, so both see the half second as already passed.
        Time.unscaledTime += 0.5f;
        if (Minimap.instance) Minimap.instance.gameObject.SendMessage("Update");
        if (plugin) plugin.gameObject.SendMessage("Update");
    }
    private void Unload()
    {
        foreach (GameObject go in world) Object.Destroy(go);
        // PortMap's list is static, so it is emptied along with the host's own tables.
        world.Clear(); portals.Clear(); entrances.Clear(); PortMap.s_entries.Clear();
    }
    private void Quit()
    {
        // The plug-in's object goes first, ahead of the world objects and the player.
        if (plugin) Object.Destroy(plugin.gameObject);
        Unload(); Logout();
    }
    /// <summary>
    /// Destroys the player and the game object made with it; does nothing before the first player
    /// command.
    /// </summary>
    private void Logout() { if (player) { Object.Destroy(player.gameObject); Object.Destroy(game.gameObject); } }
}
