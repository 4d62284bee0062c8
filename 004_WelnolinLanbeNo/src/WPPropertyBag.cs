/*
 * Holds the string properties of one object and lets callers stage changes that are sent to the
 * server. Reads use a local dictionary that changes only through Update, which WPContext calls
 * when a property bag change notification arrives. A committed ChangeSet therefore alters local
 * values only once that notification comes back. Each bag allows one pending ChangeSet at a time,
 * from BeginChangeSet until that set is disposed.
 */
using Welnolin.LanbeNo.Schema.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo
{
	[TODO("possibly make this class thread-safe")]
	public sealed class WPPropertyBag : IReadOnlyCollection<KeyValuePair<string, string>>, INotifyPropertyChanged
	{
		public sealed class ChangeSet : IDisposable
		{
			private readonly WPPropertyBag m_Bag;
			/// <summary>
			/// A null value stages the removal of the name, matching how Update treats null.
			/// </summary>
			private readonly Dictionary<string, string> m_Changes = new Dictionary<string, string>();

			public int ChangeCount
			{
				get { return m_Changes.Count; }
			}

			internal ChangeSet(WPPropertyBag bag)
			{
				m_Bag = bag;
			}

			public async Task<WPResult> CommitAsync()
			{
				// Commit is refused once the set has been disposed or replaced; committing does
				// not end the set, so it stays current until it is disposed.
				if (this != m_Bag.m_CurrentChangeSet)
					throw new InvalidOperationException("this change set is no longer the current for the property bag");

				// An empty set returns DataNotChanged without sending any request.
				if (m_Changes.Count == 0)
					return new WPResult(ErrorCode.DataNotChanged, "no changes was made");

				var request = new PropertyBagSetRequest()
				{
					Properties = m_Changes,
					Target = new Schema.WPTarget(m_Bag.m_Object)
				};

				var result = await m_Bag.m_Context.Connection.SendAsync<PropertyBagSetResponse>(this, request).SuppressContextFlow();
				return result.Result;
			}

			public void Dispose()
			{
				// Disposing a set that is no longer current leaves the bag's current set alone.
				if (this == m_Bag.m_CurrentChangeSet)
					m_Bag.m_CurrentChangeSet = null;
			}

			public void Remove(string name)
			{
				Constraints.NotNullOrEmpty(name, nameof(name));

				// Dictionary.Add throws when the name is already staged in this set, so each name
				// can be staged only once per set, whether by Remove or SetString.
				m_Changes.Add(name, null);
			}

			public void SetString(string name, string value)
			{
				Constraints.NotNullOrEmpty(name, nameof(name));
				Constraints.NotNull(value, nameof(value));

				m_Changes.Add(name, value);
			}
		}

		private ChangeSet m_CurrentChangeSet;
		private readonly WPContext m_Context;
		private readonly LogWriter m_Log;
		private readonly WPObject m_Object;
		private readonly Dictionary<string, string> m_Properties = new Dictionary<string, string>();
		public event EventHandler Disposed;
		public event PropertyChangedEventHandler PropertyChanged;

		public string this[string name]
		{
			get
			{
				// A missing name yields null instead of throwing.
				if (m_Properties.TryGetValue(name, out string val))
					return val;

				return null;
			}
		}

		public int Count
		{
			get { return m_Properties.Count; }
		}

		internal WPPropertyBag(LogWriter log, WPContext context, WPObject obj)
		{
			Constraints.NotNull(log, nameof(log));
			Constraints.NotNull(context, nameof(context));
			Constraints.NotNull(obj, nameof(obj));

			m_Log = log;
			m_Context = context;
			m_Object = obj;
		}

		public ChangeSet BeginChangeSet()
		{
			m_Log.Verbose($"{nameof(BeginChangeSet)}()");

			// Only one set may be pending at a time; the earlier one must be disposed first.
			if (m_CurrentChangeSet != null)
				throw new InvalidOperationException("there is already a pending change set");

			return m_CurrentChangeSet = new ChangeSet(this);
		}

		public bool Contains(string name)
		{
			Constraints.NotNullOrEmpty(name, nameof(name));

			if (m_Log.IsVerboseEnabled)
				m_Log.Verbose($"{nameof(Contains)}({name})");

			return m_Properties.ContainsKey(name);
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return m_Properties.GetEnumerator();
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumeratorSortedByKey()
		{
			// Iterates a sorted copy ordered by the default string comparer, so later changes to
			// the bag do not affect an enumeration already started.
			return new SortedDictionary<string, string>(m_Properties).GetEnumerator();
		}

		public bool TryGetString(string name, out string value)
		{
			Constraints.NotNullOrEmpty(name, "name");
			return m_Properties.TryGetValue(name, out value);
		}

		internal void Dispose()
		{
			// Only raises Disposed; the stored properties are kept.
			EventHandler eh = Disposed;
			if (eh == null)
				return;

			eh(this, EventArgs.Empty);
		}

		internal void Update(Dictionary<string, string> properties)
		{
			if (properties == null)
				return;

			foreach (KeyValuePair<string, string> kv in properties)
			{
				if (kv.Value == null)
					m_Properties.Remove(kv.Key);
				else
					m_Properties[kv.Key] = kv.Value;

				// PropertyChanged is raised for every key in the update, including removed keys
				// and keys whose value did not change.
				InvokePropertyChanged(kv.Key);
			}
		}

		private void InvokePropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler eh = PropertyChanged;
			if (eh == null)
				return;

			eh(this, new PropertyChangedEventArgs(propertyName));
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return m_Properties.GetEnumerator();
		}
	}
}
