using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// The items a content search found, by kind; a kind with nothing found may be null.
    /// </summary>
    public class ContentSearchResult
    {
        /// <summary>
        /// Set when the search text itself is a dialable number.
        /// </summary>
        public DialTarget DialableTarget { get; set; }

        public IList<IShortcode> Shortcodes { get; set; }

        public IList<IBuddy> Buddies { get; set; }

        public IList<IGroup> Groups { get; set; }

        public IList<IUser> Users { get; set; }

        public IList<ILanbeNoContact> Contacts { get; set; }

        public IList<ITelephonyGroupSnapshot> TelephonyGroups { get; set; }
    }
}
