/*
 * Holds one remembered call transfer target: a destination number, a display name, an object
 * reference and a creation time. XML serialization writes only Destination and Created; ObjectId,
 * Name and the Have* flags are ignored. Each Have* property reports whether its string has any
 * non-whitespace characters. Equality rests only on Destination, compared case-insensitively under
 * the invariant culture, so two entries with the same number but different names or times count as
 * equal.
 */
namespace LanbeNo.Ui.Services
{
    using System;
    using System.Xml.Serialization;

    using LanbeNo.Ui.Infrastructure;

    // This class represents one call transfer history 
    [XmlRoot(@"Items")]
    [XmlType(TypeName = @"LanbeNoCallTransferHistoryItem")]
    public class CallTransferHistoryItem : ICallTransferHistoryItem, IEquatable<CallTransferHistoryItem>, IEquatable<ICallTransferHistoryItem>
    {
        #region Constructors (2) 

        /// <summary>
        /// Starts every string empty rather than null so the Have* flags read false on a fresh
        /// instance; XmlSerializer also uses this constructor before it sets Destination and
        /// Created from the XML.
        /// </summary>
        public CallTransferHistoryItem()
        {
            this._objectId = "";
            this._destination = "";
            this._name = "";
            this._created = DateTime.Now;
        }

        public CallTransferHistoryItem(string destination, string name, string dataObjectReference, DateTime? created = null)
        {
            this._destination = destination;
            this._name = name;
            this._objectId = dataObjectReference;
            // A null created falls back to the current local time, so callers only pass a value
            // when restoring an older entry.
            this._created = created ?? DateTime.Now;
        }

        #endregion Constructors 

        /// <summary>
        /// For internal use of the UI
        /// UI: data
        /// </summary>
        [XmlIgnore]
        public string ObjectId
        {
            get
            {
                return this._objectId;
            }
            set
            {
                this._objectId = value;
            }
        }

        /// <summary>
        /// For internal use of the UI
        /// UI: data
        /// </summary>
        [XmlIgnore]
        public bool HaveObjectId
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this._objectId);
            }
        }

        /// <summary>
        /// UI: Destination (Phone number)
        /// </summary>
        [XmlElement(@"Destination")]
        public string Destination
        {
            get
            {
                return this._destination;
            }
            set
            {
                this._destination = value;
            }
        }

        /// <summary>
        /// For internal use of the UI
        /// UI: data
        /// </summary>
        [XmlIgnore]
        public bool HaveDestination
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.Destination);
            }
        }

        /// <summary>
        /// UI: Name of the destination
        /// </summary>
        [XmlIgnore]
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
            }
        }

        /// <summary>
        /// For internal use of the UI
        /// UI: data
        /// </summary>
        [XmlIgnore]
        public bool HaveName
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.Name);
            }
        }

        /// <summary>
        /// Time regisration
        /// UI: data
        /// </summary>
        [XmlElement(@"Created")]
        public DateTime Created
        {
            get
            {
                return this._created;
            }
            set
            {
                this._created = value;
            }
        }

        // IEquetable implementation
        public bool Equals(ICallTransferHistoryItem other)
        {
            // A null other gives a null argument, which string.Equals treats as unequal, so the
            // result is false. For example, destinations "Ab12" and "ab12" compare equal.
            return (this._destination).Equals(other?.Destination, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Routes through the interface overload so the typed, interface and object forms of Equals
        /// all give the same answer.
        /// </summary>
        public bool Equals(CallTransferHistoryItem other)
        {
            return this.Equals(other as ICallTransferHistoryItem);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as ICallTransferHistoryItem);
        }

        public override int GetHashCode()
        {
            // A null or whitespace-only destination always hashes to 0; any other destination uses
            // the string's own hash code.
            return (
                this.Destination == null ||
                string.IsNullOrWhiteSpace(this.Destination) == true)
                ? 0 : this.Destination.GetHashCode();
        }

        #region Private Members

        private string _objectId;
        /// <summary>
        /// This is the only field read by Equals and GetHashCode.
        /// </summary>
        private string _destination;
        private string _name;
        private DateTime _created;

        #endregion Members


    }
}
