/*
 * Builds links and HTML fragments for the site's pages. It produces URL strings: query links,
 * attachment and resize paths, return anchors and keyword parameters. It also writes nested
 * elements through the NestedHtmlWriter objects: keyword trails, content list rows, article
 * bodies, attachment menus, product information blocks, footers and trackback entries.
 * WriteContentBody is the main path: a header row from WriteContentListTr, the body converted line
 * by line by MakeAutoAPara, then attachment menus and product rows. Every child element is created
 * and disposed inside its parent's using block, so output follows call order. The one shared state
 * is the static peruAsinItemCache, which loads documents through getPeruAsinDocument.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Xml;
using NestedHtmlWriter;
using System.Collections.Specialized;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MagSiteLib
{
	public class WriteLib
	{
		/// <summary>
		/// サムネイル画像の最大画素数
		/// </summary>
		private const int thumbNailPixelWidth = 120;

		public static string CreateMyUri( System.Uri requestUri, string filename, string parameters )
		{
			UriBuilder b = new UriBuilder( requestUri );

			// Keeps everything up to and including the last slash of the path and replaces the
			// last segment; with no slash, loc + 1 is 0 and the whole path becomes the filename.
			int loc = b.Path.LastIndexOf( '/' );
			if( loc < 0 ) { loc = -1; }
			b.Path = b.Path.Substring( 0, loc + 1 ) + filename;
			// The old query is replaced, not merged, so parameters of the request URI are dropped.
			b.Query = parameters;

			return b.Uri.AbsoluteUri;
		}

		/// <summary>
		/// Build URI of contents, which should open new page.
		/// </summary>
		/// <param name="requestUri"></param>
		/// <param name="itemID"></param>
		/// <returns></returns>
		public static string BuildContentAbsoluteUrl( System.Uri requestUri, ItemID itemID )
		{
			return CreateMyUri( requestUri, "Content.modf", "id=" + itemID.ID );
		}

		/// <summary>
		/// Builds a relative query link such as Pic.aspx?id=ID&amp;n=3&amp;w=240&amp;ret=...; the w
		/// part appears only for a positive width and ret only for a non-empty return URI.
		/// </summary>
		private static string createAttachedFileURI( string filename, ItemID itemID, int number, int width, string returnURI )
		{
			StringBuilder b = new StringBuilder();
			b.Append(filename);
			b.Append("?id=");
			b.Append(itemID.ID);
			b.Append("&n=");
			b.Append(number.ToString());
			if (width > 0) {
				b.Append("&w=");
				b.Append(width.ToString());
			}
			if (returnURI != string.Empty) {
				b.Append("&ret=");
				// The return URI carries its own ? and # (see createReturnURI), so it is
				// URL-encoded as one value.
				b.Append(HttpUtility.UrlEncode(returnURI));
			}
			return b.ToString();
		}

	    public static string CreateAttachedFileURIForPic( ItemID itemID, int number, int width, string returnURI )
		{
			return createAttachedFileURI("Pic.aspx", itemID, number, width, returnURI);
		}
		
		/// <summary>
		/// ファイル名のエンコード方式。
		/// 参考文献：ＲＦＣ３９８６，３－イ－１
		/// </summary>
		/// <param name="b"></param>
		/// <returns></returns>
		public static bool IsUnreserved(byte b) //非予約文字ＤＢ   =    アルファベット大文字＋アルファベット小文字＋数字＋ハイフン＋ピリオド＋アンダースコア＋チルダ
		{
			// Works on single bytes, so every byte of a multi-byte UTF-8 sequence (0x80 and above)
			// falls through to false and gets percent-encoded by myUrlPathEncode.
			if (b >= (byte)'A' && b <= (byte)'Z') { return true; }
			if (b >= (byte)'a' && b <= (byte)'z') { return true; }
			if (b >= (byte)'0' && b <= (byte)'9') { return true; }
			if (b == (byte)'-') { return true; }
			if (b == (byte)'.') { return true; }
			if (b == (byte)'_') { return true; }
			if (b == (byte)'~') { return true; }
			return false;
		}
		
		/// <summary>
		/// ファイル名のエンコード方式。
		/// 参考文献：ＲＦＣ３９８６，３－イ－１
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		public static string myUrlPathEncode( string src )
		{
			StringBuilder sb = new StringBuilder();
			// Encodes to UTF-8 first, so a non-ASCII character becomes several %XX groups: "a b"
			// gives "a%20b" and "é" gives "%C3%A9".
			byte[] arrayBuffer = System.Text.Encoding.UTF8.GetBytes(src);
			foreach(byte b in arrayBuffer){
				if (IsUnreserved(b)) {
					sb.Append((char)b);
				} else {
					// X2 yields two uppercase hex digits, with zero padding for bytes below 0x10.
					sb.AppendFormat("%{0:X2}", b);
				}
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// 添付ファイルのURI
		/// </summary>
		/// <param name="itemID"></param>
		/// <param name="filename"></param>
		/// <returns></returns>
	    public static string CreateAttachedFileURI( ItemID itemID, string filename, int width )
		{
			StringBuilder sb = new StringBuilder();
			// Width 0 gives root + attach/ID/name; any other width gives root +
			// resize/ID/width/name, for example resize/ID/240/name.
			sb.Append(FileLayout.ExternalDocumentRootURLHeader);
			if (width == 0) {
				sb.Append("attach/");
				sb.Append(itemID.ID);
			} else {
				sb.Append("resize/");
				sb.Append(itemID.ID);
				sb.Append("/");
				sb.Append(width.ToString());
			}
			sb.Append("/");
			// The filename goes through KeywordFileNameEncoder first; the result is then
			// percent-encoded byte by byte, so any reserved characters it contains are escaped
			// too.
			sb.Append(myUrlPathEncode(KeywordFileNameEncoder.Encode(filename)));
			return sb.ToString();
		}
		
		/// <summary>
		/// 添付ディレクトリのURI
		/// </summary>
		/// <param name="itemID"></param>
		/// <returns></returns>
	    public static string CreateAttachedDirURI( ItemID itemID)
		{
			// Same attach/ID/ prefix as CreateAttachedFileURI with width 0, ending with a slash
			// and no file name.
			StringBuilder sb = new StringBuilder();
			sb.Append(FileLayout.ExternalDocumentRootURLHeader);
			sb.Append("attach/");
			sb.Append(itemID.ID);
			sb.Append("/");
			return sb.ToString();
		}


		/// <summary>
		/// Writes one [WxH] entry: width and height are only the label, while widthInParameter
		/// becomes the w query value, where 0 means the original size.
		/// </summary>
		private static void writePictureItemLink( NhInline parent, ItemID itemID, Item.AttachedFile attachedFile, int width, int height, int widthInParameter, string returnURI )
		{
			parent.WriteText("[");
			using (NhA a = parent.CreateA())
			{
				a.WriteAttribute("href", CreateAttachedFileURIForPic(itemID, attachedFile.Number, widthInParameter, returnURI));
				// Draft items open picture links in a new window; other item kinds open them in
				// place.
				if (itemID.IsDraftItemID()) {
					a.WriteAttribute("target", "_blank");
				}
				a.WriteText(width.ToString());
				a.WriteText("x");
				a.WriteText(height.ToString());
			}
			parent.WriteText("]");
		}

	    /// <summary>
	    /// Lists the resize widths that are smaller than the picture, then the original size.
	    /// Example: widths at indexes 1 and 2 of 240 and 480, picture 400x300: index 1 gives
	    /// [240x180] (300*240/400 = 180), index 2 stops the loop because 480 is not below 400, then
	    /// [400x300] follows.
	    /// </summary>
	    public static void CreatePictureSizeMenuItem( NhInline parent, ItemID itemID, Item.AttachedFile attachedFile, string returnURI )
		{
			int[] resizeWidths = ResizeManager.GetResizeWidths();
			// Starts at index 1, so resize width 0 (used for thumbnails) is never offered. The
			// loop stops at the first width that is not smaller than the picture.
			for ( int i = 1 ; i < resizeWidths.Length && resizeWidths[i] < attachedFile.PixelSize.Width ; i++ ) {
				// Height is scaled with integer division, so fractions are truncated.
				writePictureItemLink(parent, itemID, attachedFile, resizeWidths[i], attachedFile.PixelSize.Height * resizeWidths[i] / attachedFile.PixelSize.Width, resizeWidths[i], returnURI);
			}
			// Passes 0 as the width parameter, so the link omits w and shows the original picture.
			writePictureItemLink(parent, itemID, attachedFile, attachedFile.PixelSize.Width, attachedFile.PixelSize.Height, 0, returnURI);
		}
		
		
		#region GetSuggestPictureIndex
		/// <summary>
		/// 指定の幅以上で最小のリサイズ幅のインデックスを返します。最大 2
		/// </summary>
		/// <param name="width"></param>
		/// <param name="resizeWidths"></param>
		/// <returns></returns>
		public static int SuggestedPictureIndex( int width, int[] resizeWidths ) {
			// Example with widths {120, 240, 480, 640}: width 200 stops at index 1 (240 >= 200);
			// width 300 stops at index 2 because the scan never goes past 2; an empty array
			// returns 0.
			int i = 0;
			while( i < resizeWidths.Length && !(resizeWidths[i] >= width || i == 2) ) {
				i++;
			}
			return i;
		}
		#endregion //GetSuggestPictureIndex

	    public static void CreatePictureMenuItem( NhInline parent, ItemID itemID, Item.AttachedFile attachedFile )
		{
			// The same F-number id is set on the menu span and used as the fragment of the return
			// URI, so returning from the picture page scrolls back to this menu.
			string fragmentID = "F" + attachedFile.Number.ToString();
			string returnURI = string.Empty;
			// Only normal, about-keyword and common-notice items get a return link; for other
			// kinds the link carries no ret parameter.
			if(itemID.IsNormalItemID() || itemID.IsAboutKeywordItemID() || itemID.IsCommonNoticeItemID()) {
				returnURI = createReturnURI("Content.modf", fragmentID, itemID);
			}

			int[] resizeWidths = ResizeManager.GetResizeWidths();
			// The main link asks for resize width index 2; this needs at least three configured
			// widths. When that width is not smaller than the picture, 0 is used instead, so the
			// original is shown.
			int sizeForPictureIndex = resizeWidths[2];
			if(resizeWidths[2] >= attachedFile.PixelSize.Width) {
				sizeForPictureIndex = 0;
			}
			using (NhSpan menuSpan = parent.CreateSpan())
			{
				menuSpan.WriteClassAttr("attachMenu");
				menuSpan.WriteIDAttr(fragmentID);
				using (NhA a = menuSpan.CreateA())
				{
					a.WriteAttribute("href", CreateAttachedFileURIForPic(itemID, attachedFile.Number, sizeForPictureIndex, returnURI));
					if (itemID.IsDraftItemID()) {
						a.WriteAttribute("target", "_blank");
					}
					a.WriteText(attachedFile.Name);
					a.WriteText(" ");
					// Pictures wider than thumbNailPixelWidth show the smallest resize as their
					// inline image; narrower ones show the original file.
					int resizeWidth = attachedFile.PixelSize.Width > thumbNailPixelWidth ? ResizeManager.GetResizeWidths()[0] : 0;
					a.WriteImg(CreateAttachedFileURI(itemID, attachedFile.FileName, resizeWidth), attachedFile.Name);
				}
				
				using (NhSpan sizeMenuSpan = menuSpan.CreateSpan())
				{
					sizeMenuSpan.WriteClassAttr("attachMenuItem");
					CreatePictureSizeMenuItem(sizeMenuSpan, itemID, attachedFile, returnURI);
				}
			}
		}
		
	    public static void CreateNormalMenuItem( NhInline parent, ItemID itemID, Item.AttachedFile attachedFile )
		{
			using (NhA a = parent.CreateA())
			{
				a.WriteAttribute("href", CreateAttachedFileURI(itemID, attachedFile.FileName, 0 ));
				a.WriteText(attachedFile.Name);
			}
		}

		public static void WriteHorizontalLine( NhBlock block )
		{
			using (NhDiv div = block.CreateDiv()) {
				div.WriteClassAttr("horizontalLine");
			}
		}

		/// <summary>
		/// Adds each query part only when present and starts with ?, switching to &amp; after the
		/// first part. Example: pageName Content.modf, item X, no keyword, empty function name
		/// gives Content.modf?id=X.
		/// </summary>
		public static void WriteHrefAttr( NhA link, FullKeyword keyword, ItemID itemID, string pageName, string functionName, string optionalParameterName, string optionalParameterValue )
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(pageName);
			char separator = '?';
			if (!itemID.IsNoItem()) {
				sb.Append(separator);
				sb.Append("id=");
				sb.Append(HttpUtility.UrlEncode(itemID.ID));
				separator = '&';
			}
			// The root keyword is left out, just like a missing keyword, so links to the top level
			// carry no keyword parameter.
			if (!keyword.IsNoKeyword() && keyword.CompareTo(FullKeyword.RootKeyword) != 0) {
				sb.Append(separator);
				sb.Append(BuildKeywordParameter(keyword));
				separator = '&';
			}
			if (0 < functionName.Length) {
				sb.Append(separator);
				sb.Append("fn=");
				sb.Append(HttpUtility.UrlEncode(functionName));
				separator = '&';
			}
			// The optional parameter is written only when both its name and its value are
			// non-empty.
			if (0 < optionalParameterName.Length && 0 < optionalParameterValue.Length) {
				sb.Append(separator);
				sb.Append(HttpUtility.UrlEncode(optionalParameterName));
				sb.Append("=");
				sb.Append(HttpUtility.UrlEncode(optionalParameterValue));
			}
			link.WriteAttribute("href", sb.ToString());
		}

		public static void WriteHrefAttr( NhA link, FullKeyword keyword, ItemID itemID, string pageName, string functionName )
		{
			WriteHrefAttr(link, keyword, itemID, pageName, functionName, string.Empty, string.Empty);
		}

		public static void WriteHrefAttr( NhA link, FullKeyword keyword, string pageName )
		{
			WriteHrefAttr(link, keyword, ItemID.NoItem, pageName, string.Empty, string.Empty, string.Empty);
		}

		/// <summary>
		/// キーワードを上位から順にリンク付きで書き込む
		/// </summary>
		public static void WriteKeyword( NhInline parent, FullKeyword keyword, string pageName, string authorizationID )
		{
			// Example: keyword {A, B, C} gives links labelled A, B and C, separated by arrows,
			// that point to {A}, {A, B} and {A, B, C}; each part links to its own prefix.
			using (NhSpan span = parent.CreateSpan()) {
				span.WriteClassAttr("itemListKW");
				// A missing keyword shows a "(no keyword)" placeholder and no links.
				if (keyword.IsNoKeyword()) {
					using (NhSpan dummySpan = span.CreateSpan()) {
						dummySpan.WriteClassAttr("dummyItemListKWLink");
						dummySpan.WriteText("(no keyword)");
					}
					return;
				}
				for (int i = 0; i < keyword.Keywords.Length; i++) {
					if (i != 0)
						span.WriteText("→");
					// Copies the first i + 1 parts into a new keyword, so each link and permission
					// check uses the prefix ending at this part.
					string[] subKeywords = new string[i + 1];
					for (int j = 0; j < i + 1; j++) {
						subKeywords[j] = keyword.Keywords[j];
					}
					FullKeyword subKeyword = new FullKeyword(subKeywords);
					bool isLast = i == keyword.Keywords.Length - 1;
					// An empty authorization ID skips the permission check and links every part.
					// Otherwise, parts without access become plain spans with the dummy class and
					// the same Last suffix rule.
					if (authorizationID == string.Empty || Authorization.HasAccessPermission(authorizationID, subKeyword)) {
						using (NhA a = span.CreateA()) {
							a.WriteClassAttr(isLast ? "itemListKWLinkLast" : "itemListKWLink");
							WriteHrefAttr(a, subKeyword, pageName);
							a.WriteText(keyword.Keywords[i]);
						}
					} else {
						using (NhSpan dummySpan = span.CreateSpan()) {
							dummySpan.WriteClassAttr(isLast ? "dummyItemListKWLinkLast" : "dummyItemListKWLink");
							dummySpan.WriteText(keyword.Keywords[i]);
						}
					}
				}
			}
		}

		private static void writeKeywordCountTable( NhTr tr, FullKeyword keyword, string pageNameForKeyword, long count, string countCaption, string authorizationID )
		{
			using (NhTdBlock parent = tr.CreateTdBlock())
			{
				parent.WriteClassAttr("intable2nd");
				using (NhTable table = parent.CreateTable())
				{
					table.WriteClassAttr("intable");
					using (NhTr innerTr = table.CreateTr())
					{
						using (NhTdInline tdKeyword = innerTr.CreateTdInline())
						{
							tdKeyword.WriteClassAttr("intableKeyword");
							WriteKeyword(tdKeyword, keyword, pageNameForKeyword, authorizationID);
						}
						// A negative count hides the count cell, leaving only the keyword cell.
						if (count >= 0) {
							using (NhTdInline tdCount = innerTr.CreateTdInline())
							{
								tdCount.WriteClassAttr("intableCount");
								tdCount.WriteText(countCaption);
								tdCount.WriteText(" ");
								using (NhSpan countSpan = tdCount.CreateSpan())
								{
									countSpan.WriteClassAttr("countNumber");
									countSpan.WriteText(count.ToString());
								}
								tdCount.WriteText(" count");
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// 内容一覧表 1行分
		/// </summary>
		public static void WriteContentListTr( NhTable table, int number, DateTime date, DateTime lastUpdatedDate, FullKeyword keyword, string pageNameForKeyword, ItemID itemID, long count, string countCaption, string authorizationID )
		{
			// Without an item the subject stays null, which makes the full overload use the
			// keyword-only layout. With an item, its full subject is read from
			// GeneralContentsHandler.
			if (itemID.IsNoItem()) {
				WriteContentListTr( table, number, date, lastUpdatedDate, keyword, pageNameForKeyword, itemID, count, countCaption, false, false, null, authorizationID );
			} else {
				Item item = GeneralContentsHandler.GetItem(itemID);
				WriteContentListTr( table, number, date, lastUpdatedDate, keyword, pageNameForKeyword, itemID, count, countCaption, false, false, item.SubjectFull, authorizationID );
			}
		}

		/// <summary>
		/// 内容一覧表 1行分
		/// </summary>
		public static void WriteContentListTr( NhTable table, int number, DateTime date, DateTime lastUpdatedDate, FullKeyword keyword, string pageNameForKeyword, ItemID itemID, long count, string countCaption, bool isPageHeader, bool emptyTdForLastUpdated, string subject, string authorizationID )
		{
			// A negative number, DateTime.MinValue dates and a null subject with no item each
			// remove their cell. emptyTdForLastUpdated writes a "(なし)" placeholder cell instead,
			// so the columns stay aligned.
			using (NhTr parent = table.CreateTr())
			{
				if(0 <= number) {
					using (NhTdInline tdInline = parent.CreateTdInline())
					{
						tdInline.WriteClassAttr("number");
						tdInline.WriteText("No.");
						tdInline.WriteText(number.ToString());
					}
				}
				if(DateTime.MinValue != date) {
					using (NhTdInline tdInline = parent.CreateTdInline())
					{
						tdInline.WriteClassAttr("date");
						tdInline.WriteText(date.ToString("yyyy年MM月dd日"));
					}
				}
				if (DateTime.MinValue != lastUpdatedDate) {
					using (NhTdInline tdInline = parent.CreateTdInline())
					{
						tdInline.WriteClassAttr("lastUpdatedDate");
						tdInline.WriteText("最終更新 ");
						using (NhSpan span = tdInline.CreateSpan())
						{
							span.WriteClassAttr("contListDate");
							span.WriteText(lastUpdatedDate.ToString("yyyy年MM月dd日"));
						}
					}
				} else if(emptyTdForLastUpdated) {
					using (NhTdInline tdInline = parent.CreateTdInline())
					{
						tdInline.WriteClassAttr("lastUpdatedDate");
						tdInline.WriteText("最終更新");
						using (NhSpan span = tdInline.CreateSpan())
						{
							span.WriteClassAttr("contListDate");
							span.WriteText("(なし)");
						}
					}
				}
				// With no item and no subject, the keyword table sits directly in this row.
				// Otherwise a nested table holds a keyword row and a contents row.
				if (itemID.IsNoItem() && subject == null) {
					writeKeywordCountTable(parent, keyword, pageNameForKeyword, count, countCaption, authorizationID);
				} else {
					using (NhTdBlock tdBlock = parent.CreateTdBlock())
					{
						tdBlock.WriteClassAttr("intable");
						using (NhTable innerTable = tdBlock.CreateTable())
						{
							innerTable.WriteClassAttr("intable");
							using (NhTr keywordTr = innerTable.CreateTr())
							{
								writeKeywordCountTable(keywordTr, keyword, pageNameForKeyword, count, countCaption, authorizationID);
							}
							using (NhTr contentsTr = innerTable.CreateTr())
							{
								// A page header shows the subject as an h1, linked to the item's
								// Content.modf page unless there is no item.
								if(isPageHeader) {
									using (NhTdBlock tdContents = contentsTr.CreateTdBlock())
									{
										tdContents.WriteClassAttr("intableContents");
										using (NhHx hx = tdContents.CreateHx(1))
										{
											hx.WriteClassAttr("contentFullTitle");
											if (itemID.IsNoItem()) {
												hx.WriteText(subject);
											} else {
												using (NhA a = hx.CreateA())
												{
													a.WriteClassAttr("itemListLink");
													WriteHrefAttr(a, FullKeyword.NoKeyword, itemID, "Content.modf", string.Empty);
													a.WriteText(subject);
												}
											}
										}
									}
								} else {
									using (NhTdInline tdContents = contentsTr.CreateTdInline())
									{
										tdContents.WriteClassAttr("intableContents");
										// For these three ID kinds the item is loaded again so
										// that its digest text becomes the cell's title tooltip;
										// other IDs show the subject as unlinked text.
										if (itemID.IsNormalItemID() || itemID.IsAboutKeywordItemID() || itemID.IsCommonNoticeItemID()) {
											Item item = GeneralContentsHandler.GetItem(itemID);
											tdContents.WriteAttribute("title", item.GetDigestText());
											using (NhA a = tdContents.CreateA())
											{
												a.WriteClassAttr("itemListLink");
												WriteHrefAttr(a, FullKeyword.NoKeyword, itemID, "Content.modf", string.Empty);
												a.WriteText(subject);
											}
										} else {
											tdContents.WriteText(subject);
										}
									}
								}
							}
						}
					}
				}
			}
		}


	    /// <summary>
	    /// Drops the first part. Example: {Top, A, B} gives "A→B"; a keyword with one part, {Top},
	    /// gives "Top" through the empty-builder fallback.
	    /// </summary>
	    public static string KeywordToShortHumanReadableString( FullKeyword keyword )
		{
			if (keyword.IsNoKeyword()) {
				return "(no keyword)";
			} else {
				StringBuilder sb = new StringBuilder();
				for (int i = 1; i < keyword.Keywords.Length; i++) {
					if(i != 1)
						sb.Append("→");
					sb.Append(keyword.Keywords[i]);
				}
				if (sb.Length == 0) {
					return keyword.Keywords[0];
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Joins every part inside corner brackets, for example {Top, A, B} gives "【Top→A→B】".
		/// </summary>
		public static string KeywordToHumanReadableString( FullKeyword keyword )
		{
			if (keyword.IsNoKeyword()) {
				return "【(no keyword)】";
			} else {
				StringBuilder sb = new StringBuilder();
				sb.Append("【");
				for (int i = 0; i < keyword.Keywords.Length; i++) {
					if(i != 0)
						sb.Append("→");
					sb.Append(keyword.Keywords[i]);
				}
				sb.Append("】");
				return sb.ToString();
			}
		}

	    public static string BuildPreviewXhtmlFragment( ItemID itemID, string subject, DateTime date, FullKeyword keyword, string text, Item.AttachedFile[] attachedFiles, Item.PeruAsinCollection peruAsinCollection, bool xhtmlFragment )
		{
			// Renders into a standalone div on a StringWriter. The string is read only after the
			// using block has disposed the div.
			StringWriter sw = new StringWriter();
			using (NhDiv div = new NhDiv( sw, null ))
			{
				EBodyType bodyType = xhtmlFragment ? EBodyType.XhtmlFragment : EBodyType.PlaneText;
				// Passes count 0 and preview true, so the header row is not a page header (no h1).
				// The flag picks raw XHTML or plain-text conversion for the body.
				WriteContentBody( div, itemID, 0, date, keyword, subject, text, bodyType, attachedFiles, peruAsinCollection, true );
			}
			return sw.ToString();
		}
		
		/// <summary>
		/// Each line is written raw because MakeAutoAPara already escapes text and builds the
		/// paragraph markup itself.
		/// </summary>
		public static void WritePlainText( NhBlock block, string text )
		{
			StringReader sr = new StringReader(text);
			for(;;) {
				string line = sr.ReadLine();
				if (line == null) { break; }
				block.WriteRawString(MakeAutoAPara(line));
			}
		}

		public static void WritePlainText( XmlWriter writer, string text )
		{
			StringReader sr = new StringReader(text);
			for(;;) {
				string line = sr.ReadLine();
				if (line == null) { break; }
				writer.WriteRaw(MakeAutoAPara(line));
			}
		}
		private static int seekURIEnd( string src, int from )
		{
			while (from < src.Length && src[from] > 32 && src[from] < 127) {
				++from;
			}
			return from;
		}
		/// <summary>
		/// Replaces each tilde with %7E. It is applied only to the href value; the visible link
		/// text keeps the tilde.
		/// </summary>
		private static string fixTilde( string src )
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in src) {
				if (c == '~') {
					sb.Append("%7E");
				} else {
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
		private static string makeAutoAParaSub( string src )
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<p>");
			int from = 0;
			for (;;) {
				int loc = src.IndexOf("http://", from);
				if (loc < 0) {
					// All text outside URLs, and both the href and the link text, go through
					// NhUtil.QuoteText before being added to the raw markup.
					sb.Append(NhUtil.QuoteText(src.Substring(from)));
					break;
				}
				sb.Append(NhUtil.QuoteText(src.Substring(from, loc - from)));
				int end = seekURIEnd(src, loc);
				string uri = src.Substring(loc, end - loc);
				sb.Append("<a href='");
				sb.Append(NhUtil.QuoteText(fixTilde(uri)));
				sb.Append("'>");
				sb.Append(NhUtil.QuoteText(uri));
				sb.Append("</a>");
				// Searching resumes after the URL just linked, so several URLs on one line each
				// become a separate link.
				from = end;
			}
			sb.Append("</p>\r\n");
			return sb.ToString();
		}
		public static string MakeAutoAParaForMopdulaF( string src )
		{
			// Whitespace-only lines become a separator element instead of an empty paragraph. This
			// variant emits the it: element; MakeAutoAPara emits a spaceBetweenPara div instead.
			if (src.Trim().Length == 0) {
				return "<it:whiteSeparatorBetweenParagraphs />\r\n";
			} else {
				return makeAutoAParaSub(src);
			}
		}
		public static string MakeAutoAPara( string src )
		{
			if (src.Trim().Length == 0) {
				return "<div class=\"spaceBetweenPara\"></div>\r\n";
			} else {
				return makeAutoAParaSub(src);
			}
		}

		/// <summary>
		/// Example: Content.modf, F3 and item ID gives Content.modf?id=ID#F3. The ID is not encoded
		/// here, because the whole string is encoded later as the ret value.
		/// </summary>
		private static string createReturnURI( string returnPage, string fragmentID, ItemID itemID )
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(returnPage);
			sb.Append("?id=");
			sb.Append(itemID.ID);
			sb.Append("#");
			sb.Append(fragmentID);
			return sb.ToString();
		}
		
		/// <summary>
		/// Writes one row with a paragraph per visible bitmap attachment, in array order; files
		/// marked DisabledInMenu are skipped.
		/// </summary>
		private static void writeRefersToAttachedBitmapFiles( NhTable table, ItemID itemID, Item.AttachedFile[] attachedFiles )
		{
			using (NhTr tr = table.CreateTr())
			{
				using (NhTdBlock tdblock = tr.CreateTdBlock())
				{
					foreach ( Item.AttachedFile attachedFile in attachedFiles ) {
						if (!attachedFile.DisabledInMenu) {
							if (FileExtentionManager.IsBitmap(attachedFile.FileName)) {
								using (NhP p = tdblock.CreateP()) {
									p.WriteClassAttr("attachMenu");
									CreatePictureMenuItem(p, itemID, attachedFile);
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Same as the bitmap row, but for visible attachments that are not bitmaps, which get
		/// plain download links.
		/// </summary>
		private static void writeRefersToAttachedNormalFiles( NhTable table, ItemID itemID, Item.AttachedFile[] attachedFiles )
		{
			using (NhTr tr = table.CreateTr())
			{
				using (NhTdBlock tdblock = tr.CreateTdBlock())
				{
					foreach ( Item.AttachedFile attachedFile in attachedFiles ) {
						if (!attachedFile.DisabledInMenu) {
							if (!FileExtentionManager.IsBitmap(attachedFile.FileName)) {
								using (NhP p = tdblock.CreateP()) {
									p.WriteClassAttr("attachMenuForNormal");
									CreateNormalMenuItem(p, itemID, attachedFile);
								}
							}
						}
					}
				}
			}
		}
		
		
		private static void writeRefersToAttachedFiles( NhTable table, ItemID itemID, Item.AttachedFile[] attachedFiles )
		{
			// Counts visible files of each kind first, so a row is added only when it would hold
			// at least one entry.
			int normalFileCount = 0;
			int bitmapFileCount = 0;
			foreach ( Item.AttachedFile attachedFile in attachedFiles ) {
				if (!attachedFile.DisabledInMenu) {
					if (FileExtentionManager.IsBitmap(attachedFile.FileName)) {
						++bitmapFileCount;
					} else {
						++normalFileCount;
					}
				}
			}
			if(0 < bitmapFileCount) {
				writeRefersToAttachedBitmapFiles(table, itemID, attachedFiles);
			}
			if(0 < normalFileCount) {
				writeRefersToAttachedNormalFiles(table, itemID, attachedFiles);
			}
		}
		
		
		/// <summary>
		/// XPath steps using the p prefix bound in WritePeruAsinInformation. The array order is the
		/// order of the detail rows, and each name is printed as that row's label.
		/// </summary>
		private static string[] acceptPeruElementNames = new string[] {
			"p:ASIN",
			"p:Artist",
			"p:Author",
			"p:Actor",
			"p:ISBN",
			"p:EAN",
			"p:Label",
			"p:ListPrice/p:FormattedPrice",
			"p:LowestUsedPrice/p:FormattedPrice",
			"p:LowestNewPrice/p:FormattedPrice",
			"p:ProductGroup",
			"p:PublicationDate",
			"p:Publisher",
			"p:Studio"
		};
		
		private static XmlDocument getPeruAsinDocument(string peruAsinCode, string associateID)
		{
			// Retries only on WebException. An attempt runs for counts 0 through 10 with a
			// one-second sleep after each failure, so the eleventh consecutive failure is
			// rethrown. Any other exception passes straight through.
			int count = 0;
			for (;;) {
				try {
					return QueryPeruAsin.GetByHttp(QueryPeruAsin.CreateUriOfQueryingPeruAsin(peruAsinCode, associateID));
				} catch (System.Net.WebException) {
					if(count >= 10) {
						throw;
					}
					Thread.Sleep(new TimeSpan(0, 0, 1));
				}
				++count;
			}
		}
		
		/// <summary>
		/// Static and therefore shared by every caller of this class; it loads product documents
		/// through getPeruAsinDocument.
		/// </summary>
		public static PeruAsinItemCache peruAsinItemCache = new PeruAsinItemCache(new GetPeruAsinDocument(getPeruAsinDocument));
		
		private static void writePeruOrderTable(NhBlock parent, string uri, bool byAssociate)
		{
			using(NhTable table = parent.CreateTable()) {
				table.WriteClassAttr("peruOrder");
				// One row with a logo cell and a text cell holding the order link; the byAssociate
				// flag adds a credit line.
				using(NhTr tr = table.CreateTr()) {
					using(NhTdInline tdLogo = tr.CreateTdInline()) {
						tdLogo.WriteClassAttr("peruLogo");
						tdLogo.WriteImg("perulogo.gif", "Amazon.co.jp(TM) Logo");
					}
					using(NhTdInline tdText = tr.CreateTdInline()) {
						tdText.WriteClassAttr("peruText");
						using(NhSpan span = tdText.CreateSpan()) {
							span.WriteClassAttr("peruOrder");
							span.WriteAText(uri, "この商品を、Amazon.co.jp(TM)より購入する ");
						}
						if(byAssociate) {
							using(NhSpan span = tdText.CreateSpan()) {
								span.WriteClassAttr("supplyText");
								span.WriteText("(by ");
								span.WriteAText("http://www.amazon.co.jp/exec/obidos/subst/associates/join/associates.html/", "Amazon Associate Program");
								span.WriteText(")");
							}
						}
					}
				}
			}
		}

		private static void writePeruAsinErrorTr(NhTable table, string peruAsinCode, string reasonString)
		{
			using (NhTr tr = table.CreateTr()) {
				using (NhTdBlock tdBlock = tr.CreateTdBlock()) {
					tdBlock.WriteHxText(2, "Amazon.co.jpよりの情報の取得に失敗しました (" + peruAsinCode + ")");
					// The reason text is split into lines, one paragraph each, under a heading
					// that names the code.
					StringReader sr = new StringReader(reasonString);
					for(;;) {
						string line = sr.ReadLine();
						if (line == null) { break; }
						tdBlock.WritePText(line);
					}
				}
			}
		}

		public static void WritePeruAsinInformation( NhTable table, string peruAsinCode, string peruAssociateID )
		{
			PeruAsinItem peruItem;
			// Both a thrown exception and an item flagged IsError end with an error row and an
			// early return, so the code below always has a document to read.
			try {
				peruItem = peruAsinItemCache.GetAsinItem( peruAsinCode, System.DateTime.Now, peruAssociateID );
				if(peruItem.IsError) {
					writePeruAsinErrorTr(table, peruAsinCode, peruItem.ErrorMessage);
					return;
				}
			} catch (Exception e) {
				writePeruAsinErrorTr(table, peruAsinCode, e.ToString());
				return;
			}
			XmlNamespaceManager nm = new XmlNamespaceManager(peruItem.PeruDocument.NameTable);
			// Binds the prefix p used in the XPath queries below and in acceptPeruElementNames.
			nm.AddNamespace("p", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
			using (NhTr tr = table.CreateTr()) {
				using (NhTdBlock tdBlock = tr.CreateTdBlock()) {
					string subject = "商品名不詳";
					XmlNodeList nodes = peruItem.PeruDocument.GetElementsByTagName("Title", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
					// Writes an h2 for every Title element found. The subject ends up as the last
					// title, or the fallback text when there is none, and becomes the image alt
					// text.
					foreach( XmlNode node in nodes) {
						using(NhHx hx = tdBlock.CreateHx( 2 )) {
							hx.WriteClassAttr("peruTitle");
							hx.WriteText(node.InnerText);
						}
						subject = node.InnerText;
					}

					using (NhTable innerTable = tdBlock.CreateTable()) {
						innerTable.WriteClassAttr("intable");
						using (NhTr innerTr = innerTable.CreateTr()) {
							XmlNodeList imageNodes = peruItem.PeruDocument.SelectNodes("//p:Item/p:SmallImage/p:URL", nm);
							foreach(XmlNode imageNode in imageNodes) {
								// Only non-empty image URLs get a cell.
								if(imageNode.InnerText.Length != 0) {
									using(NhTdInline tdInline = innerTr.CreateTdInline()) {
										tdInline.WriteClassAttr("peruImage");
										using(NhImg img = tdInline.CreateImg()) {
											img.WriteClassAttr("attachedPicture");
											img.WriteAttribute("src", imageNode.InnerText);
											img.WriteAttribute("alt", subject);
										}
									}
								}
							}

							using (NhTdBlock tdDetails = innerTr.CreateTdBlock()) {
								using (NhTable listTable = tdDetails.CreateTable()) {
									listTable.WriteClassAttr("peruList");
									foreach( string elementName in acceptPeruElementNames ) {
										// The leading // searches the whole document, so an
										// element that occurs several times gives several rows
										// under the same label.
										XmlNodeList elementNodes = peruItem.PeruDocument.SelectNodes("//" + elementName, nm);
										foreach(XmlNode elementNode in elementNodes) {
											using (NhTr listTr = listTable.CreateTr()) {
												using (NhTdInline tdName = listTr.CreateTdInline()) {
													tdName.WriteText(elementName);
												}
												using (NhTdInline tdValue = listTr.CreateTdInline()) {
													tdValue.WriteText(elementNode.InnerText);
												}
											}
										}
									}
								}
								// An associate ID of "*" is treated like an empty one: the order
								// link then carries only the code.
								if (0 < peruAssociateID.Length && peruAssociateID != "*") {
									writePeruOrderTable(tdDetails, "http://www.amazon.co.jp/exec/obidos/ASIN/" + peruAsinCode + "/" + peruAssociateID, true );
								} else {
									writePeruOrderTable(tdDetails, "http://www.amazon.co.jp/exec/obidos/ASIN/" + peruAsinCode, true );
								}
							}
						}
					}
					using (NhP p = tdBlock.CreateP()) {
						p.WriteText("この商品情報は、");
						p.WriteAText("http://www.amazon.co.jp/", "Amazon.co.jp");
						p.WriteText("(TM)より提供された");
						p.WriteText(peruItem.RecievedDateTime.ToString());
						p.WriteText("現在の情報です。");
					}
				}
			}
		}
		
		private static void writePeruAsinInformations( NhTable table, FullKeyword keyword, Item.PeruAsinCollection peruAsinCollection )
		{
			// The section definition for the keyword supplies the associate ID used for every code
			// in the collection. The blocks are written in collection order.
			SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);
			for (int i = 0; i < peruAsinCollection.Count; ++i) {
				WritePeruAsinInformation( table, peruAsinCollection[i], sectionDef.PeruAssociateID );
			}
		}

		/// <summary>
		/// résumé ページのの本文とカウンタを書き込む。（全てのコンテンツに共通）
		/// </summary>
		/// <param name="block"></param>
		/// <param name="itemID"></param>
		/// <param name="count"></param>
		/// <param name="datetime"></param>
		/// <param name="keyword"></param>
		/// <param name="subject"></param>
		/// <param name="body"></param>
		/// <param name="bodyType"></param>
		public static void WriteContentBody( NhBlock block, ItemID itemID, int count, DateTime datetime, FullKeyword keyword, string subject, string body, EBodyType bodyType, Item.AttachedFile[] attachedFiles, Item.PeruAsinCollection peruAsinCollection, bool preview )
		{
			// Outer table layout: a header row, then a body row, then optional attachment rows,
			// then one row per product code.
			using (NhTable table = block.CreateTable())
			{
				using (NhTr tr = table.CreateTr())
				{
					using (NhTdBlock tdblock = tr.CreateTdBlock())
					{
						tdblock.WriteClassAttr("intable");
						using (NhTable headerTable = tdblock.CreateTable())
						{
							headerTable.WriteClassAttr("intableWithBorder");
							// -1 hides the number cell and MinValue hides the last-updated cell.
							// The header is a page header only when this is not a preview, and the
							// empty authorization ID links every keyword part.
							WriteContentListTr(headerTable, -1, datetime, DateTime.MinValue, keyword, "default.modf", itemID, count, "total", !preview, false, subject, string.Empty);
						}
					}
				}
				using (NhTr bodyTr = table.CreateTr())
				{
					using (NhTdBlock tdblock = bodyTr.CreateTdBlock())
					{
						using (NhDiv div = tdblock.CreateDiv())
						{
							// Any body type other than PlaneText is inserted unchanged as raw
							// markup. Plain text is converted line by line with MakeAutoAPara.
							if(bodyType != EBodyType.PlaneText) {
								div.WriteRawString(body);
							} else {
								StringReader sr = new StringReader(body);
								for(;;) {
									string line = sr.ReadLine();
									if (line == null) { break; }
									div.WriteRawString( MakeAutoAPara(line) );
								}
							}
						}
					}
				}
				
				writeRefersToAttachedFiles(table, itemID, attachedFiles);
				writePeruAsinInformations(table, keyword, peruAsinCollection);
			}
		}
		
		/// <summary>
		/// default.aspx用の下位キーワード一覧
		/// </summary>
		/// <param name="keyword"></param>
		/// <param name="doc"></param>
		/// <param name="head"></param>
		public static void WriteChildKeywordsList( FullKeyword keyword, NhQuickDocument doc, string head, string pageName, string authorizationID )
		{
			// When there are no child keywords the method returns before writing the heading.
			IEnumerable<FullKeyword> keywordList = General.EnumerateOneLevelSubKeywordList(keyword);
			if (keywordList.Count() == 0)
				return;
			doc.B.WriteHxText(2, head);
			// The list first holds the latest item IDs of child keywords that have items, sorted
			// ascending. Child keywords without items are appended after them. The loop below
			// reads backwards, so keywords without items come first, followed by item IDs in
			// descending order.
			ArrayList array = new ArrayList();
			foreach (FullKeyword subKeyword in keywordList) {
				ItemID itemID = General.GetLatestItemID(subKeyword);
				if(itemID.IsNoItem() == false) {
					array.Add(itemID);
				}
			}
			array.Sort();
			foreach (FullKeyword subKeyword in keywordList) {
				ItemID itemID = General.GetLatestItemID(subKeyword);
				if(itemID.IsNoItem()) {
					array.Add(subKeyword);
				}
			}
			using (NhTable table = doc.B.CreateTable())
			{
				for(int i = array.Count - 1 ; i >= 0 ; i--) {
					if(array[i] is ItemID) {
						ItemID itemID = (ItemID)array[i];
						FullKeyword itemKeyword = ContentFileAccessLayer.GetFullKeywordFromItemId(itemID);
						// Cuts the item's full keyword to one level below the current keyword.
						// Example: keyword {A} and item keyword {A, B, C} give {A, B}. The item
						// keyword must have at least that many parts.
						string[] childKeywords = new string[keyword.Keywords.Length + 1];
						for(int j = 0 ; j < keyword.Keywords.Length + 1 ; j++) {
							childKeywords[j] = itemKeyword.Keywords[j];
						}
						FullKeyword childKeyword = new FullKeyword(childKeywords);
						// Item rows show the item's date as the last-updated value. Keyword-only
						// rows pass emptyTdForLastUpdated so that they get the "(なし)" placeholder.
						WriteContentListTr(table, -1, DateTime.MinValue, itemID.GetDateOnly(), childKeyword, pageName, ItemID.NoItem, -1, "total", authorizationID);
					} else {
						FullKeyword childKeyword = (FullKeyword)array[i];
						WriteContentListTr(table, -1, DateTime.MinValue, DateTime.MinValue, childKeyword, pageName, ItemID.NoItem, -1, "total", false, true, null, authorizationID);
					}
				}
			}
		}
		
		private static void writePoweredBy( NhBlock block )
		{
			using (NhP p = block.CreateP()) {
				p.WriteText("Powered by ");
				p.WriteAText("http://www.magsite-vendor.example/magsite2/", "MagSite2");
				p.WriteText(" Version 0.21 (Alpha-Test)");
			}
		}

		/// <summary>
		/// The text is not written into the page; it appears only as a PNG image URL from
		/// BitmapText, with the given alt text.
		/// </summary>
		public static void WriteTextByBitmap(NhInline inline, string mailAddress, string alternativeText)
		{
			using(NhImg img = inline.CreateImg()) {
				img.WriteClassAttr("contact");
				img.WriteAttribute("src", BitmapText.GetPictureUrlPng(mailAddress));
				img.WriteAttribute("alt", alternativeText);
			}
		}

		private static void writeContact(NhInline inline, FullKeyword keyword)
		{
			SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);
			inline.WriteText("管理者: ");
			inline.WriteText(sectionDef.AdminstratorName);
			inline.WriteText(" ");
			WriteTextByBitmap(inline, sectionDef.AdminstratorMailAddress, "連絡先");
		}
		
		public static void WriteNormalFooter( NhBlock block, FullKeyword keyword )
		{
			using(NhP parP = block.CreateP()) {
				using(NhA a = parP.CreateA()) {
					WriteHrefAttr(a, keyword, "default.modf");
					a.WriteText("このキーワードの表紙");
				}
				parP.WriteText(" ");
				using(NhA a = parP.CreateA()) {
					WriteHrefAttr(a, keyword, "List.modf");
					a.WriteText("このキーワードのコンテンツ全リスト");
				}
				parP.WriteText(" ");
				parP.WriteAText("default.modf", "サイトの表紙");
			}
			using(NhP parP = block.CreateP()) {
				writeContact(parP, keyword);
				parP.WriteText(" ");
				using (NhA a = parP.CreateA()) {
					WriteHrefAttr(a, keyword, "rss.aspx");
					a.WriteText("このキーワードのRSS1.0形式の情報");
				}
			}
			writePoweredBy(block);
		}

		public static void WriteAdminFooter( NhBlock block, FullKeyword keyword )
		{
			using (NhP parP = block.CreateP()) {
				// Links to this keyword's own pages appear only for a real, non-root keyword. The
				// site-wide links are always written.
				if (!keyword.IsNoKeyword() && !keyword.IsRootKeyword()) {
					using (NhA a = parP.CreateA()) {
						WriteHrefAttr(a, keyword, "Admin.aspx");
						a.WriteText("このキーワードの管理ページ");
					}
					parP.WriteText(" ");
				}
				parP.WriteAText("Admin.aspx", "最上位キーワードの管理ページ");
				parP.WriteText(" ");
				parP.WriteAText("AdminFn.aspx?fn=signout", "ログアウト");
			}
			using (NhP parP = block.CreateP()) {
				if (!keyword.IsNoKeyword() && !keyword.IsRootKeyword()) {
					using (NhA a = parP.CreateA()) {
						WriteHrefAttr(a, keyword, "default.modf");
						a.WriteText("このキーワードの読者向け表紙");
					}
					parP.WriteText(" ");
					using (NhA a = parP.CreateA()) {
						WriteHrefAttr(a, keyword, "List.modf");
						a.WriteText("このキーワードの読者向けコンテンツ全リスト");
					}
					parP.WriteText(" ");
				}
				parP.WriteAText("default.modf", "サイトの読者向け表紙");
			}
			using (NhP parP = block.CreateP()) {
				writeContact(parP, keyword);
			}
			writePoweredBy(block);
		}
		
		public static string BuildKeywordParameter(FullKeyword keyword)
		{
			SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);
			// A section with a non-blank short keyword is addressed as s=short; otherwise the full
			// encoded keyword is sent as kw=. Both values are URL-encoded.
			if (sectionDef.ShortKeyword.Trim().Length == 0) {
				return "kw=" + HttpUtility.UrlEncode(keyword.EncodedKeyword);
			} else {
				return "s=" + HttpUtility.UrlEncode(sectionDef.ShortKeyword);
			}
		}
		
		public static string BuildUrlToAdminMainPage( FullKeyword keyword)
		{
			return "Admin.aspx?" + BuildKeywordParameter(keyword);
		}
		
		public static string BuildUrlToSendingTrackBackProcedure( AWebProcedureFramework.WebProcedureItem webProcitem, ItemID targetItemID, string forceToResendUrl )
		{
			// Always sends fn=proc and the target item ID. forceToResendUrl is added only when it
			// is non-empty. The final URL is built by the web procedure framework.
			NameValueCollection paramsCollection = new NameValueCollection();
			paramsCollection.Add("fn", "proc");
			paramsCollection.Add("id", targetItemID.ID);
			if (forceToResendUrl != string.Empty) {
				paramsCollection.Add("forceToResendUrl", forceToResendUrl);
			}
			return AWebProcedureFramework.WebProcedure.BuildWebProcedureURL( webProcitem, paramsCollection );
		}

		public static string BuildUrlToSendingTrackBackProcedure( AWebProcedureFramework.WebProcedureItem webProcitem, ItemID targetItemID )
		{
			return BuildUrlToSendingTrackBackProcedure( webProcitem, targetItemID, string.Empty );
		}
		public static void WriteTrackBackInfoForUser(
			NhBlock block,
			DateTime date,
			string subject,
			string body,
			string siteName,
			string url )
		{
			using (NhTable table = block.CreateTable())
			{
				table.WriteClassAttr("tbentry");
				using (NhTr tr = table.CreateTr())
				{
					using (NhTdBlock tdblock = tr.CreateTdBlock())
					{
						tdblock.WriteClassAttr("intable");
						using (NhTable headerTable = tdblock.CreateTable())
						{
							headerTable.WriteClassAttr("tbIntableWithBorder");
							using (NhTr headerTr = headerTable.CreateTr())
							{
								using (NhTdInline tdinline = headerTr.CreateTdInline())
								{
									tdinline.WriteClassAttr("tbdate");
									tdinline.WriteText(date.ToString("yyyy年MM月dd日"));
								}
								using (NhTdInline tdinline = headerTr.CreateTdInline())
								{
									tdinline.WriteClassAttr("tb");
									tdinline.WriteText(subject);
								}
								using (NhTdInline tdinline = headerTr.CreateTdInline())
								{
									tdinline.WriteClassAttr("tbfrom");
									using (NhSpan span = tdinline.CreateSpan())
									{
										span.WriteClassAttr("tbfrom");
										span.WriteText("From: ");
									}
									tdinline.WriteText(siteName);
								}
							}
						}
					}
				}
				using (NhTr bodyTr = table.CreateTr())
				{
					using (NhTdBlock tdblock = bodyTr.CreateTdBlock())
					{
						tdblock.WriteClassAttr("tbbody");
						using (NhDiv div = tdblock.CreateDiv())
						{
							// Bodies of 255 characters or more are cut to 252 characters plus
							// "...", 255 in total. Example: a 300-character body becomes 255
							// characters.
							string b = body;
							if (255 <= b.Length)
								b = b.Substring(0, 252) + "...";
							StringReader sr = new StringReader(b);
							ArrayList lines = new ArrayList();
							for (;;) {
								string line = sr.ReadLine();
								if (line == null) { break; }
								lines.Add(line);
							}
							// Every line becomes its own paragraph, and only the last paragraph
							// gets the read-more text. An empty body yields no lines, so it gets
							// no paragraph and no read-more text.
							for (int i = 0 ; i < lines.Count ; i++) {
								using (NhP p = div.CreateP()) {
									p.WriteText((string)lines[i]);
									if(i == lines.Count - 1) {
										p.WriteText(" ");
										// The read-more text is a link only for an absolute http
										// or https URL; anything else is written as plain text.
										if (isHttpUrl(url)) {
											p.WriteAText(url, "続きを読む");
										} else {
											p.WriteText("続きを読む");
										}
									}
								}
							}
						}
					}
				}
			}
		}
		
		private static bool isHttpUrl( string url )
		{
			// Returns false for null, relative or unparsable URLs and for schemes other than http
			// and https.
			Uri uri;
			return url != null
				&& Uri.TryCreate(url, UriKind.Absolute, out uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}
		
		private static void appendAdditionalItems( StringBuilder sb, PeruAsinItem peruItem, string elementName )
		{
			// Matches the element's local name in the service namespace anywhere in the document.
			// The comma depends on the builder being non-empty, so it separates entries from
			// earlier calls and earlier codes too.
			foreach( XmlNode node in peruItem.PeruDocument.GetElementsByTagName(elementName, "http://webservices.amazon.com/AWSECommerceService/2011-08-01")) {
				if (0 < sb.Length) {
					sb.Append(", ");
				}
				sb.AppendFormat("{0}", node.InnerText);
			}
		}
		
		public static string GetAdditionalTitle( Item item, string peruAssociateID )
		{
			// Collects Title, Author and Publisher values from every representative code, joined
			// with commas. A lookup failure for any code returns an empty string, dropping the
			// text gathered for earlier codes.
			if(0 == item.RepresentPeruAsin.Count) {
				return "";
			}
			StringBuilder sb = new StringBuilder();
			foreach( string peruAsinCode in item.RepresentPeruAsin) {
				PeruAsinItem peruItem;
				try {
					peruItem = peruAsinItemCache.GetAsinItem(peruAsinCode, System.DateTime.Now, peruAssociateID);
				} catch (Exception e) {
					sb.AppendFormat("[ASIN情報が取得できません:{0} {1}]", peruAsinCode, e.Message);
					return "";
				}
				if(peruItem.IsError) {
					sb.AppendFormat("[ASIN情報が取得できません:{0}]", peruAsinCode);
					return "";
				}
				appendAdditionalItems(sb, peruItem, "Title");
				appendAdditionalItems(sb, peruItem, "Author");
				appendAdditionalItems(sb, peruItem, "Publisher");
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Adds the comma only when both parts are non-empty: ("T", "X") gives "T, X", ("", "X")
		/// gives "X", ("T", "") gives "T".
		/// </summary>
		public static string BuildSubject( string subject, string additionalSubject )
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(subject);
			if (0 < subject.Length && 0 < additionalSubject.Length) {
				sb.Append(", ");
			}
			if (0 < additionalSubject.Length) {
				sb.Append(additionalSubject);
			}
			return sb.ToString();
		}

		public static ArrayList CreateCategoryFullList( Item item, ArrayList baseList )
		{
			// Works on a shallow clone, so the caller's base list is not changed.
			ArrayList result = (ArrayList)baseList.Clone();
			// Adds asin- entries from the three code lists in this order; a code that appears in
			// more than one list is added more than once.
			foreach (string asin in item.PeruAsin) {
				result.Add("asin-" + asin);
			}
			foreach (string asin in item.EmbeddedPeruAsin) {
				result.Add("asin-" + asin);
			}
			foreach (string asin in item.RepresentPeruAsin) {
				result.Add("asin-" + asin);
			}
			return result;
		}
	}
}
