/*
 * Declares the monitoring contracts. The notifications report data objects that were created,
 * updated or deleted, one at a time or in clusters. The request and response pairs start and stop
 * a monitor and add or remove its targets. The start response returns a MonitorId, which the stop,
 * target-add and target-remove requests also carry. Two helpers convert data: one turns
 * library-side filters into the serializable MonitorFilter, and the other turns the raw Data map
 * of a clustered update into DataAttribute objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema.Core;

namespace Welnolin.LanbeNo.Schema.Monitoring
{
	[DataContract]
	[WPToken.Protocol(WPProtocol.Version3)]
	internal sealed class DataObjectClusteredDeleteNotification : WPNotification
	{
		[DataMember]
		public bool AllKnown;

		[DataMember]
		public string[] ExcludeObjectIds;

		[DataMember]
		public string[] IncludeObjectIds;

		[DataMember]
		public string ObjectClass;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	[WPToken.Protocol(WPProtocol.Version3)]
	internal sealed class DataObjectClusteredUpdateNotification : WPNotification
	{
		[DataMember]
		public bool AllKnown;

		[DataMember]
		public Dictionary<string, string[]> Data;

		[DataMember]
		public string[] ExcludeObjectIds;

		[DataMember]
		public string[] IncludeObjectIds;

		[DataMember]
		public string ObjectClass;

		[DataMember]
		public WPTarget Target;

		/// <summary>
		/// Builds one DataAttribute for each key in Data except the two reserved keys. A null or
		/// empty Data returns the shared empty list, so nothing new is allocated.
		/// </summary>
		public IReadOnlyList<DataAttribute> GetAttributes()
		{
			if (Data == null || Data.Count == 0)
				return Empty<DataAttribute>.ReadOnlyList;

			// The capacity is Data.Count, an upper bound, because up to two reserved keys are
			// skipped.
			List<DataAttribute> attributes = new List<DataAttribute>(Data.Count);

			foreach (var kvp in Data)
			{
				// The identifier and class are not returned as attributes.
				if (kvp.Key == "__id" || kvp.Key == "__class")
					continue;

				// Each remaining key and its string array go to DataObject.CreateAttribute, in the
				// dictionary's enumeration order.
				var attr = DataObject.CreateAttribute(kvp.Key, kvp.Value);
				attributes.Add(attr);
			}

			return attributes;
		}
	}

	[DataContract]
	internal sealed class DataObjectCreatedNotification : WPNotification
	{
		[DataMember]
		public Dictionary<string, string[]> Object;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class DataObjectDeletedNotification : WPNotification
	{
		[DataMember]
		public string ObjectClass;

		[DataMember]
		public string ObjectId;

		[DataMember]
		public WPTarget Target;
	}

	[DataContract]
	internal sealed class DataObjectUpdatedNotification : WPNotification
	{
		[DataMember]
		public Dictionary<string, string[]> Object;

		[DataMember]
		public bool Partial;

		[DataMember]
		public WPTarget Target;
	}

	/// <summary>
	/// Serializable filter form sent in MonitorStartRequest.Filters: a name plus optional string
	/// options.
	/// </summary>
	[DataContract]
	internal sealed class MonitorFilter
	{
		[DataMember]
		public string Name;

		[DataMember]
		public IDictionary<string, string> Options;

		public MonitorFilter()
		{
		}

		/// <summary>
		/// The name is checked by Constraints.NotNullOrEmpty before it is stored, and Options stays
		/// null.
		/// </summary>
		public MonitorFilter(string name)
		{
			Constraints.NotNullOrEmpty(name, "name");
			this.Name = name;
		}
	}

	/// <summary>
	/// Filters, a session id and target names travel together in one request.
	/// </summary>
	[DataContract]
	internal sealed class MonitorStartRequest : WPRequest<MonitorStartResponse>
	{
		[DataMember]
		public MonitorFilter[] Filters;

		[DataMember]
		public string SessionId;

		[DataMember]
		public string[] Targets;

		/// <summary>
		/// A null input returns null, but an empty input returns an empty array. A filter whose
		/// CreateSchemaMonitorFilter returns null is dropped, so three filters with one null
		/// conversion give a two-element array.
		/// </summary>
		public static MonitorFilter[] CreateFilters(IReadOnlyList<LanbeNo.Monitoring.Filters.MonitorFilter> filters)
		{
			if (filters == null)
				return null;

			List<MonitorFilter> elements = new List<MonitorFilter>(filters.Count);

			for (int i = 0, count = filters.Count; i < count; i++)
			{
				MonitorFilter schemaFilter = filters[i].CreateSchemaMonitorFilter();
				if (schemaFilter != null)
					elements.Add(schemaFilter);
			}

			return elements.ToArray();
		}
	}

	[DataContract]
	internal sealed class MonitorStartResponse : WPResponse
	{
		[DataMember]
		public string MonitorId;
	}

	[DataContract]
	internal sealed class MonitorStopRequest : WPRequest<MonitorStopResponse>
	{
		[DataMember]
		public string MonitorId;
	}

	[DataContract]
	internal sealed class MonitorStopResponse : WPResponse
	{
	}

	/// <summary>
	/// Both a single Target and a Targets array are serialized, and nothing here requires one or
	/// the other.
	/// </summary>
	[DataContract]
	internal sealed class MonitorTargetAddRequest : WPRequest<MonitorTargetAddResponse>
	{
		[DataMember]
		public string MonitorId;

		[DataMember]
		public string Target;

		[DataMember]
		public string[] Targets;
	}

	[DataContract]
	internal sealed class MonitorTargetAddResponse : WPResponse
	{
	}

	[DataContract]
	internal sealed class MonitorTargetRemoveRequest : WPRequest<MonitorTargetRemoveResponse>
	{
		[DataMember]
		public string MonitorId;

		[DataMember]
		public string Target;

		[DataMember]
		public string[] Targets;
	}

	[DataContract]
	internal sealed class MonitorTargetRemoveResponse : WPResponse
	{
	}
}
