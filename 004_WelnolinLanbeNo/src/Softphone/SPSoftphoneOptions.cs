/*
 * Turns a caller's feature selection into the string array form used for features. A null list
 * yields the default of SilenceSupp and PersistentCallProfile, while an empty list yields an empty
 * array.
 */
using System.Collections.Generic;

namespace Welnolin.LanbeNo.Softphone
{
    public struct SPSoftphoneOptions
    {
		public IReadOnlyList<SPFeature> Features;

		internal string[] GetFeaturesAsArray()
		{
			var c = Features;
			if (c == null)
				return new string[] { SPFeature.SilenceSupp.ToString(), SPFeature.PersistentCallProfile.ToString() };

			var o = new string[c.Count];
			for (int i = 0, n = c.Count; i < n; i++)
				o[i] = c[i].ToString();
			return o;
		}
    }
}
