/*
 * Indexes content files on disk by year so items can be found by ID or keyword. The static
 * ContentFileAccessLayer lazily builds a dictionary of per-year directory objects from the numeric
 * subdirectory names under the content root. Each per-year object scans its own directory on first
 * Contents access and keeps the parsed entries sorted by descending ItemID. ContentEntry pairs the
 * ID and keyword taken from a file name and builds its Item only when asked. ClearCache drops the
 * dictionary, and with it every per-year cache, so the next access rescans the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MagSiteLib
{
    /// <summary>
    /// One content file's identity, parsed from its file name; Item builds a new Item object on
    /// every read instead of caching one.
    /// </summary>
    public class ContentEntry
    {
        public readonly ItemID ID;
        public readonly FullKeyword Keyword;
        public Item Item
        {
            get
            {
                string filename = FileLayout.GetContentFileName(ID, Keyword);
                // The file may have been removed since the directory was scanned, so a missing
                // file yields DummyItem rather than an exception from the Item constructor.
                if (!File.Exists(filename))
                {
                    return Item.DummyItem;
                }
                return new Item(ID, Keyword);
            }
        }

        public ContentEntry(ItemID id, FullKeyword kw)
        {
            ID = id;
            Keyword = kw;
        }
    }

    public class ContentFileAccessLayerPerDirectory
    {
        public readonly int Year;
        /// <summary>
        /// Null until Contents is first read; the scan result is then kept for the lifetime of this
        /// object and is discarded only when ContentFileAccessLayer.ClearCache drops the owning
        /// dictionary.
        /// </summary>
        private ContentEntry[] contents;
        public ContentEntry[] Contents
        {
            get
            {
                if (contents == null)
                {
                    List<ContentEntry> entries = new List<ContentEntry>();
                    // The mask's fourteen single-character wildcards, followed by an underscore,
                    // fix the split below: characters 0 to 13 form the ID and everything after
                    // index 14 is the encoded keyword.
                    string[] paths = Directory.GetFiles(
                        FileLayout.GetNewContentDirectory(Year),
                        "??????????????_*.xmlcol");
                    foreach (var path in paths)
                    {
                        string filename = System.IO.Path.GetFileNameWithoutExtension(path);
                        ItemID id = new ItemID(filename.Substring(0, 14));
                        // For a file named with a fourteen-character ID, then "_kw.xmlcol", the
                        // extension is already removed, so Substring(15) yields "kw".
                        FullKeyword keyword = new FullKeyword(filename.Substring(15));
                        entries.Add(new ContentEntry(id, keyword));
                    }
                    // Descending ItemID order is what EnumerateContentEntries yields within a
                    // year, and it decides which entry FirstOrDefault returns when two files share
                    // an ID.
                    contents = entries.OrderByDescending(c => c.ID).ToArray();
                }
                return contents;
            }
        }

        public ContentFileAccessLayerPerDirectory(int year)
        {
            Year = year;
        }

        internal bool IsExist(ItemID itemID)
        {
            // Linear scan over the cached array, triggering the directory scan on first use.
            return Contents.Any(c => c.ID == itemID);
        }
    }

    public static class ContentFileAccessLayer
    {
        private static object mySyncObject = new object();
        /// <summary>
        /// Null means not built yet; the next Dirs read rebuilds it from the disk.
        /// </summary>
        private static Dictionary<int, ContentFileAccessLayerPerDirectory> dirs = null;

        public static Dictionary<int, ContentFileAccessLayerPerDirectory> Dirs
        {
            get
            {
                if (dirs == null)
                {
                    // Keeps only subdirectory names of at most four digits and keys them by their
                    // integer value, so "2" becomes key 2 and a name such as "draft" is ignored.
                    dirs = FileLayout.GetNewContentDirectorys().Select(c => Path.GetFileName(c)).Where(c => c.Length <= 4 && c.All(ch => ch >= '0' && ch <= '9')).Select(c => new ContentFileAccessLayerPerDirectory(int.Parse(c))).ToDictionary(c => c.Year);
                }
                return dirs;
            }
        }

        /// <summary>
        /// Chooses the per-year directory by the year of the item's date; an unknown year triggers
        /// a rescan before the second lookup.
        /// </summary>
        private static ContentFileAccessLayerPerDirectory getByItemId(ItemID id)
        {
            if (Dirs.ContainsKey(id.GetDateOnly().Year))
            {
                return Dirs[id.GetDateOnly().Year];
            }
            else
            {
                // GetNewContentDirectory creates the year directory if it does not exist, so the
                // rescan that follows will find it as a key.
                string name = FileLayout.GetNewContentDirectory(id.GetDateTime().Year);
                // Clearing drops every per-year cache as well, so all years are rescanned lazily
                // afterwards, not just the new one.
                ContentFileAccessLayer.ClearCache();
                return Dirs[id.GetDateOnly().Year];
            }
        }

        public static bool IsExist(ItemID itemID)
        {
            // NoItem is answered without touching the file system or the caches.
            if (itemID.IsNoItem())
            {
                return false;
            }
            return getByItemId(itemID).IsExist(itemID);
        }

        public static Item GetItem(ItemID itemID)
        {
            if (itemID.IsNoItem())
            {
                return Item.DummyItem;
            }

            // The first match in descending-ID order wins; when no file carries this ID, DummyItem
            // is returned, just as it is for NoItem.
            var ret = getByItemId(itemID).Contents.FirstOrDefault(c => c.ID == itemID);
            if (ret == null)
            {
                return Item.DummyItem;
            }
            return ret.Item;
        }

        public static FullKeyword GetFullKeywordFromItemId(ItemID itemID)
        {
            if (itemID.IsNoItem())
            {
                return FullKeyword.NoKeyword;
            }

            var ret = getByItemId(itemID).Contents.FirstOrDefault(c => c.ID == itemID);
            if (ret == null)
            {
                return FullKeyword.NoKeyword;
            }
            return ret.Keyword;
        }

        /// <summary>
        /// Lazy iterator that yields years from highest to lowest key, and within each year the
        /// cached descending-ID order, so entries come out newest key first.
        /// </summary>
        public static IEnumerable<ContentEntry> EnumerateContentEntries()
        {
            foreach (var year in Dirs.Keys.OrderByDescending(c => c))
            {
                var list = Dirs[year].Contents;
                foreach (var it in list)
                {
                    yield return it;
                }
            }
        }

        public static IEnumerable<ContentEntry> EnumerateContentEntries(FullKeyword Keyword)
        {
            return EnumerateContentEntries().Where(c => c.Keyword == Keyword);
        }

        /// <summary>
        /// Matches entries whose keyword equals the given one or is accepted by
        /// keyword.IsSubKeyword.
        /// </summary>
        public static IEnumerable<ContentEntry>
            EnumetateItemIDsIncludingSubKeywords(FullKeyword keyword)
        {
            return EnumerateContentEntries().Where(c =>
                keyword == c.Keyword ||
                keyword.IsSubKeyword(c.Keyword)
            );
        }

        /// <summary>
        /// Searches only the directory keyed 2, returning the first entry with this exact keyword,
        /// or NoItem when that directory or entry is absent.
        /// </summary>
        public static ItemID GetAboutKeywordID(FullKeyword keyword)
        {
            if (!Dirs.ContainsKey(2))
            {
                return ItemID.NoItem;
            }
            var ret = Dirs[2].Contents.FirstOrDefault(c => c.Keyword == keyword);
            if (ret == null)
            {
                return ItemID.NoItem;
            }
            return ret.ID;
        }

        /// <summary>
        /// Same lookup as GetAboutKeywordID, but in the directory keyed 3.
        /// </summary>
        public static ItemID GetCommonNotifyID(FullKeyword keyword)
        {
            if (!Dirs.ContainsKey(3))
            {
                return ItemID.NoItem;
            }
            var ret = Dirs[3].Contents.FirstOrDefault(c => c.Keyword == keyword);
            if (ret == null)
            {
                return ItemID.NoItem;
            }
            return ret.ID;
        }

        /// <summary>
        /// Resetting the field is all that is needed; the next Dirs read rebuilds every directory
        /// object.
        /// </summary>
        public static void ClearCache()
        {
            dirs = null;
        }
    }
}
