/*
 * Keeps the softphone component's feature lists as raw strings: AvailableFeatures holds what may
 * be enabled, and Features holds what is enabled. Readers compare or parse these names
 * case-insensitively against SPFeature. AddFeature and RemoveFeature do not assign m_features.
 * Instead, they build a new array and pass it to SetPropertyRemoteAsync. When either list changes,
 * OnPropertyChanged forwards the change to every child SPLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Softphone.Rtp;

namespace Welnolin.LanbeNo.Softphone
{
	internal sealed class SPSoftphone : WPObject<SPPermission>
	{
		internal const string NAME = "SPComponent";

		public override string ObjectType => NAME;

		private string[] m_availableFeatures;
		public string[] AvailableFeatures
		{
			get => m_availableFeatures;
			set => this.SetPropertyDirect(ref m_availableFeatures, value);
		}

		private string[] m_features;
		public string[] Features
		{
			get => m_features;
			set => this.SetPropertyDirect(ref m_features, value);
		}

		[TODO]
		internal SPRtpProtocol RtpProtocol => Context.Objects.Get<SPRtpProtocol>(p => true);

		/// <summary>
		/// Creates a new object instance.
		/// </summary>
		public SPSoftphone(LogWriter log, WPContext cx) : base(log, cx)
		{
		}

		/// <summary>
		/// Fails with CommandFailed if the feature is already enabled. Otherwise it appends the
		/// name; for example, [A] plus B becomes [A, B].
		/// </summary>
		public Task<WPResult> AddFeature(SPFeature feature)
		{
			if (IsEnabled(feature))
				return Task.FromResult(new WPResult(ErrorCode.CommandFailed, "feature already enabled"));

			string[] features;
			var old = m_features;
			// A null or empty list becomes a one-element array.
			if (old == null || old.Length == 0)
				features = new string[] { feature.ToString() };
			else
				features = new List<string>(old) { feature.ToString() }.ToArray();

			return SetPropertyRemoteAsync(nameof(Features), features);
		}

		public IReadOnlyList<SPFeature> GetAvailableFeatures()
		{
			var features = new List<SPFeature>();
			var array = m_availableFeatures;
			if (array != null)
			{
				for (int i = 0, c = array.Length; i < c; i++)
				{
					// Names that do not parse are skipped without error, so the result can be
					// shorter than the raw array.
					if (Enum.TryParse(array[i], true, out SPFeature a))
						features.Add(a);
				}
			}
			return features;
		}

		public IReadOnlyList<SPFeature> GetFeatures()
		{
			var features = new List<SPFeature>();
			var array = m_features;
			if (array != null)
			{
				for (int i = 0, c = array.Length; i < c; i++)
				{
					if (Enum.TryParse(array[i], true, out SPFeature a))
						features.Add(a);
				}
			}
			return features;
		}

		public IReadOnlyList<SPLine> GetLines()
		{
			return base.GetChildren<SPLine>();
		}

		/// <summary>
		/// Checks AvailableFeatures, which is what the component offers; IsEnabled checks Features
		/// instead.
		/// </summary>
		public bool HasFeature(SPFeature feature)
		{
			var value = feature.ToString();
			var array = m_availableFeatures;
			if (array != null && array.Length != 0)
			{
				for (int i = 0, c = array.Length; i < c; i++)
				{
					if (value.Equals(array[i], StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}
			return false;
		}

		public bool IsEnabled(SPFeature feature)
		{
			var value = feature.ToString();
			var array = m_features;
			if (array != null && array.Length != 0)
			{
				for (int i = 0, c = array.Length; i < c; i++)
				{
					if (value.Equals(array[i], StringComparison.OrdinalIgnoreCase))
						return true;
				}
			}
			return false;
		}

		public Task<WPResult> RemoveFeature(SPFeature feature)
		{
			var value = feature.ToString();
			var array = m_features;
			if (array != null && array.Length != 0)
			{
				for (int i = 0, c = array.Length; i < c; i++)
				{
					// Only the first case-insensitive match is removed, so any duplicate entries
					// remain.
					if (value.Equals(array[i], StringComparison.OrdinalIgnoreCase))
					{
						// Match, remove element.
						var old = new List<string>(array);
						old.RemoveAt(i);

						return SetPropertyRemoteAsync(nameof(Features), old.ToArray());
					}
				}
			}
			// Nothing is sent when the feature is absent from the local list.
			return Task.FromResult(new WPResult(ErrorCode.CommandFailed, "feature not activated locally"));
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			// Changes to other properties are not forwarded to the lines.
			if (propertyName == nameof(Features) || propertyName == nameof(AvailableFeatures))
			{
				var items = GetLines();
				for (int i = 0, c = items.Count; i < c; i++)
				{
					items[i].SoftphonePropertyChanged(propertyName);
				}
			}
		}
	}
}
