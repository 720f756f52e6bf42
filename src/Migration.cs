using System.Globalization;

namespace SolreTec.QuietMap
{
    public static class Migration
    {
        /// <summary>
        /// One line of the former tracker's file to a record, or null. A line holds 11 tab-separated fields: type,
        /// biome, x, y, z, count, flags (D deleted, C crossed off, E emptied), world time, label, icon and an empty one.
        /// Only portals and recognised dungeons and landmarks are kept.
        /// </summary>
        public static Record Read(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) return null;
            string[] f = line.Split('\t'); if (f.Length < 11) return null;
            const NumberStyles any = NumberStyles.Float; CultureInfo inv = CultureInfo.InvariantCulture;
            if (!int.TryParse(f[1], any, inv, out _) || !float.TryParse(f[2], any, inv, out float x) || !float.TryParse(f[3], any, inv, out float y) ||
                !float.TryParse(f[4], any, inv, out float z) || !int.TryParse(f[5], any, inv, out _) || !double.TryParse(f[7], any, inv, out _)) return null;
            Record r = new Record { Key = "legacy:" + f[0] + ":" + f[2] + ":" + f[4], X = x, Y = y, Z = z, Available = true,
                Deleted = f[6].Contains('D'), Visited = f[6].Contains('C'), CompletionReason = f[6].Contains('E') ? "emptied" : null };
            if (f[0] == "portal") { r.Kind = "Portal"; r.Prefab = "portal"; r.Name = string.IsNullOrWhiteSpace(f[8]) ? "Portal" : f[8]; return r; }
            if (!f[0].StartsWith("place:")) return null;
            r.Prefab = f[0].Substring("place:".Length);
            if (Policy.IsDungeonName(r.Prefab)) r.Kind = "Dungeon";
            else if ((r.Name = LandmarkPolicy.OutdoorName(r.Prefab)) != null) r.Kind = "Landmark";
            else return null;
            return r;
        }
    }
}
