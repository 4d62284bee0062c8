/*
 * Holds a read-only set of named values and renders it as a key=value list. A snapshot is either
 * the shared empty instance or a wrapper around a dictionary passed to Create. The internal
 * constructor keeps any other subclasses inside this assembly. Add and AddProperties fill a
 * caller-owned dictionary, from a property store or from an object's readable properties, with an
 * optional prefix on each key; that dictionary can then be wrapped by Create.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using Welnolin.Collections;
using Welnolin.Collections.Specialized;

namespace Welnolin
{
	public abstract class Snapshot
	{
		public static readonly Snapshot Empty = EmptySnapshot.Instance;
		
		public abstract IReadOnlyDictionary<string, object?> Properties { get; }
		
		public virtual bool IsEmpty
		{
			get
			{
				return this.Properties.Count == 0;
			}
		}
		
		internal Snapshot()
		{
		}
		
		/// <summary>
		/// Joins entries as key=value separated by '|', skipping null values and values whose text
		/// is empty or starts with '0'; e.g. {a:1, b:0, c:null, d:"x"} gives a=1|d=x.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			bool first = true;
		
			foreach (KeyValuePair<string, object?> current in this.Properties)
			{
				if (current.Value != null)
				{
					string text = current.Value.ToString();
		
					if (text!.Length != 0 && text[0] != '0')
					{
						if (first)
						{
							first = false;
						}
						else
						{
							sb.Append('|');
						}
		
						sb.Append(current.Key);
						sb.Append('=');
						sb.Append(text);
					}
				}
			}
		
			return sb.ToString();
		}
		
		/// <summary>
		/// Each key gets the prefix in front, and a null prefix adds nothing, so prefix "p." and
		/// key "k" give "p.k"; Dictionary.Add throws if the combined key is already in dict.
		/// </summary>
		internal static void Add(ReadOnlyPropertyStore propertyStore, Dictionary<string, object?> dict, string? prefix = null)
		{
			Constraints.NotNull(propertyStore, nameof(propertyStore));
			Constraints.NotNull(dict, nameof(dict));
		
			foreach (KeyValuePair<string, string> current in propertyStore)
			{
				dict.Add(prefix + current.Key, current.Value);
			}
		}
		
		internal static void AddProperties(object obj, Dictionary<string, object?> dict, string? prefix = null)
		{
			Constraints.NotNull(obj, nameof(obj));
			Constraints.NotNull(dict, nameof(dict));
		
			IEnumerable<PropertyInfo> runtimeProperties = obj.GetType().GetRuntimeProperties();
		
			foreach (PropertyInfo propertyInfo in runtimeProperties)
			{
				if (propertyInfo.CanRead)
				{
					dict.Add(prefix + propertyInfo.Name, propertyInfo.GetValue(obj));
				}
			}
		}
		
		internal static Snapshot Create(IReadOnlyDictionary<string, object> dict)
		{
			Constraints.NotNull(dict, nameof(dict));
			return new ReadOnlyDictionarySnapshot(dict);
		}
		
		private sealed class EmptySnapshot : Snapshot
		{
			public static readonly Snapshot Instance = new EmptySnapshot();
		
			public override IReadOnlyDictionary<string, object?> Properties
			{
				get
				{
					return Empty<string, object?>.ReadOnlyDictionary;
				}
			}
			
			private EmptySnapshot()
			{
			}
		}
		
		private sealed class ReadOnlyDictionarySnapshot : Snapshot
		{
			private readonly IReadOnlyDictionary<string, object?> m_Dictionary;
		
			public override IReadOnlyDictionary<string, object?> Properties
			{
				get
				{
					return this.m_Dictionary;
				}
			}
			
			public ReadOnlyDictionarySnapshot(IReadOnlyDictionary<string, object?> dict)
			{
				this.m_Dictionary = dict;
			}
		}
	}
}
