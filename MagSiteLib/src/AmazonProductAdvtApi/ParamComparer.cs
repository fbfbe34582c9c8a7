/*
 * Sorts parameter names by ordinal code-unit comparison, independent of the current culture.
 */
using System.Collections.Generic;
using System.Collections;

namespace AmazonProductAdvtApi {
	class ParamComparer : IComparer<string> {
		public int Compare(string p1, string p2) {
			return string.CompareOrdinal(p1, p2);
		}
	}
}
