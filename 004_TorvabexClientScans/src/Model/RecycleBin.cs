/*
 * Tallies recycle bin contents: each item records a file's name, byte size and last write time,
 * and the info object keeps a running count and total size next to the list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Torvabex.Client.Scans.Model
{
    [Serializable]
    public class RecycleBinItem
    {
        public RecycleBinItem() { }
        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the file no longer exists.
        /// </summary>
        public RecycleBinItem( FileInfo item )
        {
            Name = item.Name;
            Size = item.Length;
            ModifyDate = item.LastWriteTime;
        }

        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime ModifyDate { get; set; }
    }

    [Serializable]
    public class RecycleBinInfo
    {
        public RecycleBinInfo()
        {
            Files = new List<RecycleBinItem>();
        }

        public int FileCount { get; set; }
        public long FileSize { get; set; }
        public List<RecycleBinItem> Files { get; set; }

        /// <summary>
        /// The totals match Files only when items go through AddItem and Clear, and direct edits to
        /// Files skip them. Example: items of 100 and 250 bytes give FileCount 2 and FileSize 350.
        /// </summary>
        public void AddItem( RecycleBinItem item )
        {
            FileCount++;
            FileSize += item.Size;
            Files.Add( item );
        }

        public void Clear()
        {
            FileCount = 0;
            FileSize = 0;
            Files.Clear();
        }
    }

}
