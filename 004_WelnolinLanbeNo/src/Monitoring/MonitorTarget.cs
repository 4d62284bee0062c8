using System;

namespace Welnolin.LanbeNo.Monitoring
{
	/// <summary>
	/// Represents a:
	/// <para/>
	/// - user sip uri
	/// - user smtp uri
	/// - sip/smtp domain
	/// <para/>
	/// to be monitored by an available monitoring system.
	/// </summary>
	public struct MonitorTarget : IEquatable<MonitorTarget>
	{
		/// <summary>
		/// Null marks a default, invalid target; otherwise it holds a Uri.
		/// </summary>
		private object m_object;

		/// <summary>
		/// Gets whether or not this target is valid.
		/// </summary>
		/// <value>True if valid, false otherwise</value>
		/// <remarks>If this returns false, then <see cref="IsUri"/> will also return false</remarks>
		public bool IsValid
		{
			get { return null != m_object; }
		}
		/// <summary>
		/// Gets whether or not this target represents a sip or smtp domain.
		/// </summary>
		/// <value>True if so, false otherwise</value>
		public bool IsUri
		{
			get { return m_object is Uri; }
		}
		/// <summary>
		/// If <see cref="IsUri"/> returns true, then this property returns the sip domain. If the target is not valid,
		/// null is returned.
		/// </summary>
		/// <value>the sip domain</value>
		/// <exception cref="InvalidCastException">This target does not represent a domain</exception>
		public Uri Uri
		{
			get
			{
				// A default target returns null here, because casting null to Uri succeeds.
				return (Uri)m_object;
			}
		}
		/// <summary>
		/// Creates a target from the given sip domain uri.
		/// </summary>
		/// <param name="targetUri">the uri to use</param>
		/// <exception cref="ArgumentNullException"><paramref name="targetUri"/> was null</exception>
		public MonitorTarget(Uri targetUri)
		{
			Constraints.NotNull(targetUri, "targetUri");
			m_object = targetUri;
		}

		/// <summary>
		/// Compares to another target for value equality.
		/// </summary>
		/// <param name="target">target to compare to</param>
		/// <returns>true if then are the same, false otherwise</returns>
		public bool Equals(MonitorTarget target)
		{
			// Reference equality also makes two invalid targets equal.
			if (m_object == target.m_object) return true;
			Uri uri1;
			if (null == (uri1 = m_object as Uri)) return false;
			Uri uri2;
			if (null == (uri2 = target.m_object as Uri)) return false;
			// Uri.Equals compares by value, so separately built but equal uris match. Note that
			// GetHashCode is not overridden, which matters when this type is used as a dictionary
			// key.
			return uri1.Equals(uri2);
		}

		/// <summary>
		/// Returns a string representation of this target.
		/// </summary>
		/// <returns>the target as a string, or an empty string if the target is not valid</returns>
		public override string ToString()
		{
			// An invalid target becomes an empty string, which would be sent as-is if it reached a
			// request.
			return m_object?.ToString() ?? "";
		}

		internal object GetObject()
		{
			return m_object;
		}
	}
}
