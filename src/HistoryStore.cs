/*
 * Keeps an in-memory list of ClipItems for the current room and mirrors each change to that room's
 * JSON file. Load switches room and reads the file; Add, Remove and ClearLocal write the whole
 * list back at once. Items returns a sorted copy of the list. The state is static, so one room is
 * open at a time and a Load replaces the previous room's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarriRo
{
    public class ClipItem
    {
        public long Id, Ts;
        public string Dev, Text, Hash;
    }

    /// <summary>The local history of one room at a time, one JSON file a room in Config.Dir().</summary>
    public static class HistoryStore
    {
        static string _room = "";
        static List<ClipItem> _items = new List<ClipItem>();

        static string FilePath() { return Path.Combine(Config.Dir(), "history-" + _room + ".json"); }

        public static void Load(string room)
        {
            _room = room;
            // The list is replaced before the existence check, so a room with no file starts empty
            // instead of keeping the previous room's items.
            _items = new List<ClipItem>();
            if (!File.Exists(FilePath())) return;
            try
            {
                // A malformed file is logged, and the items read before the failure are kept.
                foreach (var o in (List<object>)Json.Parse(File.ReadAllText(FilePath(), Encoding.UTF8)))
                {
                    var m = (Dictionary<string, object>)o;
                    _items.Add(new ClipItem { Id = Json.Num(m["id"]), Ts = Json.Num(m["ts"]), Dev = Json.Str(m["dev"]) ?? "", Text = Json.Str(m["text"]) ?? "", Hash = Json.Str(m["hash"]) ?? "" });
                }
            }
            catch (Exception e) { MainForm.Dbg("history: " + e.Message); }
        }

        static void Save()
        {
            var list = new List<object>();
            foreach (var it in _items)
                list.Add(new Dictionary<string, object> { { "id", it.Id }, { "ts", it.Ts }, { "dev", it.Dev }, { "text", it.Text }, { "hash", it.Hash } });
            File.WriteAllText(FilePath(), Json.Write(list), Encoding.UTF8);
        }

        /// <summary>False when an item with this Id is already held.</summary>
        public static bool Add(ClipItem item)
        {
            // Id is the key for duplicates: a second item with the same Id is dropped even when
            // its text differs, and nothing is written.
            if (_items.Exists(x => x.Id == item.Id)) return false;
            _items.Add(item);
            Save();
            return true;
        }

        /// <summary>Newest (highest Id) first.</summary>
        public static List<ClipItem> Items()
        {
            var l = new List<ClipItem>(_items);
            l.Sort((a, b) => b.Id.CompareTo(a.Id));
            return l;
        }

        public static long LastId()
        {
            long max = 0;
            // Starting at 0 makes an empty room yield 0; Ids at or below 0 never raise the result.
            foreach (var it in _items) if (it.Id > max) max = it.Id;
            return max;
        }

        public static void Remove(List<ClipItem> list)
        {
            // Matches by Id, so any ClipItem carrying a held Id removes the held item; null
            // entries in list are skipped.
            _items.RemoveAll(x => list.Exists(y => y != null && y.Id == x.Id));
            Save();
        }

        public static void ClearLocal() { _items.Clear(); Save(); }

        /// <summary>
        /// Unlike Load, this never reads the new room's file; it overwrites the file with an empty
        /// list.
        /// </summary>
        public static void ResetFor(string room) { _room = room; ClearLocal(); }
    }
}
