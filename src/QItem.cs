/*
 * Holds one entry's id, original path, reason, date and size; Name is derived from the path.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LaptopCleaner
{
    internal class QItem
    {
        public string Id, OriginalPath, Reason;
        public DateTime Date;
        public long Size;
        public string Name { get { return Path.GetFileName(OriginalPath); } }
    }
}
