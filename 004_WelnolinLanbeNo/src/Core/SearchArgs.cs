/*
 * Holds the parameters of a search and turns them into a DataSearchRequest, adding the caller's
 * point of view from the DataObjectContext and converting the excluded references to strings.
 */
namespace Welnolin.LanbeNo.Core
{
    using DataObjects;
    using Schema.Core;
    using System.Collections.Generic;

    /// <summary>
    /// Consntructs a search operation against multiple lanbeNo data objects.
    /// </summary>
    public sealed class SearchArgs
    {
        /// <summary>
        /// The text to search.
        /// </summary>
        public string Text;

        /// <summary>
        /// Search configuration.
        /// </summary>
        [WPToken.Module("Core", WPToken.CallVersion.v3_5)]
        public IReadOnlyList<string> Classes;

        public bool ExactPhoneNumberMatch;

        public IReadOnlyList<DataObjectReference> ExcludeDataObjects;

        public int MaxRows;

        public int Offset;

        public string PhoneNumber;

        /// <summary>
        /// Classes and ExcludeDataObjects are left out of this text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Text={0} PhoneNumber={1} MaxRows={2} Offset={3} ExactPhoneNumberMatch={4}",
                this.Text, this.PhoneNumber, this.MaxRows, this.Offset, this.ExactPhoneNumberMatch);
        }

        internal DataSearchRequest CreateRequest(DataObjectContext cx)
        {
            // Warning 618, the obsolete-member warning, is suppressed only around the
            // Utility2.GetArray call.
            return new DataSearchRequest()
            {
                ExactPhoneNumberMatch = this.ExactPhoneNumberMatch,
                ExcludeDataObjects = this.GetExcludeDataObjectsArray(),
                Offset = this.Offset,
                MaxRows = this.MaxRows,
                PhoneNumber = this.PhoneNumber,
                Text = this.Text,
                PointOfView = cx.PointOfViewString,
#pragma warning disable 618
                Classes = Utility2.GetArray(this.Classes),
#pragma warning restore 618
            };
        }

        /// <summary>
        /// Returns null when the list is null or empty. Otherwise the array has the list's length,
        /// each reference becomes its ToString text, and a null reference leaves a null slot at its
        /// index, so [refA, null] yields [text of refA, null].
        /// </summary>
        internal string[] GetExcludeDataObjectsArray()
        {
            string[] exclude = null;
            if (this.ExcludeDataObjects != null && this.ExcludeDataObjects.Count > 0)
            {
                exclude = new string[this.ExcludeDataObjects.Count];
                for (int index = 0, count = exclude.Length; index < count; index++)
                {
                    var dor = this.ExcludeDataObjects[index];
                    if (dor != null)
                    {
                        exclude[index] = dor.ToString();
                    }
                }
            }

            return exclude;
        }
    }

}
