/*
 * Annotation data: an Annotation names the avatar, pose, size, colorway, file and color id it
 * applies to and holds a list of Entry notes, each with text, a position and its author.
 */
using System.Collections.Generic;

namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class Entry
    {
        public int id { get; set; }
        public string text { get; set; }
        public double posX { get; set; }
        public double posY { get; set; }
        public string userID { get; set; }
        public string userName { get; set; }
        public string userImagePath { get; set; }
        /// <summary>
        /// Stored as a 32-bit int, so values above 2147483647 do not fit.
        /// </summary>
        public int timestamp { get; set; }
    }

    public class Annotation
    {
        public string avatarType { get; set; }
        public string avatar { get; set; }
        public string pose { get; set; }
        public string size { get; set; }
        public string colorway { get; set; }
        public string file { get; set; }
        public int colorId { get; set; }
        public int id { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public IList<Entry> entries { get; set; }
    }
}
