using System.Collections.Generic;

namespace SolreTec.QuietMap
{
    /// <summary>
    /// One marker of the save. User and Id are the game object's ZDOID, with Id 0 where none is known.
    /// </summary>
    public sealed class Record
    {
        public string Key, Kind, Name, Prefab; public float X, Y, Z; public long User; public uint Id;
        public bool Available, Visited, Deleted; public string CompletionReason;
    }
    /// <summary>
    /// The save file's content. The loader refuses any version but 1.
    /// </summary>
    public sealed class SaveData { public int Version = 1; public List<Record> Records = new List<Record>(); }
}
