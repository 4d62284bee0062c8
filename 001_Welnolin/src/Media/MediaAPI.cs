using Welnolin.Collections;

namespace Welnolin.Media
{
    /// <summary>
    /// Represents a media implementation.
    /// </summary>
    public struct MediaAPI
    {
        internal MediaAPI(string name, string displayName, bool enabled)
        {
            // Both names must be non-null and non-empty; the check runs before any field is
            // assigned.
            Constraints.NotNullOrEmpty(name, nameof(name));
            Constraints.NotNullOrEmpty(displayName, nameof(displayName));

            Name = name;
            DisplayName = displayName;
            Enabled = enabled;
        }

        /// <summary>
        /// Returns the textual representation of the media API instance.
        /// </summary>
        /// <returns>
        /// The textual representation of the media API instance.
        /// </returns>
        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Gets the display name of the media API.
        /// </summary>
        public readonly string DisplayName;

        /// <summary>
        /// Gets a value indicating whether the media API is available.
        /// </summary>
        public readonly bool Enabled;

        /// <summary>
        /// Gets the textual representation of the media API.
        /// </summary>
        public readonly string Name;
    }
}
