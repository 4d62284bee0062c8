/*
 * Immutable value describing an identity returned by an EIDProvider, with flags that tell which
 * optional fields are present.
 */
using System;

namespace Welnolin.LanbeNo.Security
{
	public struct EIDIdentity
	{
		public readonly String Name;
		public readonly EIDProvider Provider;
		public readonly String Reference;
		public readonly String SSN;

		public Boolean HaveName { get { return !String.IsNullOrEmpty(Name); } }
		public Boolean HaveSSN { get { return !String.IsNullOrEmpty(SSN); } }

		public Boolean IsValid { get { return !String.IsNullOrEmpty(Reference); } }

		internal EIDIdentity(
		EIDProvider provider,
		String reference,
		String name,
		String ssn
		)
		{
			Provider = provider;
			Name = name;
			// A null reference falls back to the name, so IsValid is true whenever either value is
			// non-empty.
			Reference = reference ?? name;
			SSN = ssn;
		}

		public override String ToString()
		{
			return Name;
		}
	}
}
