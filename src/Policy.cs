using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreTec.QuietMap
{
    public static class Policy
    {
        /// <summary>
        /// A deleted record never shows, a portal only while available, and a record inside an interior only while
        /// the player is inside one too.
        /// </summary>
        public static bool Show(string kind, bool available, bool deleted, bool recordInterior, bool playerInterior) =>
            !deleted && (kind != "Portal" || available) && (!recordInterior || playerInterior);
        /// <summary>
        /// An object counts as destroyed once it has been missed three scans in a row in a loaded zone.
        /// </summary>
        public static bool MissingMeansDestroyed(bool loaded, bool tracked, bool exists, int misses) => loaded && tracked && !exists && misses >= 3;
        /// <summary>
        /// A portal pin that the player deleted comes back when the player interacts with that portal.
        /// </summary>
        public static bool RestorePortal(Record record, bool interacted) => interacted && record.Kind == "Portal" && record.Deleted;
        private static readonly string[] DungeonPrefixes = { "sunkencrypt", "crypt", "trollcave", "mountaincave", "hildir_crypt", "hildir_cave", "hildir_plainsfortress", "morgenhole", "morkborg", "thehole", "the_hole", "bearcave" };
        /// <summary>
        /// The dungeon prefabs that Plugin.DungeonName names.
        /// </summary>
        public static bool IsDungeonName(string name)
        {
            if (name == null) return false; string p = name.ToLowerInvariant();
            return DungeonPrefixes.Any(p.StartsWith) || p.Contains("dvergrtownentrance") || p.Contains("morkhalla");
        }
    }
    public static class LandmarkPolicy
    {
        /// <summary>
        /// Other kinds, such as the resources that an older save may hold, are dropped on load.
        /// </summary>
        public static bool KeepRecord(string kind) => kind == "Portal" || kind == "Dungeon" || kind == "Landmark";
        /// <summary>
        /// The player's pin name, trimmed, equals the label or the prefab. An empty name matches nothing.
        /// </summary>
        public static bool MatchingSavedPin(string pinName, string label, string prefab)
        {
            string name = (pinName ?? "").Trim();
            return name.Length > 0 && (string.Equals(name, label, StringComparison.OrdinalIgnoreCase) || string.Equals(name, prefab, StringComparison.OrdinalIgnoreCase));
        }
        public static float Alpha(bool dimmed, float opacity) => dimmed ? opacity : 1f;
        /// <summary>
        /// A few More World Locations POIs by location prefab. Service marks a port.
        /// </summary>
        public static readonly Dictionary<string, (string Name, bool Service)> Aio = new Dictionary<string, (string Name, bool Service)>(StringComparer.OrdinalIgnoreCase)
        {
            ["MWL_Port1"] = ("Port", true), ["MWL_Port2"] = ("Port", true),
            ["MWL_AbandonedHouse1"] = ("Abandoned House", false), ["MWL_RuinedTower1"] = ("Ruined Tower", false), ["MWL_StoneCircle1"] = ("Stone Circle", false),
        };
        /// <summary>
        /// Outdoor landmarks by prefab prefix. Service marks the traders and boss altars.
        /// </summary>
        private static readonly (string Prefix, string Name, bool Service)[] Outdoor =
        {
            ("Vendor_BlackForest", "Haldor", true), ("Hildir_camp", "Hildir", true), ("BogWitch_Camp", "Bog Witch", true),
            ("Eikthyrnir", "Eikthyr", true), ("GDKing", "The Elder", true), ("Bonemass", "Bonemass", true), ("Dragonqueen", "Moder", true),
            ("GoblinKing", "Yagluth", true), ("Mistlands_DvergrBossEntrance", "The Queen", true), ("FaderLocation", "Fader", true),
            ("StartTemple", "Sacrificial Stones", false),
        };
        private static (string Prefix, string Name, bool Service) FindOutdoor(string name) =>
            name == null ? default : Outdoor.FirstOrDefault(o => name.StartsWith(o.Prefix, StringComparison.OrdinalIgnoreCase));
        public static string OutdoorName(string name) => FindOutdoor(name).Name;
        /// <summary>
        /// Traders, boss altars and ports, which are never crossed off.
        /// </summary>
        public static bool IsService(string prefab) => prefab != null && (FindOutdoor(prefab).Service || Aio.TryGetValue(prefab, out var poi) && poi.Service);
        public static float EnterRadius(float exteriorRadius) => Math.Max(exteriorRadius, 5f);
        /// <summary>
        /// A location with an interior is entered from inside it, nearby; one without when the player is outside,
        /// within enterRadius horizontally (sqrDistance is squared) and no farther than enterRadius above or below.
        /// </summary>
        public static bool Entered(bool hasInterior, bool inside, bool nearby, float sqrDistance, float enterRadius, float heightAbove) =>
            hasInterior ? inside && nearby : !inside && sqrDistance <= enterRadius * enterRadius && Math.Abs(heightAbove) <= enterRadius;
    }
}
