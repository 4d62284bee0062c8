using System;
using System.Collections.Generic;

namespace Welnolin.LanbeNo.DataObjects.Classes {
	#region ContactDataObject

	/// <summary>
	/// Represents a personal, outside contact.
	/// </summary>
	public class ContactDataObject : EndpointDataObject {

		#region Public constants

		public const string NAME = "contact";

		#endregion
		#region Public properties (basic)

		/// <summary>
		/// Gets or sets the contact's given name.
		/// </summary>
		public string GivenName {
			get {
				return GetStringSafe("givenName");
			}
			set {
				SetAttributeString("givenName", value, DataAttributeType.String);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="GivenName"/> has a value.
		/// </summary>
		public bool HaveGivenName {
			get {
				return !string.IsNullOrEmpty(GivenName);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="Location"/> has a value.
		/// </summary>
		public bool HaveLocation {
			get {
				return !string.IsNullOrEmpty(Location);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="MailAddress"/> has a value.
		/// </summary>
		public bool HaveMailAddress {
			get {
				return !string.IsNullOrEmpty(MailAddress);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="Mobile"/> has a value.
		/// </summary>
		public bool HaveMobile {
			get {
				return !string.IsNullOrEmpty(Mobile);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="Surname"/> has a value.
		/// </summary>
		public bool HaveSurname {
			get {
				return !string.IsNullOrEmpty(Surname);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="Organization"/> has a value.
		/// </summary>
		public bool HaveOrganization {
			get {
				return !string.IsNullOrEmpty(Organization);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="OrganizationalUnit"/> has a value.
		/// </summary>
		public bool HaveOrganizationalUnit {
			get {
				return !string.IsNullOrEmpty(OrganizationalUnit);
			}
		}

		/// <summary>
		/// Specifies whether <see cref="Title"/> has a value.
		/// </summary>
		public bool HaveTitle {
			get {
				return !string.IsNullOrEmpty(Title);
			}
		}

		/// <summary>
		/// Gets or sets the contact's location.
		/// </summary>
		public string Location {
			get {
				// Attribute keys here are short names ("l", "sn", "o", "ou") unlike the property
				// names. They must match the cases in OnAttributeChanged.
				return GetStringSafe("l");
			}
			set {
				SetAttributeString("l", value, DataAttributeType.String);
			}
		}

		/// <summary>
		/// Gets or sets the contact's e-mail address.
		/// </summary>
		public string MailAddress {
			get {
				return GetStringSafe("mail");
			}
			set {
				SetAttributeString("mail", value, DataAttributeType.String);
			}
		}

		/// <summary>
		/// Gets or sets the contact's mobile phone number, in international notation.
		/// </summary>
		public string Mobile {
			get {
				return GetStringSafe("mobile");
			}
			set {
				SetAttributeString("mobile", value, DataAttributeType.String);
			}
		}

		/// <summary>
		/// Gets or sets the contact's surname (last name).
		/// </summary>
		public string Surname {
			get {
				return GetStringSafe("sn");
			}
			set {
				SetAttributeString("sn", value, DataAttributeType.String);
			}
		}

		#endregion
		#region Public properties (organization)

		/// <summary>
		/// Gets or sets the organization.
		/// </summary>
		public string Organization {
			get {
				return GetStringSafe("o");
			}
			set {
				SetAttributeString("o", value, DataAttributeType.String);
			}
		}

		/// <summary>
		/// Gets or sets the contact's organizational unit.
		/// </summary>
		public string OrganizationalUnit {
			get {
				return GetStringSafe("ou");
			}
			set {
				SetAttributeString("ou", value, DataAttributeType.String);
			}
		}

		/// <summary>
		/// Gets or sets the contact's title.
		/// </summary>
		public string Title {
			get {
				return GetStringSafe("title");
			}
			set {
				SetAttributeString("title", value, DataAttributeType.String);
			}
		}

		#endregion
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ContactDataObject"/>.
		/// </summary>
		protected ContactDataObject(WPContext cx, DataObjectContext _cx, string @class)
			: base(cx, _cx, @class)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="ContactDataObject"/>.
		/// </summary>
		protected ContactDataObject(WPContext cx, DataObjectContext _cx, string @class, string id, IReadOnlyList<DataAttribute> attributes)
			: base(cx, _cx, @class, id, attributes)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="ContactDataObject"/>.
		/// </summary>
		internal ContactDataObject(WPContext cx, DataObjectContext _cx)
			: base(cx, _cx, NAME)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="ContactDataObject"/>.
		/// </summary>
		internal ContactDataObject(WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes)
			: base(cx, _cx, NAME, id, attributes)
		{}

		#endregion
		#region Protected virtual methods

		/// <summary>
		/// Raises the <see cref="AttributeChanged"/> event.
		/// </summary>
		/// <param name="name">Name of the attribute that changed.</param>
		protected override void OnAttributeChanged(string name) {
			// Each known attribute raises only its own property change and is not forwarded to the
			// base. Unknown names go to the base, so a key added here stops reaching it.
			switch (name) {
				case "givenName":
					InvokePropertyChanged("GivenName");
					break;
				case "l":
					InvokePropertyChanged("Location");
					break;
				case "mail":
					InvokePropertyChanged("MailAddress");
					break;
				case "mobile":
					InvokePropertyChanged("Mobile");
					break;
				case "sn":
					InvokePropertyChanged("Surname");
					break;
				case "o":
					InvokePropertyChanged("Organization");
					break;
				case "ou":
					InvokePropertyChanged("OrganizationalUnit");
					break;
				case "title":
					InvokePropertyChanged("Title");
					break;
				default:
					base.OnAttributeChanged(name);
					return;
			}
		}
		#endregion

	}
	#endregion
	#region BuddyDataObject

	/// <summary>
	/// Represents a contact that is also a registered user.
	/// </summary>
	public class BuddyDataObject : UserDataObject {

		#region Public constants

		/// <summary>
		/// Hides UserDataObject.NAME. A buddy has the class name "buddy" but keeps its user
		/// reference under the attribute named by UserDataObject.NAME.
		/// </summary>
		public new const string NAME = "buddy";

		#endregion
		#region Public properties (user)

		/// <summary>
		/// Gets the <see cref="UserDataObject"/> reference.
		/// </summary>
		public DataObjectReference User {
			get {
				// The reference attribute key is the user class name itself, not "buddy".
				return this.GetDataObjectReferenceSafe(UserDataObject.NAME);
			}
			set {
				this.SetDataObjectReference(UserDataObject.NAME, value, false);
			}
		}
		#endregion
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="BuddyDataObject"/>.
		/// </summary>
		internal BuddyDataObject(WPContext cx, DataObjectContext _cx)
			: base(cx, _cx, NAME)
		{}

		/// <summary>
		/// Initializes a new instance of the <see cref="BuddyDataObject"/>.
		/// </summary>
		internal BuddyDataObject(WPContext cx, DataObjectContext _cx, string id, IReadOnlyList<DataAttribute> attributes)
			: base(cx, _cx, NAME, id, attributes)
		{}

		#endregion
		#region Public methods

		/// <summary>
		/// Converts the buddy DataObject to a user DataObject.
		/// </summary>
		public UserDataObject AsUser() {
			// Builds a new UserDataObject from the referenced user's id and this buddy's own
			// attributes. If User is null, dereferencing its ObjectId throws.
			return new UserDataObject(this.Context, this.DataObjectContext, this.User.ObjectId, GetAttributes());
		}
		#endregion

	}
	#endregion
}
