/*
 * Stand-in for the ModulaF template engine's XhtmlSynthesizer.Namespace: only the namespace
 * constants the libraries use, with the values the libraries spell out. The engine itself is not
 * part of this repository.
 */
namespace XhtmlSynthesizer
{
	public static class Namespace
	{
		public const string Interim = "http://www.sellavio.co.jp/xmlns/modulaf/interim";
		public const string WordReference = "http://www.sellavio.co.jp/xmlns/modulaf/wordref";
		public const string XHTML = "http://www.w3.org/1999/xhtml";
		public const string RestofAmazon = "http://webservices.amazon.com/AWSECommerceService/2011-08-01";
	}
}
