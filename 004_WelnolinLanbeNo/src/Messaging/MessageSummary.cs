using System.Text.RegularExpressions;


namespace Welnolin.LanbeNo.Messaging {
	/// <summary>
	/// <para>Provides summary information for a particular message class.</para>
	/// </summary>
	public sealed class MessageSummary : Component {
		private readonly string m_class;
		private int m_newMessageCount;
		private int m_newUrgentMessageCount;
		private int m_oldMessageCount;
		private int m_oldUrgentMessageCount;

		/// <summary>
		/// <para>The message's classification.</para>
		/// </summary>
		public string MessageClass {
			get { return m_class; }
		}

		/// <summary>
		/// <para>The count of new message elements.</para>
		/// </summary>
		public int NewMessageCount {
			get { return m_newMessageCount; }
			// Change notification is raised through SetPropertyEquatableStruct, which also drives
			// the derived total in InvokePropertyChanged.
			internal set { this.SetPropertyEquatableStruct(ref m_newMessageCount, value, "NewMessageCount"); }
		}

		/// <summary>
		/// <para>The total count of new message elements.</para>
		/// </summary>
		public int NewTotalMessageCount { get { return (m_newMessageCount + m_newUrgentMessageCount); } }

		/// <summary>
		/// <para>The count of urgent new message elements.</para>
		/// </summary>
		public int NewUrgentMessageCount {
			get { return m_newUrgentMessageCount; }
			internal set { this.SetPropertyEquatableStruct(ref m_newUrgentMessageCount, value, "NewUrgentMessageCount"); }
		}

		/// <summary>
		/// <para>The count of old message elements.</para>
		/// </summary>
		public int OldMessageCount {
			get { return m_oldMessageCount; }
			internal set { this.SetPropertyEquatableStruct(ref m_oldMessageCount, value, "OldMessageCount"); }
		}

		/// <summary>
		/// <para>The total count of old message elements.</para>
		/// </summary>
		public int OldTotalMessageCount { get { return (m_oldMessageCount + m_oldUrgentMessageCount); } }

		/// <summary>
		/// <para>The count of urgent old message elements.</para>
		/// </summary>
		public int OldUrgentMessageCount {
			get { return m_oldUrgentMessageCount; }
			internal set { this.SetPropertyEquatableStruct(ref m_oldUrgentMessageCount, value, "OldUrgentMessageCount"); }
		}

		/// <summary>
		/// The class name is required; null or empty throws.
		/// </summary>
		internal MessageSummary(string @class) {
			Constraints.NotNullOrEmpty(@class, "class");

			m_class = @class;
		}

		/// <summary>
		/// <para>Returns a string that represents the current object.</para>
		/// </summary>
		public override string ToString() {
			// Keep this layout "new/old (newUrgent/oldUrgent)" in step with the pattern used by
			// Update.
			return (
				(m_newMessageCount.ToString()) + "/" + (m_oldMessageCount.ToString())
				+ " (" + (m_newUrgentMessageCount.ToString()) + "/" + (m_oldUrgentMessageCount.ToString()) + ")"
			);
		}

		internal void Clear() {
			NewMessageCount = 0;
			NewUrgentMessageCount = 0;
			OldMessageCount = 0;
			OldUrgentMessageCount = 0;
		}

		internal void Update(string value) {
			if (!string.IsNullOrEmpty(value)) {
				var match = ms_Regex.Match(value);
				if (match.Success) {
					// Groups 1 and 2 are the plain new and old counts and groups 3 and 4 the
					// urgent ones, matching the layout ToString writes, e.g. "3/1 (2/0)". A digit
					// run too long for an int makes int.Parse throw.
					NewMessageCount = int.Parse(match.Groups[1].Value);
					OldMessageCount = int.Parse(match.Groups[2].Value);
					NewUrgentMessageCount = int.Parse(match.Groups[3].Value);
					OldUrgentMessageCount = int.Parse(match.Groups[4].Value);
					return;
				}
			}
			// A null, empty or non-matching value resets all four counts to zero, not leaving the
			// previous ones.
			Clear();
		}

		//==========

		/// <summary>
		/// <para>Invokes the <see cref="Component.PropertyChanged"/> event and notifies registered handlers of value of a property has changed.</para>
		/// </summary>
		/// <param name="propertyName">The name of the property that changed.</param>
		protected override void InvokePropertyChanged(string propertyName) {
			base.InvokePropertyChanged(propertyName);

			// The total properties have no setter of their own, so their change is raised here
			// whenever one of their two parts changes.
			if (propertyName == "NewMessageCount" || propertyName == "NewUrgentMessageCount") {
				base.InvokePropertyChanged("NewTotalMessageCount");
			}
			else if (propertyName == "OldMessageCount" || propertyName == "OldUrgentMessageCount") {
				base.InvokePropertyChanged("OldTotalMessageCount");
			}
		}

		//==========

		[TODO("should not be required")]
		private const string PATTERN = @"^(\d+)/(\d+) \((\d+)/(\d+)\)$";

		private static readonly Regex ms_Regex = new Regex(PATTERN);
	}
}
