/*
 * Shared string constants for the shop integration: setting key names, the shop's display name,
 * address and program name, and a ready-made Japanese HTML block that asks the editor for an ASIN
 * code, or an ISBN for books.
 */
using System.Security.Cryptography;

namespace MagSiteLib
{
	//****************************************
	//	SpecialResource
 	//****************************************
	public class SpecialResource
	{
		public const string Peru = "amazon";
		public const string PeruAssociateID = "amazonAssociateID";
		public const string PeruAsin = "amazonAsin";
		public const string PeruEmbeddedAsin = "amazonEmbeddedAsin";
		public const string PeruRepresentAsin = "amazonRepresentAsin";
		public const string PeruCoJp = "Amazon.co.jp";
		public const string PeruUrl = "http://www.amazon.co.jp/";
		public const string PeruAssociateProgram = "Amazon Associate Program";
		public const string PeruAssociateIDJ = "Amazon アソシエイトID";

		public const string PeruWriteMenu = @"<h2>Amazon.co.jpのASINコード</h2>
<p><a href=""http://www.amazon.co.jp/"">Amazon.co.jp</a>より書籍、CD、DVD、ゲームなどの情報を取得して表示させることができます。<a href=""http://www.amazon.co.jp/"">Amazon.co.jp</a>の製品情報ページよりASINコードを調べて入力してください。書籍の場合はISBNコードです。</p>";
		public const string PeruCode = "ASINコード";

		/// <summary>
		/// Empty, so appending it to a version string leaves that string unchanged.
		/// </summary>
		public const string VersionSuffix = "";
	}
}
