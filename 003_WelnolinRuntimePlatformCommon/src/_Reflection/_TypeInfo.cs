/*
 * Caches a type's fields and instance properties by name, and assigns property values by coercing
 * loosely typed input, such as strings or integers, into the property's type. Name lookups use the
 * dictionaries filled once in the constructor. GetMemberType and TryGetConstructor ask reflection
 * directly on each call. In TrySetProperty, errors during conversion or assignment are logged and
 * reported as false.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Welnolin.Reflection;
using TypeInfo = Welnolin.Reflection.TypeInfo;

#endregion

namespace Welnolin.Runtime.Platform.Common._Reflection
{
	internal sealed class _TypeInfo : TypeInfo
	{
		private readonly IDictionary<string, FieldInfo> m_Fields;
		private readonly LogWriter m_Log;
		private readonly IDictionary<string, PropertyInfo> m_Properties;
		private readonly Type m_Type;

		public _TypeInfo(LogWriter log, Type type)
		{
			m_Log = log;
			m_Type = type;
			m_Fields = new Dictionary<string, FieldInfo>();
			m_Properties = new Dictionary<string, PropertyInfo>();

			FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic
																			| BindingFlags.Instance | BindingFlags.Static
				);

			for (int i = 0, n = fields.Length; i < n; i++)
			{
				FieldInfo field = fields[i];
				// Dictionary.Add throws if the reflected list holds the same name twice, so
				// construction fails for such a type.
				m_Fields.Add(field.Name, field);
			}

			// Unlike fields, static properties are left out, so TryGetProperty and TrySetProperty
			// see only instance properties.
			PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
				);

			for (int i = 0, n = properties.Length; i < n; i++)
			{
				PropertyInfo prop = properties[i];
				m_Properties.Add(prop.Name, prop);
			}
		}

		public Type GetMemberType(string name)
		{
			PropertyInfo property = m_Type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			if (property != null)
				return property.PropertyType;
			return null;
		}

		public bool TryGetConstructor(Type[] argumentTypes, out ConstructorInfo info)
		{
			return (info = m_Type.GetConstructor(argumentTypes)) != null;
		}

		public bool TryGetField(string name, out FieldInfo field)
		{
			return m_Fields.TryGetValue(name, out field);
		}

		public bool TryGetProperty(string name, out PropertyInfo property)
		{
			return m_Properties.TryGetValue(name, out property);
		}

		public bool TrySetProperty(object target, string name, object value)
		{
			PropertyInfo info;
			if (m_Properties.TryGetValue(name, out info))
			{
				if (!info.CanWrite)
					return false;
				try
				{
					Type type = info.PropertyType;
					bool nullable = false;
					bool assigned = false;

					// Generic types other than Nullable<T> are not converted: a compatible value
					// or null is assigned as is. For Nullable<T>, the checks below run against T
					// and the result is wrapped afterwards.
					if (type.IsGenericType)
					{
						if (type.GetGenericTypeDefinition() != typeof(Nullable<>))
						{
							if (value != null && !type.IsAssignableFrom(value.GetType()))
							{
								this.m_Log.Warn("unable to set generic type " + type.Name + " (name: " + name + ")");
								return false;
							}
							assigned = true;
						}
						else
						{
							type = type.GenericTypeArguments[0];
							nullable = true;
						}
					}

					if (type.IsEnum)
					{
						if (value is string)
						{
							string s = value.ToString();

							// An undefined name falls back to the enum's DefaultValueAttribute. If
							// that is absent or also invalid, Enum.Parse throws and the catch
							// below returns false.
							if (!Enum.IsDefined(type, s))
							{
								DefaultValueAttribute d = type.GetCustomAttribute<DefaultValueAttribute>();

								if (d != null && d.Value != null)
									s = d.Value.ToString();
							}

							value = Enum.Parse(type, s);
						}
						else if (value is Int32)
						{
							int intVal = (int)value;
							value = Enum.ToObject(type, intVal);
						}
						else if (value is Int64)
						{
							long intVal = (long)value;
							// Int64 input is narrowed to int before conversion, so values outside
							// the int range wrap.
							value = Enum.ToObject(type, (int)intVal);
						}
					}
					else if (type == typeof(uint))
					{
						value = Convert.ToUInt32(value);
					}
					else if (type == typeof(DateTime))
					{
						value = value != null ? DateTime.Parse(value.ToString()) : DateTime.MinValue;
					}
					else if (type == typeof(TimeSpan))
					{
						string s = value as string;
						// Non-empty strings are parsed, so "01:30:00" gives 1.5 hours. Null, empty
						// or unparseable text gives TimeSpan.Zero.
						value = (value is TimeSpan) ? value : ((s != null) && !string.IsNullOrEmpty(s)) ? ((TimeSpan.TryParse((s), out TimeSpan result)) ? result : TimeSpan.Zero) : TimeSpan.Zero;
					}
					else if (type == typeof(Uri))
					{
						string s = value as string;
						value = (value is Uri) ? value : string.IsNullOrEmpty(s) ? null : new Uri(s);
					}
					else if (!assigned && type != typeof(string) && !(nullable && value == null))
					{
						value = Convert.ChangeType(value, type);
					}

					// For an int? property given long 7, ChangeType has produced int 7, which is
					// passed to the nullable type's constructor before SetValue.
					if (nullable && value != null)
						value = Activator.CreateInstance(info.PropertyType, new object[] { value });

					info.SetValue(target, value);

					return true;
				}
				catch (Exception cause)
				{
					m_Log.Error("failed to set property '" + name + "' on object " + target.GetType().FullName, cause);
				}
			}
			return false;
		}
	}
}
