/*
 * Keeps minimap markers for portals and recognized world locations around the local player, and
 * stores them as JSON per world and character. Update drives a two-second tick. It starts or ends
 * a session when the world, player or minimap changes, then Scan turns nearby objects into records
 * and Render turns records into pins. Dirty records are written every ten seconds. Harmony patches
 * route game events back into the single running instance through the static Instance: portal use,
 * renaming and destruction, dungeon entry, pin removal, the exploration radius and pin styling.
 * The records, pins and missing tables are shared state keyed by record key; dirty marks unsaved
 * changes, and loadFailed halts tracking and saving for the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SolreTec.QuietMap
{
    /// <summary>
    /// The soft dependencies only order loading after those plugins when they are installed, so
    /// Awake can see them in the chainloader and stand down.
    /// </summary>
    [BepInPlugin(Guid, "Auto Mapping", "1.1.4")]
    [BepInDependency("digi.valheim.automappins", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.noodle.autopoi", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.oathorse.DWMP", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin id and as the Harmony id, so UnpatchSelf in OnDestroy removes
        /// only the patches made here.
        /// </summary>
        public const string Guid = "SolreTec.QuietMap";
        /// <summary>
        /// Lets the static Harmony patch classes below reach the running plugin; each patch checks
        /// it for null before use.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Reflected private game members resolve to null if absent; Awake requires the first
        /// three, while LocationPins and MapData are guarded where they are used.
        /// </summary>
        private static readonly FieldInfo Instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
        private static readonly FieldInfo Locations = AccessTools.Field(typeof(Location), "s_allLocations");
        private static readonly FieldInfo GamePins = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo LocationPins = AccessTools.Field(typeof(Minimap), "m_locationPins");
        private static readonly MethodInfo MapData = AccessTools.Method(typeof(Minimap), "GetMapData");
        /// <summary>
        /// Settings are read through .Value on every use, so changes made while playing apply on
        /// the next tick or style pass.
        /// </summary>
        private ConfigEntry<bool> enabledSetting, dungeons, portals, markVisited;
        private ConfigEntry<float> portalScale, landmarkScale, visitedOpacity;
        private ConfigEntry<string> extraDungeons;
        private Harmony harmony;
        /// <summary>
        /// Known markers for the current session, keyed as "z:user:id" for portals and "place:x:z"
        /// for landmarks; keys with a "legacy:" prefix are taken over by Observe when a live object
        /// appears near them.
        /// </summary>
        private readonly Dictionary<string, Record> records = new Dictionary<string, Record>();
        /// <summary>
        /// Pins currently shown, keyed by the group keys returned from ResourceGrouping.Build.
        /// </summary>
        private readonly Dictionary<string, Pin> pins = new Dictionary<string, Pin>();
        /// <summary>
        /// Per portal key, how many scans in a row the portal's loaded object could not be found;
        /// reset to 0 when found and removed by Observe.
        /// </summary>
        private readonly Dictionary<string, int> missing = new Dictionary<string, int>();
        /// <summary>
        /// Error contexts already logged; it survives EndSession, so each context is logged at most
        /// once per plugin lifetime.
        /// </summary>
        private readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Record keys the player counted as inside on the previous scan, so SetVisited fires only
        /// on the transition into a location.
        /// </summary>
        private readonly HashSet<string> insideLocations = new HashSet<string>();
        private readonly HashSet<Minimap.PinData> vendorPins = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Original localScale of each native pin transform that StyleLandmarks resized, so
        /// RestoreNativeSizes can put it back.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> nativeScales = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// All timers compare against Time.unscaledTime, so pausing or time scaling does not stall
        /// the tick or the saves.
        /// </summary>
        private float nextTick, nextSave, effectiveRadius, nextLandmarkCheck;
        /// <summary>
        /// Prefers the radius captured from the game's own Explore call, then the minimap's explore
        /// radius, then 0; a 0 radius makes WithinDiscovery reject everything.
        /// </summary>
        private float DiscoveryRadius => effectiveRadius > 0 ? effectiveRadius : map ? map.m_exploreRadius : 0f;
        /// <summary>
        /// Compares horizontal distance only, ignoring height, and requires point and player to
        /// both be inside or both outside an interior. Example: point (3,_,4) and player at the
        /// origin with distance 5 gives 9+16=25 &lt;= 25, which is true.
        /// </summary>
        private static bool WithinDiscovery(Vector3 point, Vector3 player, float distance)
        { if (Character.InInterior(point) != Character.InInterior(player)) return false;
          float dx = point.x - player.x, dz = point.z - player.z; return distance > 0f && dx * dx + dz * dz <= distance * distance; }
        private string session, path; private Minimap map; private bool dirty, internalRemove, ready, loadFailed, localExploration;
        /// <summary>
        /// ready stays false if a conflicting plugin is loaded or patching fails, and Update and
        /// most of the patch handlers check it.
        /// </summary>
        public void Awake()
        {
            Instance = this;
            enabledSetting = Config.Bind("General", "Enabled", true, "Automatically maintain discovered map markers. No other map mod is required.");
            dungeons = Config.Bind("Tracking", "Dungeons", true, "Pin encountered dungeons, outdoor landmarks and More World Locations POIs. No resource scans.");
            portals = Config.Bind("Tracking", "Portals", true, "Automatically pin placed or discovered portals, update their tag, and remove destroyed portals.");
            markVisited = Config.Bind("Tracking", "Cross off visited locations", true, "Apply the normal map X when entering a dungeon or outdoor landmark. Visited, not fully looted. Portals, bosses, traders and ports are not auto-crossed.");
            visitedOpacity = Config.Bind("Appearance", "Visited pin opacity", 0.4f,
                new ConfigDescription("Opacity of crossed-out location icons and labels; the X stays visible.", new AcceptableValueRange<float>(0.10f, 1f)));
            portalScale = Config.Bind("Appearance", "Portal icon scale", 0.85f, new ConfigDescription("Size of the game's familiar portal symbol.", new AcceptableValueRange<float>(0.4f, 1.5f)));
            landmarkScale = Config.Bind("Appearance", "Boss and vendor icon scale", 1f, new ConfigDescription("Final icon size relative to a standard map pin, compensating for oversized vanilla markers. Default is slightly larger than Quiet Map's 0.85 portal icons. Artwork and pin labels are preserved.", new AcceptableValueRange<float>(0.5f, 1.5f)));
            extraDungeons = Config.Bind("Additional objects", "Dungeon prefabs", "", "Comma-separated location prefab names to recognize as dungeons.");
            // Returns before Harmony is created, so nothing is patched and ready stays false.
            foreach (string id in new[] { "digi.valheim.automappins", "com.noodle.autopoi", "com.oathorse.DWMP" })
                if (Chainloader.PluginInfos.ContainsKey(id)) { Logger.LogError($"Quiet Map inactive to prevent duplicate pins. Disable {id} and restart."); return; }
            try {
                // Throwing here reaches the catch below, which logs the error and leaves the
                // plugin inactive.
                if (Instances == null || Locations == null || GamePins == null) throw new MissingMemberException("Game map/object tracking API changed");
                // ready is set only after PatchAll returns; if patching throws partway, the catch
                // removes whatever was already applied.
                harmony = new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly); ready = true;
                Logger.LogInfo("Auto Mapping landmark mode ready. No chest, ore, pickup or dungeon-loot scanning.");
            } catch (Exception e) { harmony?.UnpatchSelf(); Logger.LogError("Quiet Map inactive: " + e); }
        }
        /// <summary>
        /// Strips the "(Clone)" suffix that Unity adds to instantiated objects, e.g.
        /// "portal_wood(Clone)" becomes "portal_wood"; null becomes "".
        /// </summary>
        private static string Clean(string name) => (name ?? "").Replace("(Clone)", "").Trim();
        /// <summary>
        /// Invariant culture keeps the key identical across system locales; user 123 and id 45 give
        /// "z:123:45".
        /// </summary>
        private static string Key(ZDOID id) => "z:" + id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        private static Vector3 Position(Record r) => new Vector3(r.X, r.Y, r.Z);
        /// <summary>
        /// Splits the setting on commas and compares trimmed entries case-insensitively, so "
        /// MyCave , Other" matches "mycave".
        /// </summary>
        private static bool Extra(ConfigEntry<string> entry, string name) => entry.Value.Split(',').Any(s => string.Equals(s.Trim(), name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Localizes the token and, if the result still starts with "$", builds a readable
        /// fallback: "$piece_portalWood" becomes "portalWood" after stripping, then "portal Wood"
        /// after the camel-case split.
        /// </summary>
        private static string Display(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Unknown";
            string label = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
            if (!label.StartsWith("$")) return label;
            return System.Text.RegularExpressions.Regex.Replace(label.TrimStart('$').Replace("piece_", "").Replace("item_", "").Replace('_', ' '), "([a-z])([A-Z])", "$1 $2");
        }
        /// <summary>
        /// Cleans the name, turns underscores into spaces and splits camel case, e.g.
        /// "Forest_Tower(Clone)" gives "Forest Tower" and "StoneHenge" gives "Stone Henge".
        /// </summary>
        private static string Readable(string raw) => System.Text.RegularExpressions.Regex.Replace(Clean(raw).Replace('_', ' '), "([a-z])([A-Z])", "$1 $2");
        /// <summary>
        /// Matches prefixes or substrings of the lowercased prefab name in order and returns the
        /// first fixed name; anything else falls back to Readable on the original name.
        /// </summary>
        private static string DungeonName(string raw)
        {
            string p = raw.ToLowerInvariant();
            if (p.StartsWith("sunkencrypt")) return "Sunken Crypt";
            if (p.StartsWith("crypt")) return "Burial Chambers";
            if (p.StartsWith("trollcave")) return "Troll Cave";
            if (p.StartsWith("mountaincave")) return "Frost Cave";
            if (p.Contains("dvergrtownentrance")) return "Infested Mine";
            if (p.StartsWith("hildir_crypt")) return "Smouldering Tomb";
            if (p.StartsWith("hildir_cave")) return "Howling Cavern";
            if (p.StartsWith("hildir_plainsfortress")) return "Sealed Tower";
            if (p.StartsWith("morgenhole")) return "Putrid Hole";
            if (p.StartsWith("morkborg") || p.Contains("morkhalla")) return "Mörkhalla";
            if (p.StartsWith("thehole") || p.StartsWith("the_hole")) return "Winding Tunnels";
            if (p.StartsWith("bearcave")) return "Bear Cave";
            return Readable(raw);
        }
        /// <summary>
        /// Exceptions in the tick are caught and logged once under "tick", so one failure does not
        /// stop later frames.
        /// </summary>
        private void Update()
        {
            if (!ready) return;
            try { Player player = Player.m_localPlayer;
                // Losing the player, minimap or network ends any active session, saving it first.
                if (!player || !Minimap.instance || !ZNet.instance) { if (session != null) EndSession(); return; }
                // The session key joins world UID and player ID, so each character in each world
                // gets its own save file.
                string next = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + "-" + player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
                // A new Minimap instance also restarts the session, because existing pin objects
                // belong to the old map.
                if (session != next || map != Minimap.instance) { EndSession(); StartSession(next); }
                // After a failed load nothing is scanned or saved, so the unreadable file is left
                // untouched.
                if (loadFailed || Time.unscaledTime < nextTick) return;
                // Disabling clears the pins but keeps the records, so re-enabling restores the
                // markers on the next tick.
                nextTick = Time.unscaledTime + 2f; if (enabledSetting.Value) { Scan(player.transform.position); Render(player.transform.position); } else ClearPins();
                if (Time.unscaledTime >= nextSave) { nextSave = Time.unscaledTime + 10f; Save(); }
            } catch (Exception e) { Warn("tick", e); }
        }
        /// <summary>
        /// Loads the session file, requiring Version 1; records with a null or empty key are
        /// skipped, and a duplicate key keeps the later record. With no file it imports from the
        /// other tracker instead.
        /// </summary>
        private void StartSession(string key)
        {
            session = key; map = Minimap.instance; path = Path.Combine(Paths.ConfigPath, "QuietMap", key + ".json"); loadFailed = false;
            if (File.Exists(path))
            {
                // Any parse or version failure sets loadFailed, which also blocks Save for the
                // whole session.
                try { var data = JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(path)); if (data == null || data.Version != 1) throw new InvalidDataException("Unsupported or empty map save"); foreach (var r in data.Records) if (r != null && !string.IsNullOrEmpty(r.Key)) records[r.Key] = r; }
                catch (Exception e) { loadFailed = true; Warn("load", e); return; }
            }
            else ImportPriorDiscoveries();
            // Iterates over a copy because records can be removed inside the loop.
            foreach (Record record in records.Values.ToArray())
            {
                // Kinds that LandmarkPolicy.KeepRecord rejects are dropped from the loaded set and
                // the change is saved.
                if (!LandmarkPolicy.KeepRecord(record.Kind)) { records.Remove(record.Key); dirty = true; continue; }
                // Non-portal records carrying a CompletionReason are turned into visited,
                // available records and the reason is cleared.
                if (record.Kind != "Portal" && !string.IsNullOrEmpty(record.CompletionReason)) { record.Available = true; record.Visited = true; record.CompletionReason = null; dirty = true; }
            }
            // Save writes only when something changed; nextTick 0 forces a scan on the very next
            // Update.
            Save(); nextTick = 0f; nextSave = Time.unscaledTime + 10f; Logger.LogInfo("Quiet Map loaded " + records.Count + " known markers for world/character " + key);
        }
        /// <summary>
        /// Replaces every character other than letters, digits, '_' and '-' with '_', e.g. "My
        /// World!" becomes "My_World_".
        /// </summary>
        private static string FileKey(string value) => new string((value ?? "").Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());
        /// <summary>
        /// Reads a text file named from the world name, world UID and profile filename in another
        /// tracker's config folder, and parses each line with Migration.Read. The file is only
        /// read, never changed.
        /// </summary>
        private void ImportPriorDiscoveries()
        {
            try
            {
                // Without a player profile the file name cannot be built, so nothing is imported.
                PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
                if (profile == null) return;
                string file = Path.Combine(Paths.ConfigPath, "DigiAutoMapPins", FileKey(ZNet.instance.GetWorldName()) + "-" + ZNet.instance.GetWorldUID() + "." + FileKey(profile.GetFilename()) + ".txt");
                if (!File.Exists(file)) return;
                // Imported dungeons are renamed through DungeonName from their prefab; an imported
                // key replaces any record already stored under it.
                foreach (string line in File.ReadAllLines(file)) { Record r = Migration.Read(line); if (r != null) { if (r.Kind == "Dungeon") r.Name = DungeonName(r.Prefab); records[r.Key] = r; dirty = true; } }
                Save(); Logger.LogInfo("Imported " + records.Count + " known portal/dungeon markers from this character's former map tracker; original file retained.");
            }
            catch (Exception e) { Warn("prior map import", e); }
        }
        /// <summary>
        /// Saves before clearing so pending changes go to the outgoing path, then puts native pin
        /// sizes back and resets per-session state.
        /// </summary>
        private void EndSession()
        {
            effectiveRadius = 0f; localExploration = false; Save(); ClearPins(); RestoreNativeSizes(); vendorPins.Clear(); nextLandmarkCheck = 0f; records.Clear(); missing.Clear(); insideLocations.Clear(); session = null; path = null;
            map = null; dirty = false; loadFailed = false;
        }
        /// <summary>
        /// Writes to a .tmp file first, then either swaps it in with File.Replace, keeping a .bak
        /// copy, or moves it into place on the first save. dirty is cleared only on success, so a
        /// failed save is retried later.
        /// </summary>
        private void Save()
        {
            if (!dirty || path == null || loadFailed) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = path + ".tmp"; File.WriteAllText(temp, JsonConvert.SerializeObject(new SaveData { Records = records.Values.ToList() }, Formatting.Indented));
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path); dirty = false; }
            catch (Exception e) { Warn("save", e); }
        }
        /// <summary>
        /// The HashSet.Add result makes each context log only on its first failure.
        /// </summary>
        private void Warn(string context, Exception e) { if (warned.Add(context)) Logger.LogError("Quiet Map " + context + ": " + e); }

        /// <summary>
        /// Inserts or updates a record. An unknown key first adopts a "legacy:" record of the same
        /// kind within 2 units (squared distance under 4), rekeying it and filling in its object
        /// id. Name, availability and position are refreshed when the position moved more than 0.1
        /// units (squared distance over 0.01).
        /// </summary>
        private void Observe(string key, string kind, string name, string prefab, Vector3 pos, bool available, ZDO zdo = null)
        {
            if (!records.TryGetValue(key, out Record r))
            {
                Record previous = records.Values.FirstOrDefault(p => p.Key.StartsWith("legacy:", StringComparison.Ordinal) && p.Kind == kind && (Position(p) - pos).sqrMagnitude < 4f);
                if (previous != null) { records.Remove(previous.Key); previous.Key = key; r = previous; records[key] = r; if (zdo != null) { r.User = zdo.m_uid.UserID; r.Id = zdo.m_uid.ID; } dirty = true; }
            }
            if (r == null) { r = new Record { Key = key, Kind = kind, Name = name, Prefab = prefab, X = pos.x, Y = pos.y, Z = pos.z }; if (zdo != null) { r.User = zdo.m_uid.UserID; r.Id = zdo.m_uid.ID; } records.Add(key, r); dirty = true; }
            if (r.Available != available || r.Name != name || (Position(r) - pos).sqrMagnitude > .01f) { r.Available = available; r.Name = name; r.X = pos.x; r.Y = pos.y; r.Z = pos.z; dirty = true; }
            // Being observed clears any pending missing count for this key.
            missing.Remove(key);
        }
        /// <summary>
        /// Picks up portals among the loaded network objects within the discovery radius, then
        /// locations, then checks known portals for destruction.
        /// </summary>
        private void Scan(Vector3 player)
        {
            ZNetScene scene = ZNetScene.instance; if (!scene) return;
            if (!(Instances.GetValue(scene) is Dictionary<ZDO, ZNetView> objects)) return;
            if (portals.Value) foreach (var item in objects.ToArray())
                {
                    ZNetView view = item.Value; if (!view || !view.IsValid() || !WithinDiscovery(view.transform.position, player, DiscoveryRadius)) continue;
                    TeleportWorld portal = view.GetComponent<TeleportWorld>(); if (portal) TrackPortal(portal, false);
                }
            ScanLocations(player);
            // Only available portals with a stored object id can be confirmed missing; imported
            // records without an id are never checked here.
            foreach (Record r in records.Values.Where(r => r.Kind == "Portal" && r.Id != 0 && r.Available).ToArray())
            {
                // Checked only within 40 units (1600 is 40 squared) and in a loaded zone, so a
                // portal that is simply out of range is not counted as missing.
                bool loaded = (Position(r) - player).sqrMagnitude < 1600 && ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(Position(r));
                if (!loaded) continue;
                ZDO zdo = ZDOMan.instance?.GetZDO(new ZDOID(r.User, r.Id));
                // A stored prefab of "portal" accepts any prefab hash; otherwise the stable hash
                // must match, and the object must sit within 2 units of the record.
                bool exists = zdo != null && (r.Prefab == "portal" || zdo.GetPrefab() == r.Prefab.GetStableHashCode()) && (zdo.GetPosition() - Position(r)).sqrMagnitude < 4f;
                // 0 when found, otherwise one more than the previous count; three misses in a row
                // give 3. Policy.MissingMeansDestroyed decides when the count is enough.
                int count = exists ? 0 : missing.TryGetValue(r.Key, out int previous) ? previous + 1 : 1;
                missing[r.Key] = count;
                if (Policy.MissingMeansDestroyed(loaded, true, exists, count)) { r.Available = false; dirty = true; }
            }
        }
        /// <summary>
        /// interacted is true only for direct events from the local player; scans pass false.
        /// </summary>
        private void TrackPortal(TeleportWorld portal, bool interacted)
        {
            if (!ready || loadFailed || session == null || !enabledSetting.Value || !portals.Value || !portal) return;
            ZNetView view = portal.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
            // The key comes from the object's network id, so the record survives tag changes and
            // position updates.
            ZDO zdo = view.GetZDO(); string key = Key(zdo.m_uid); string prefab = Clean(view.gameObject.name);
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            // An empty or whitespace tag is shown as "Portal".
            Observe(key, "Portal", string.IsNullOrWhiteSpace(tag) ? "Portal" : tag, prefab, view.transform.position, true, zdo);
            // Policy.RestorePortal decides whether a portal the user had deleted from the map
            // should come back.
            Record record = records[key]; if (Policy.RestorePortal(record, interacted)) { record.Deleted = false; dirty = true; }
            if (record.Prefab != prefab) { record.Prefab = prefab; dirty = true; }
            // On interaction it saves and re-renders at once, so a new tag appears without waiting
            // for the tick.
            if (interacted) { nextTick = 0; Save(); if (map && Player.m_localPlayer) Render(Player.m_localPlayer.transform.position); }
        }
        /// <summary>
        /// Ignores anyone but the local player; errors are logged once under "portal interaction".
        /// </summary>
        private void PortalInteraction(TeleportWorld portal, Humanoid user)
        {
            if (!user || user != Player.m_localPlayer) return;
            try { TrackPortal(portal, true); } catch (Exception e) { Warn("portal interaction", e); }
        }
        /// <summary>
        /// Takes the name from the LandmarkPolicy.Aio table first, then the dungeon name, then the
        /// outdoor name, and finally falls back to DungeonName, which ends in Readable.
        /// </summary>
        private string LocationName(string name)
        {
            if (LandmarkPolicy.Aio.TryGetValue(name ?? "", out var known)) return known.Name;
            return Policy.IsDungeonName(name) ? DungeonName(name) : LandmarkPolicy.OutdoorName(name) ?? DungeonName(name);
        }
        /// <summary>
        /// Prefabs listed in the extra-dungeons setting are recognized here and named through the
        /// LocationName fallback.
        /// </summary>
        private bool Recognized(string name) => LandmarkPolicy.Aio.ContainsKey(name ?? "") ||
            LandmarkPolicy.OutdoorName(name) != null || Policy.IsDungeonName(name) || Extra(extraDungeons, name);
        /// <summary>
        /// Reuses the first non-portal record within 10 units (squared distance under 100) and
        /// refreshes its name; otherwise it creates one keyed by rounded x and z, e.g. (100.4, _,
        /// -20.6) becomes "place:100:-21".
        /// </summary>
        private Record ObserveLandmark(string name, Vector3 pos)
        {
            Record r = records.Values.FirstOrDefault(item => item.Kind != "Portal" && (Position(item) - pos).sqrMagnitude < 100f);
            if (r != null)
            {
                string label = LocationName(name);
                if (r.Name != label) { r.Name = label; dirty = true; }
                return r;
            }
            string key = "place:" + Mathf.RoundToInt(pos.x) + ":" + Mathf.RoundToInt(pos.z);
            Observe(key, "Landmark", LocationName(name), name, pos, true);
            return records[key];
        }
        /// <summary>
        /// No-op when crossing off is disabled, the record is null, or LandmarkPolicy treats its
        /// prefab as a service location.
        /// </summary>
        private void SetVisited(Record record)
        {
            if (!markVisited.Value || record == null || LandmarkPolicy.IsService(record.Prefab)) return;
            if (!record.Visited) { record.Visited = true; dirty = true; }
            // Checks every shown pin whose group contains this record, so grouped pins update
            // together.
            foreach (Pin pin in pins.Values) if (pin.Keys.Contains(record.Key)) pin.Data.m_checked = true;
        }
        /// <summary>
        /// Records recognized locations within discovery range and crosses them off when the player
        /// enters one.
        /// </summary>
        private void ScanLocations(Vector3 player)
        {
            // Clearing the inside set here means that re-enabling tracking treats the player's
            // current location as a fresh entry.
            if (!dungeons.Value || !ZoneSystem.instance) { insideLocations.Clear(); return; }
            bool inside = Character.InInterior(player);
            // The location that encloses the player, looked up only while in an interior.
            Location here = inside ? Location.GetLocation(player, true) : null;
            List<Location> active = Locations.GetValue(null) as List<Location>; HashSet<string> currently = new HashSet<string>();
            foreach (ZoneSystem.LocationInstance item in ZoneSystem.instance.GetLocationList())
            {
                if (!item.m_placed || item.m_location == null || !Recognized(item.m_location.m_prefabName)) continue;
                // A location within 10 units of the enclosing location counts as nearby and is
                // processed even beyond the discovery radius.
                Vector3 pos = item.m_position; bool nearby = here && (here.transform.position - pos).sqrMagnitude < 100f;
                if (!nearby && !WithinDiscovery(pos, player, DiscoveryRadius)) continue;
                Record record = ObserveLandmark(item.m_location.m_prefabName, pos);
                // The loaded Location object, if any, supplies m_hasInterior; otherwise a positive
                // interior radius on the prefab stands in.
                Location location = active != null ? active.FirstOrDefault(l => l && (l.transform.position - pos).sqrMagnitude < 100f) : null;
                bool hasInterior = location ? location.m_hasInterior : item.m_location.m_interiorRadius > 0f;
                float dx = player.x - pos.x, dz = player.z - pos.z;
                // LandmarkPolicy.Entered receives the squared horizontal distance, the enter
                // radius derived from the exterior radius, and the height difference.
                if (LandmarkPolicy.Entered(hasInterior, inside, nearby, dx * dx + dz * dz,
                    LandmarkPolicy.EnterRadius(item.m_location.m_exteriorRadius), player.y - pos.y))
                { currently.Add(record.Key); if (!insideLocations.Contains(record.Key)) SetVisited(record); }
            }
            // The enclosing interior location always counts as entered, even if the location list
            // did not match it.
            if (here && here.m_hasInterior)
            {
                Record current = ObserveLandmark(Clean(here.gameObject.name), here.transform.position);
                currently.Add(current.Key); if (!insideLocations.Contains(current.Key)) SetVisited(current);
            }
            // Replaces the previous inside set with this scan's result.
            insideLocations.Clear(); foreach (string key in currently) insideLocations.Add(key);
        }
        /// <summary>
        /// Handles a successful teleport by the local player from outside to an interior target and
        /// crosses off the location at the entrance, saving at once.
        /// </summary>
        private void EnterDungeon(Teleport entrance, Humanoid user, bool succeeded)
        {
            if (!ready || !enabledSetting.Value || !dungeons.Value || !markVisited.Value || session == null || loadFailed ||
                !succeeded || user != Player.m_localPlayer || !entrance || !entrance.m_targetPoint || Character.InInterior(entrance.transform.position) || !Character.InInterior(entrance.m_targetPoint.transform.position)) return;
            try { Location location = Location.GetLocation(entrance.transform.position, true); if (location && location.m_hasInterior) { SetVisited(ObserveLandmark(Clean(location.gameObject.name), location.transform.position)); Save(); } }
            catch (Exception e) { Warn("dungeon entry", e); }
        }
        /// <summary>
        /// Only Portal, Dungeon and Landmark kinds can be shown, each under its own setting.
        /// </summary>
        private bool CategoryOn(string kind) => kind == "Portal" ? portals.Value : (kind == "Dungeon" || kind == "Landmark") && dungeons.Value;
        /// <summary>
        /// Borrowed means Data is a pin owned by the game; it is restyled but never removed from
        /// the map here.
        /// </summary>
        private sealed class Pin { public Minimap.PinData Data; public List<string> Keys; public string Kind; public bool Borrowed; }
        /// <summary>
        /// Builds groups from the visible records, drops pins whose group has gone, and creates or
        /// updates one pin per group at the group's average position.
        /// </summary>
        private void Render(Vector3 player)
        {
            if (!map) return;
            // Policy.Show also receives whether the record and the player each have Y above 3000.
            var groups = ResourceGrouping.Build(records.Values.Where(r => CategoryOn(r.Kind) && Policy.Show(r.Kind, r.Available, r.Deleted, r.Y > 3000f, player.y > 3000f)));
            foreach (string key in pins.Keys.ToArray()) if (!groups.ContainsKey(key)) RemovePin(key);
            List<Minimap.PinData> gamePins = GamePins.GetValue(map) as List<Minimap.PinData>;
            foreach (var entry in groups)
            {
                List<Record> group = entry.Value; Record first = group[0];
                // Averages each axis over the group, e.g. two records at x 10 and 20 place the pin
                // at x 15.
                Vector3 pos = new Vector3(group.Average(r => r.X), group.Average(r => r.Y), group.Average(r => r.Z));
                string label = first.Name;
                // A borrowed pin that the game no longer lists is dropped so it can be matched
                // again below.
                if (pins.TryGetValue(entry.Key, out Pin existing) && existing.Borrowed && gamePins != null && !gamePins.Contains(existing.Data)) RemovePin(entry.Key);
                if (!pins.TryGetValue(entry.Key, out Pin pin))
                {
                    // For non-portals, a native location pin within 10 units that is not a boss
                    // pin is borrowed first.
                    Dictionary<Vector3, Minimap.PinData> locations = LocationPins?.GetValue(map) as Dictionary<Vector3, Minimap.PinData>;
                    Minimap.PinData native = first.Kind != "Portal" && locations != null
                        ? locations.Values.FirstOrDefault(p => p.m_type != Minimap.PinType.Boss && (p.m_pos - pos).sqrMagnitude < 100f)
                        : null;
                    // Next, a saved game pin within 15 units (225 squared) that is neither a boss
                    // nor a portal icon and that LandmarkPolicy.MatchingSavedPin accepts is
                    // borrowed.
                    if (first.Kind != "Portal" && native == null && gamePins != null)
                        native = gamePins.FirstOrDefault(p => p.m_save && p.m_type != Minimap.PinType.Boss && p.m_type != Minimap.PinType.Icon4 && (p.m_pos - pos).sqrMagnitude < 225f && LandmarkPolicy.MatchingSavedPin(p.m_name, label, first.Prefab));
                    // Any other saved pin within 15 units suppresses this landmark entirely, so no
                    // pin is added on top of the user's own marker.
                    if (first.Kind != "Portal" && native == null && gamePins != null && gamePins.Any(p => p.m_save && (p.m_pos - pos).sqrMagnitude < 225f)) continue;
                    // For portals, a saved portal-icon pin within 2 units with the exact same
                    // label is taken over.
                    Minimap.PinData existingPortal = first.Kind == "Portal" && gamePins != null
                        ? gamePins.FirstOrDefault(p => p.m_save && p.m_type == Minimap.PinType.Icon4 && (p.m_pos - pos).sqrMagnitude < 4f && p.m_name == label)
                        : null;
                    Minimap.PinType type = first.Kind == "Portal" ? Minimap.PinType.Icon4 : Minimap.PinType.Icon3;
                    if (existingPortal != null)
                    {
                        // Before taking over a saved pin, the map is backed up once and records
                        // are saved; if either fails the group is skipped. Clearing m_save stops
                        // the game from storing that pin.
                        if (!BackupMap()) continue; Save(); if (dirty) continue; existingPortal.m_save = false;
                    }
                    // Only native pins are borrowed; a taken-over portal pin is treated like one
                    // created here.
                    pin = new Pin { Borrowed = native != null,
                        Data = native ?? existingPortal ?? map.AddPin(pos, type, label, false, first.Visited, 0, new PlatformUserID()),
                        Keys = group.Select(r => r.Key).ToList(), Kind = first.Kind };
                    // Created pins pass false for saving, so they are rebuilt from records each
                    // session.
                    pins.Add(entry.Key, pin);
                    // A borrowed pin the game already shows as checked marks the record visited,
                    // and the pin is then synced to the record's state.
                    if (native != null) { if (native.m_checked && !first.Visited) { first.Visited = true; dirty = true; } pin.Data.m_checked = first.Visited; }
                }
                else { pin.Keys = group.Select(r => r.Key).ToList(); if (!pin.Borrowed && pin.Data.m_name != label) RemovePin(entry.Key); else { if (!pin.Borrowed) pin.Data.m_pos = pos; pin.Data.m_checked = first.Visited; } }
            }
        }
        /// <summary>
        /// Writes the minimap's map data next to the save file once; an existing backup counts as
        /// success, and a missing method returns false, which blocks the takeover.
        /// </summary>
        private bool BackupMap()
        {
            try { string back = path + ".native-map-before-portals.bin"; if (File.Exists(back)) return true; if (MapData == null) return false; Directory.CreateDirectory(Path.GetDirectoryName(back)); File.WriteAllBytes(back, (byte[])MapData.Invoke(map, null)); return true; }
            catch (Exception e) { Warn("portal migration backup", e); return false; }
        }
        /// <summary>
        /// Borrowed pins have their icon and label put back to full opacity and stay on the map.
        /// internalRemove stops RemovePatch from marking the records deleted, and finally clears it
        /// and the entry even if removal throws.
        /// </summary>
        private void RemovePin(string key)
        {
            if (!pins.TryGetValue(key, out Pin pin)) return;
            if (pin.Borrowed)
            {
                if (pin.Data.m_iconElement) { Color shown = pin.Data.m_iconElement.color; shown.a = 1f; pin.Data.m_iconElement.color = shown; }
                TMP_Text text = pin.Data.m_NamePinData?.PinNameText;
                if (text) { Color label = text.color; label.a = 1f; text.color = label; }
            }
            internalRemove = true; try { if (map && !pin.Borrowed) map.RemovePin(pin.Data); } finally { internalRemove = false; pins.Remove(key); }
        }
        /// <summary>
        /// Iterates over a copy of the keys because RemovePin removes entries.
        /// </summary>
        private void ClearPins() { foreach (string key in pins.Keys.ToArray()) RemovePin(key); }

        /// <summary>
        /// Marks Explore calls made during UpdateExplore for the local player; the finalizer resets
        /// the flag even when the call throws.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        private static class ExplorationScopePatch
        {
            private static void Prefix(Player __1) { if (Instance != null) Instance.localExploration = __1 && __1 == Player.m_localPlayer; }
            private static void Finalizer() { if (Instance != null) Instance.localExploration = false; }
        }
        /// <summary>
        /// Captures the explore radius only during local-player exploration and only when it is
        /// positive and finite.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "Explore", typeof(Vector3), typeof(float))]
        private static class ExplorationRadiusPatch
        {
            private static void Postfix(float __1) { Plugin p = Instance; if (p != null && p.localExploration && __1 > 0 && !float.IsNaN(__1) && !float.IsInfinity(__1)) p.effectiveRadius = __1; }
        }
        /// <summary>
        /// When a destroyed network object is handled and is gone from the object manager, a
        /// matching portal record becomes unavailable at once and is re-rendered and saved.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class PortalDestroyedPatch
        {
            private static void Postfix(ZDOID __0)
            {
                Plugin plugin = Instance; if (plugin == null || !plugin.ready || plugin.loadFailed || plugin.session == null) return;
                try { if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(__0) != null) return; if (!plugin.records.TryGetValue(Key(__0), out Record record) || record.Kind != "Portal") return;
                    record.Available = false; plugin.missing.Remove(record.Key); plugin.dirty = true;
                    if (plugin.map && Player.m_localPlayer) plugin.Render(Player.m_localPlayer.transform.position); plugin.Save();
                } catch (Exception e) { plugin.Warn("destroyed portal marker", e); }
            }
        }
        /// <summary>
        /// Tracks the portal only when Interact's bool argument is false.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "Interact")]
        private static class PortalInteractPatch
        { private static void Postfix(TeleportWorld __instance, Humanoid __0, bool __1) { if (!__1) Instance?.PortalInteraction(__instance, __0); } }
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        private static class PortalUsePatch { private static void Prefix(TeleportWorld __instance, Player __0) => Instance?.PortalInteraction(__instance, __0); }
        /// <summary>
        /// A tag change is credited to the local player, so PortalInteraction accepts it whenever a
        /// local player exists.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "SetText")]
        private static class PortalRenamePatch { private static void Postfix(TeleportWorld __instance) => Instance?.PortalInteraction(__instance, Player.m_localPlayer); }
        /// <summary>
        /// The interact result decides whether EnterDungeon treats the entry as successful.
        /// </summary>
        [HarmonyPatch(typeof(Teleport), "Interact")]
        private static class DungeonEntryPatch
        { private static void Postfix(Teleport __instance, Humanoid __0, bool __result) => Instance?.EnterDungeon(__instance, __0, __result); }
        /// <summary>
        /// Restyles after every pin update, since the game's update can reset pin scales and
        /// colours.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class StylePatch { private static void Postfix() { if (Instance != null && Instance.ready) Instance.Style(); } }
        /// <summary>
        /// When the game removes a pin created here, the records in its group are marked Deleted;
        /// removals made by this code and borrowed pins are ignored.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "RemovePin", typeof(Minimap.PinData))]
        private static class RemovePatch
        {
            private static void Prefix(Minimap.PinData __0)
            {
                Plugin p = Instance; if (p == null || p.internalRemove) return;
                Pin entry = p.pins.Values.FirstOrDefault(x => x.Data == __0); if (entry == null || entry.Borrowed) return;
                foreach (string key in entry.Keys) if (p.records.TryGetValue(key, out Record r)) { r.Deleted = true; p.dirty = true; }
            }
        }
        /// <summary>
        /// Flushes records whenever the game saves its map, keeping the two in step.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "SaveMapData")]
        private static class SavePatch { private static void Prefix() => Instance?.Save(); }

        /// <summary>
        /// Portal pins use the portal scale; others use the landmark scale, halved for double-size
        /// pins, so 1.0 on a double-size pin gives 0.5. The pin's checked state is then copied back
        /// into its records, so crossing off by hand persists.
        /// </summary>
        private void Style()
        {
            if (!enabledSetting.Value) { RestoreNativeSizes(); return; }
            StyleLandmarks();
            foreach (Pin pin in pins.Values)
            {
                float size = pin.Kind == "Portal" ? portalScale.Value : landmarkScale.Value / (pin.Data.m_doubleSize ? 2f : 1f);
                if (pin.Data.m_uiElement) pin.Data.m_uiElement.localScale = new Vector3(size, size, 1f);
                // LandmarkPolicy.Alpha gets whether the pin is a checked non-portal and the
                // configured visited opacity.
                float opacity = LandmarkPolicy.Alpha(pin.Data.m_checked && pin.Kind != "Portal", visitedOpacity.Value);
                if (pin.Data.m_iconElement) { Color c = pin.Data.m_iconElement.color; c.a = opacity; pin.Data.m_iconElement.color = c; }
                TMP_Text text = pin.Data.m_NamePinData?.PinNameText;
                if (text) { text.transform.localScale = Vector3.one; Color c = text.color; c.a = opacity; text.color = c; }
                foreach (string key in pin.Keys) if (records.TryGetValue(key, out Record r) && r.Visited != pin.Data.m_checked) { r.Visited = pin.Data.m_checked; dirty = true; }
            }
        }

        // Boss, vendor and More World Locations POIs are shown as vanilla map pins.
        // Scale those rendered pins directly; each Minimap pin keeps its original artwork.
        private void StyleLandmarks()
        {
            if (!map) return;
            // Every two seconds it rebuilds the set of native location pins whose position has a
            // non-empty icon class, plus pins from an optional type found by name through
            // reflection.
            if (Time.unscaledTime >= nextLandmarkCheck)
            {
                nextLandmarkCheck = Time.unscaledTime + 2f; vendorPins.Clear();
                Dictionary<Vector3, string> spawned = new Dictionary<Vector3, string>();
                if (ZoneSystem.instance) ZoneSystem.instance.GetLocationIcons(spawned);
                if (LocationPins?.GetValue(map) is Dictionary<Vector3, Minimap.PinData> native)
                    foreach (var location in native) if (spawned.TryGetValue(location.Key, out string iconClass) && !string.IsNullOrEmpty(iconClass)) vendorPins.Add(location.Value);
                Type port = AccessTools.TypeByName("More_World_Locations_AIO.PortMap");
                if (port != null && AccessTools.Field(port, "s_entries")?.GetValue(null) is IEnumerable entries)
                    foreach (object entry in entries) if (entry != null && AccessTools.Field(entry.GetType(), "Pin")?.GetValue(entry) is Minimap.PinData data) vendorPins.Add(data);
                // Drops remembered transforms that Unity has since destroyed.
                foreach (Transform transform in nativeScales.Keys.Where(t => !t).ToArray()) nativeScales.Remove(transform);
            }
            List<Minimap.PinData> gamePins = GamePins.GetValue(map) as List<Minimap.PinData>; if (gamePins == null) return;
            foreach (Minimap.PinData pin in gamePins)
            {
                // Only boss pins and the collected pins are resized, and pins with a world size
                // are left alone.
                if (pin.m_type != Minimap.PinType.Boss && !vendorPins.Contains(pin)) continue;
                if (!pin.m_uiElement || pin.m_worldSize > 0) continue;
                Transform transform = pin.m_uiElement;
                // The first scale seen is kept, so repeated passes do not overwrite the original.
                if (!nativeScales.ContainsKey(transform)) nativeScales.Add(transform, transform.localScale);
                float size = landmarkScale.Value / (pin.m_doubleSize ? 2f : 1f);
                transform.localScale = new Vector3(size, size, 1f);
            }
        }
        private void RestoreNativeSizes()
        {
            // Destroyed transforms are skipped before the table is cleared.
            foreach (KeyValuePair<Transform, Vector3> scale in nativeScales) if (scale.Key) scale.Key.localScale = scale.Value;
            nativeScales.Clear();
        }
        /// <summary>
        /// Ends the session, which saves and restores pins, then removes the patches, and clears
        /// Instance only if it still points here.
        /// </summary>
        private void OnDestroy() { EndSession(); harmony?.UnpatchSelf(); if (Instance == this) Instance = null; }
    }
}
