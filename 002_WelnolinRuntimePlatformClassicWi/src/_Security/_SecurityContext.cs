/*
 * Reports FIPS mode on the classic desktop by asking _Utility on every read of FIPSEnabled; all
 * other security behavior is inherited from the common context.
 */
using Welnolin.Runtime.Platform.Common._Security;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Security
{
	internal sealed class _SecurityContext : Common._Security._SecurityContext
	{
		public _SecurityContext(RuntimeObjectArgs args)
		  : base(args)
		{
		}

		/// <see href="http://csrc.nist.gov/publications/fips/fips140-2/fips1402.pdf"/>
		/// <see href="https://technet.microsoft.com/en-us/library/cc750357.aspx"/>
		/// <seealso href="https://en.wikipedia.org/wiki/IPsec#FIPS_compliant_versions"/>
		public override bool FIPSEnabled
		{
			get { return _Utility.IsFIPSEnabled(); }
		}
	}
}
