/*
 * Describes one headset by name, path and type, and compares headsets by the values of those three
 * strings.
 */
using System;

namespace LanbeNo.Ui.Sennheiser.Definitions
{
    public class HeadsetInformation
        :
            IEquatable<HeadsetInformation>
    {
        public HeadsetInformation()
        {

        }

        public HeadsetInformation(string name, string path, string type)
        {
            Name = name;
            Path = path;
            Type = type;
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Returns false for a null argument. Otherwise all three strings must match, ignoring case
        /// under the invariant culture, so the paths "ABC" and "abc" count as equal. Two null Names
        /// also match.
        /// </summary>
        public bool Equals(HeadsetInformation other)
        {
            return other != null &&
                string.Equals(Path, other.Path, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(Type, other.Type, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
