/*
 * A string-keyed dictionary of untyped values with typed lookups: each TryGet method returns false
 * and the default value for a missing key, and casts a found value, which throws if the stored
 * value is not of that type.
 */
namespace Welnolin.LanbeNo.Schema.Core {

	using System.Collections.Generic;

	internal sealed class DataList : Dictionary<string,object> {
		
		public override string ToString() => "Count=" + base.Count;

		public bool TryGetBoolean(string key, out bool value) => this.TryGetValue<bool>(key, out value);
		public bool TryGetInt32(string key, out int value) => this.TryGetValue<int>(key, out value);
		public bool TryGetString(string key, out string value) => this.TryGetValue<string>(key, out value);
		
		private bool TryGetValue<T>(string key, out T value) {
			if (base.TryGetValue(key, out var result)) {
				value = (T)result;
				return true;
			}
			value = default;
			return false;
		}//func
	}//sealed class

}//ns
