/*
 * Holds the product name, version number and release state as constants, which are joined at
 * compile time into full-name and powered-by texts.
 */
using System;

namespace MagSiteLib
{
	public class Version
	{
		public const string Number = "0.21";
		public const string MyName = "MagSite2";
		public const string State = "Alpha-Test";
		public const string FullName = MyName + " Version " + Number + " (" + State + ")" ;
		public const string PoweredBy = "Powered by ";
		public const string PoweredByFullName = "Powered by " + FullName;
	}
	public class SiteURL
	{
		public const string MagSite2 = "http://www.vendor.example/magsite2/";
	}
}
