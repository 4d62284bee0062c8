using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Welnolin.LanbeNo.DataObjects
{
  /// <summary>Declares a value in a bundle.</summary>
  public struct DataAttribute : IEquatable<DataAttribute>, IReadOnlyList<string>
  {
    /// <summary>Represents the base name of a DataAttribute.</summary>
    /// <remarks>Clients must share this knowledge!</remarks>
    internal const string Extension = "ipPhone";

    /// <summary>Gets the name of the value.</summary>
    /// <value>The name.</value>
    private readonly string m_name;

    /// <summary>Gets the type of the value.</summary>
    /// <value>The type of the value.</value>
    private readonly DataAttributeType m_type;

    /// <summary>Gets the value.</summary>
    private readonly string[] m_values;

    /// <summary>Gets the element at the specified index.</summary>
    /// <value>The element.</value>
    public string this[int index]
    {
      get
      {
        return m_values[index];
      }
    }

    /// <summary>Gets the number of attribute values.</summary>
    public int Count
    {
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "False positive.")]
      get
      {
        // A default-constructed attribute has no values, so it reports zero items instead of
        // throwing.
        return m_values != null ? m_values.Length : 0;
      }
    }

    /// <summary>Gets a value indicating whether the value is an array.</summary>
    /// <value><see langword="true" /> if the value is an array; otherwise, <see langword="false" />.</value>
    public bool IsArray
    {
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "False positive.")]
      get
      {
        // A single value is not treated as an array; it takes at least two values.
        return m_values != null && m_values.Length > 1;
      }
    }

    /// <summary>Gets a value indicating whether this property value represents&#160;null.</summary>
    public bool IsNull
    {
      get
      {
        // An attribute holding exactly one null value counts as null, the same as one with no
        // values at all.
        return m_values == null
          || m_values.Length == 0
          || (m_values.Length == 1 && m_values[0] == null);
      }
    }

    /// <summary>Gets a value indicating whether the attribute value is valid.</summary>
    /// <value><see langword="true" /> if the attribute value is valid; otherwise, <see langword="false" />.</value>
    public bool IsValid
    {
      [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "LanbeNo.Constraints.NotNullOrEmpty(System.String,System.String)", Justification = "Intentionally ignored.")]
      get
      {
        // Only a default-constructed instance lacks a name, since every constructor rejects a null
        // or empty one.
        return m_name != null;
      }
    }

    /// <summary>Gets the name of the value.</summary>
    /// <value>The name.</value>
    public string Name
    {
      get
      {
        return m_name;
      }
    }

    /// <summary>Gets the type of the value.</summary>
    /// <value>The type of the value.</value>
    public DataAttributeType Type
    {
      get
      {
        return m_type;
      }
    }

    /// <summary>Initializes a new instance of the <see cref="DataAttribute"/>
    /// structure that has its value set to the specified&#160;Null&#160;value.</summary>
    internal DataAttribute(string name, DataAttributeType type)
      : this(name, (string[])null, type)
    { }

    /// <summary>Initializes a new instance of the <see cref="DataAttribute"/>
    /// structure that has its value set to the specified&#160;value.</summary>
    internal DataAttribute(string name, string value, DataAttributeType type = DataAttributeType.String)
      : this(name, new[] { value }, type)
    { }

    /// <summary>Initializes a new instance of the <see cref="DataAttribute"/>
    /// structure that has its value set to the specified&#160;values.</summary>
    internal DataAttribute(string name, string[] values, DataAttributeType type = DataAttributeType.String)
    {
      // A null or empty name is rejected here, which is what makes IsValid true for every
      // constructed instance.
      Constraints.NotNullOrEmpty(name, "name");

      m_name = name;
      m_values = values;
      m_type = type;
    }

    /// <summary>Determines whether the specified attribute value is
    /// equal to this instance.</summary>
    /// <param name="other">The other attribute value.</param>
    /// <returns><c>true</c> if the specified attribute value is equal to this instance; otherwise,
    /// <c>false</c>.</returns>
    public bool Equals(DataAttribute other)
    {
      // The name takes no part in equality: two attributes with different names but the same type
      // and values compare equal.
      Constraints.NotNull(other, "other");
      if (m_type != other.m_type)
      {
        return false;
      }

      var left = m_values;
      if (left == null)
      {
        // Null values equal only null values; an empty array is not equal to null.
        return other.m_values == null;
      }

      var right = other.m_values;
      if (right == null)
      {
        return false;
      }

      if (left.Length != right.Length)
      {
        return false;
      }

      for (var i = 0; i < left.Length; i++)
      {
        // String equality here is ordinal and case-sensitive, so "Yes" and "yes" differ.
        if (left[i] != right[i])
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>Gets the specified Boolean item from the value.</summary>
    /// <param name="index">The index of the item to get.</param>
    public bool? GetBoolean(int index = 0)
    {
      var values = m_values;
      if (values == null)
      {
        // Returns null both when there are no values and when the item does not parse as "true" or
        // "false"; an index past the end still throws.
        return null;
      }

      bool value;
      var succ = bool.TryParse(values[index], out value);
      return succ ? (bool?)value : null;
    }

    /// <summary>Returns an enumerator that iterates through the Attribute values.</summary>
    /// <returns>An enumerator that iterates through the attribute values.</returns>
    public IEnumerator<string> GetEnumerator()
    {
      // Throws when the values are null, as on a default-constructed attribute.
      return ((IEnumerable<string>)m_values).GetEnumerator();
    }

    /// <summary>Gets the specified string item from the value.</summary>
    /// <param name="index">The index of the item to get.</param>
    /// <returns>When not&#160;null,&#160;the specified string in the value;
    /// otherwise, an empty&#160;<see cref="string" />.</returns>
    public string GetString(int index = 0)
    {
      var values = m_values;
      // With values present, a null item comes back as an empty string; with no values at all the
      // result is null, not empty.
      return values != null ? values[index] ?? "" : null;
    }

    /// <summary>Returns a string that represents the data attribute.</summary>
    /// <returns>A&#160;<see cref="string" />&#160;that represents the data attribute.</returns>
    public override string ToString()
    {
      // Multiple values are joined with a comma and space, so ["a", "b"] becomes "a, b".
      return !IsNull ? string.Join(", ", m_values) : string.Empty;
    }

    /// <summary>Determines whether the specified type
    /// and values are equal to this instance.</summary>
    /// <param name="type"></param>
    /// <param name="values"></param>
    /// <returns><c>true</c> if the specified object is equal to this instance; otherwise,
    /// <c>false</c>.</returns>
    internal bool Equals(DataAttributeType type, string[] values)
    {
      if (m_type != type)
      {
        return false;
      }

      var left = m_values;
      if (left == null)
      {
        return values == null;
      }

      var right = values;
      if (right == null)
      {
        return m_values == null;
      }

      if (left.Length != right.Length)
      {
        return false;
      }

      for (var i = 0; i < left.Length; i++)
      {
        if (left[i] != right[i])
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>Returns a&#160;<see cref="T:System.Collections.IEnumerator" />&#160;that iterates
    /// through the attribute values.</summary>
    /// <returns>A&#160;<see cref="T:System.Collections.IEnumerator" />&#160;that
    /// iterates through the collection.</returns>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      // Only the generic enumerator is supported; a non-generic foreach over this type throws.
      throw new NotSupportedException();
    }
  };
}
