/*
 * Holds the identity a pack acts for as plain settable properties, with a constructor that fills
 * every one of them.
 */
using System.Collections.Generic;

namespace PriroTia.Common
{
    /// <summary>
    /// The viewer or streamer a pack acts for.
    /// </summary>
    public class UserRecord
    {
        public string ID { get; set; }
        public string Profile { get; set; }
        public string OriginID { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        /// <summary>
        /// The list passed in is stored by reference, so later changes to it show here too.
        /// </summary>
        public List<string> Roles { get; set; }

        public UserRecord(string id, string profile, string originID, string name, string image, List<string> roles)
        {
            ID = id;
            Profile = profile;
            OriginID = originID;
            Name = name;
            Image = image;
            Roles = roles;
        }
    }
}
