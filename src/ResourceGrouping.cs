using System.Collections.Generic;
using System.Linq;

namespace SolreTec.QuietMap
{
    public static class ResourceGrouping
    {
        /// <summary>
        /// Records taken in Key order join the first group of the same Kind and Name whose first record lies within
        /// 5 units (25 = 5²), else start a group under their own Key, so keys stay the same from tick to tick.
        /// </summary>
        public static Dictionary<string, List<Record>> Build(IEnumerable<Record> records)
        {
            Dictionary<string, List<Record>> groups = new Dictionary<string, List<Record>>();
            foreach (Record r in records.OrderBy(r => r.Key, System.StringComparer.Ordinal))
            {
                List<Record> group = groups.Values.FirstOrDefault(g => g[0].Kind == r.Kind && g[0].Name == r.Name &&
                    (g[0].X - r.X) * (g[0].X - r.X) + (g[0].Y - r.Y) * (g[0].Y - r.Y) + (g[0].Z - r.Z) * (g[0].Z - r.Z) < 25f);
                if (group != null) group.Add(r); else groups.Add(r.Key, new List<Record> { r });
            }
            return groups;
        }
    }
}
