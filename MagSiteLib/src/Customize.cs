/*
 * Site-wide constants for the data root folder, the default language code and the output document
 * type, plus a settable DateTimeToUse that starts at DateTime.MaxValue.
 */
using System;

using NestedHtmlWriter;

namespace MagSiteLib {
	public class Customize {
		public const string DataRoot = @"c:\MagSiteData";
		public const string DefaultLanguageCode = "ja-JP";
		public const NhDocumentType DocumentType = NhDocumentType.XHTML10Transitional;

		public static DateTime DateTimeToUse = DateTime.MaxValue;
	}
} // namespace MagSiteLib
