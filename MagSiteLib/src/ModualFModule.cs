/*
 * Builds the fragments of an intermediate XML page, one fragment per static handler, through a
 * caller-supplied XmlWriter. The fragments cover site and administrator details, content bodies
 * with their picture and file menus, new, most-read and same-category lists, keyword trees in
 * several markup styles, product (Peru) panels, trackbacks, ad and search blocks, and book lists.
 * Each public handler casts its untyped parameter list to a NameValueCollection and resolves a
 * keyword or an item from the query. It then reads titles and per-section settings from the
 * SectionDef for that keyword and writes elements, mostly in the Interim namespace. Shared helpers
 * such as writeItem, writeKeywordItem, writeInterimKeyword and contentMainCommon give list entries
 * and content bodies one common shape. ContentMainHandler also records a page access in
 * ContentAccessRanking before it writes anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using XhtmlSynthesizer;

namespace MagSiteLib
{
    /// <summary>
    /// Has only static members and holds no per-instance state. Each handler is independent of the
    /// others, apart from the static comparer below and the shared caches and rankings it reads.
    /// </summary>
    public class ModualFModule
    {
        /// <summary>
        /// Shared, stateless comparer that createLatestItemIDList uses to sort ItemIDs into
        /// descending order.
        /// </summary>
        private static IComparer reverseComparer = new reverseComparerClass();

        /// <summary>
        /// Window for the new-contents list. An entry whose date is on or after midnight two days
        /// before today stays in the list even past the item limit.
        /// </summary>
        private static readonly TimeSpan TwoDaySpan = TimeSpan.FromDays(2);

        /// <summary>
        /// 新着コンテンツに表示する項目の最大数。
        /// </summary>
        private const int newContentsItems = 9;

        /// <summary>
        /// よく読まれたコンテンツに表示する項目の最大数。
        /// </summary>
        private const int topContentsItems = 9;

        /// <summary>
        /// Reverses the elements' own IComparable order by comparing y with x. For example,
        /// Compare(1, 2) returns 2.CompareTo(1) = 1, so 2 sorts ahead of 1. A y that is not
        /// IComparable makes the cast throw.
        /// </summary>
        private class reverseComparerClass : IComparer
        {
            int IComparer.Compare(object x, object y)
            {
                return ((IComparable)y).CompareTo(x);
            }
        }

        /// <summary>
        /// Evaluates a named page condition. Only "hyosi" is checked, and it is false only when the
        /// section's HideHyosi flag is set. Any other condition name gives true.
        /// </summary>
        public static bool CheckCondition(string conditionName, object paramList, string id)
        {
            if (conditionName == "hyosi")
            {
                NameValueCollection parameters = paramList as NameValueCollection;
                // A query without a keyword falls back to the root keyword, so the root section's
                // HideHyosi setting decides the condition.
                FullKeyword keyword = URIQueryParser.ParseKeyword(parameters, FullKeyword.NoKeyword);
                if (keyword == FullKeyword.NoKeyword)
                {
                    keyword = FullKeyword.RootKeyword;
                }
                SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);
                if (sectionDef.HideHyosi)
                {
                    return false;
                }
            }

            return true;
        }

        #region PageInfo

        /// <summary>
        /// Writes the administrator's name and e-mail, the site name, an optional maps key and an
        /// rss element. The keyword comes from the query first, then from the requested item's
        /// keyword, then from the root keyword.
        /// </summary>
        public static bool PageInfoHandler(XmlWriter writer, object paramList, string id)
        {
            // Runs before any content lookup in this handler.
            CompatibleContDir.SetupCompatibleContDir();

            NameValueCollection parameters = paramList as NameValueCollection;
            FullKeyword keyword = URIQueryParser.ParseKeyword(parameters, FullKeyword.NoKeyword);
            // The item is fetched even when the query names a keyword. Here it is used only as the
            // second source of the keyword.
            Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));
            if (keyword == FullKeyword.NoKeyword)
            {
                keyword = item.Keyword;
                if (keyword == FullKeyword.NoKeyword)
                {
                    keyword = FullKeyword.RootKeyword;
                }
            }
            SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);

			// Opens the administrator element with the "it" prefix bound to the Interim namespace.
			writer.WriteStartElement("it", "administrator", Namespace.Interim);
            writer.WriteElementString("name", Namespace.Interim, sectionDef.AdminstratorName);
            writer.WriteStartElement("email", Namespace.Interim);
            // The address is written three ways: as a PNG image URI, as a GIF image URI, and as
            // plain text inside the element.
            writer.WriteAttributeString("pngImageUri", BitmapText.GetPictureUrlPng(sectionDef.AdminstratorMailAddress));
            writer.WriteAttributeString("gifImageUri", BitmapText.GetPictureUrlGif(sectionDef.AdminstratorMailAddress));
            writer.WriteString(sectionDef.AdminstratorMailAddress);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteElementString("siteName", Namespace.Interim, sectionDef.Title);
            // The key is emitted only when its trimmed value is non-empty and is not "*". The
            // value written is the untrimmed setting.
            if (sectionDef.GoogleMapsKey.Trim().Length > 0 && sectionDef.GoogleMapsKey.Trim() != "*")
            {
                writer.WriteElementString("googleMapsKey", Namespace.Interim, sectionDef.GoogleMapsKey);
            }

			// The rssURI element inside rss is written empty, in the WordReference namespace, and
			// carries no content from this handler.
			writer.WriteStartElement("rss", Namespace.Interim);
			writer.WriteStartElement("rssURI", Namespace.WordReference);
			writer.WriteEndElement();
			writer.WriteEndElement();

            return true;
        }

        #endregion PageInfo

        #region System

        /// <summary>
        /// Writes a prev or next entry only for a normal item ID, so NoItem and special IDs produce
        /// no element. The item's own keyword is passed as the omitted keyword, so writeItem skips
        /// the keyword trail. This keeps writeInterimKeyword from nesting trails inside trails.
        /// </summary>
        private static void writeNextPrevItem(XmlWriter writer, ItemID itemID, string elementLocalName)
        {
            if (itemID.IsNormalItemID())
            {
                // Recent counts are read from today's ranking for the item's own keyword.
                DateTime accessCountDate = DateTime.Today;
                Item item = ContentFileAccessLayer.GetItem(itemID);
                long allAccessCount = ContentAccessRanking.GetTotalAccess(item.ItemID);
                long recentlyAccessCount = ContentAccessRanking.GetAccessRanking(item.Keyword, accessCountDate).GetCount(item.ItemID);
                // A rank of -1 suppresses the rank element.
                writeItem(writer, elementLocalName, item, -1, allAccessCount, recentlyAccessCount, item.Keyword);
            }
        }

        /// <summary>
        /// Writes one size choice. The suggestedSize attribute appears only on the entry matching
        /// the suggested index.
        /// </summary>
        private static void writeSizeElement(XmlWriter writer, int width, int height, bool suggested)
        {
			writer.WriteStartElement("size", Namespace.Interim);
            writer.WriteAttributeString("width", width.ToString());
            writer.WriteAttributeString("height", height.ToString());
            if (suggested)
            {
                writer.WriteAttributeString("suggestedSize", "true");
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one menu element per attached file whose DisabledInMenu is false and whose bitmap
        /// status matches forBitmap. contentMainCommon calls this twice, so all picture menus come
        /// before all other file menus. Pictures get a thumbnail URI and a list of sizes; other
        /// files get a download URI.
        /// </summary>
        private static void writeRefersToAttachedFiles(XmlWriter writer, ItemID itemID, Item.AttachedFile[] attachedFiles, bool forBitmap)
        {
            foreach (Item.AttachedFile attachedFile in attachedFiles)
            {
                if (!attachedFile.DisabledInMenu)
                {
                    bool isBitmap = FileExtentionManager.IsBitmap(attachedFile.FileName);
                    if (forBitmap == isBitmap)
                    {
                        string elementname = isBitmap ? "pictureFileMenu" : "attachedFileMenu";
                        writer.WriteStartElement("it", elementname, Namespace.Interim);
                        // The file number links the menu entry to the attachment.
                        writer.WriteAttributeString("fileNumber", attachedFile.Number.ToString());

                        if (!isBitmap)
                        {
                            // Non-picture files are linked with size 0.
                            writer.WriteElementString("uri", Namespace.Interim, WriteLib.CreateAttachedFileURI(itemID, attachedFile.FileName, 0));
                        }

                        writer.WriteElementString("description", Namespace.Interim, attachedFile.Name);

                        if (isBitmap)
                        {
                            // widths[0] is read unconditionally below, so the resize list must
                            // hold at least one width.
                            int[] widths = ResizeManager.GetResizeWidths();

                            writer.WriteStartElement("thumbNailUri", Namespace.Interim);
                            int size;
                            // The thumbnail uses the first resize width only when the picture is
                            // wider than it. Otherwise the size is 0, the same value used for
                            // non-picture links.
                            if (attachedFile.PixelSize.Width > widths[0])
                            {
                                size = widths[0];
                            }
                            else
                            {
                                size = 0;
                            }
                            string uri = WriteLib.CreateAttachedFileURI(itemID, attachedFile.FileName, size);
                            writer.WriteString(uri);
                            writer.WriteEndElement();

                            writer.WriteStartElement("sizes", Namespace.Interim);

                            // サイズ切り替えリンクの書き出し
                            int suggested = WriteLib.SuggestedPictureIndex(attachedFile.PixelSize.Width, widths);
                            int i;
                            // Lists every resize width up to the first width that is at least as
                            // wide as the picture. For example, with widths {160, 320, 640} and a
                            // 500x400 picture, the loop writes 160x128 and 320x256, breaks at i =
                            // 2, and then writes 500x400. A zero-width picture breaks at i = 0,
                            // before any division.
                            for (i = 0; i < widths.Length; i++)
                            {
                                if (widths[i] >= attachedFile.PixelSize.Width)
                                {
                                    break;
                                }
                                // The scaled height uses integer division and truncates. For
                                // example, 400 * 320 / 500 = 256.
                                writeSizeElement(writer, widths[i], attachedFile.PixelSize.Height * widths[i] / attachedFile.PixelSize.Width, suggested == i);
                            }
                            // After the loop, i equals the number of smaller widths written, so
                            // "suggested == i" flags the original-size entry.
                            writeSizeElement(writer, attachedFile.PixelSize.Width, attachedFile.PixelSize.Height, suggested == i);

                            // </sizes
                            writer.WriteEndElement();
                        }

                        // </Itemエレメント///
                        writer.WriteEndElement();
                    }
                }
            }
        }

        /// <summary>
        /// Writes a product item that holds an error element instead of product data. The title
        /// carries the product code.
        /// </summary>
        private static void writePeruAsinError(XmlWriter writer, string peruAsinCode, string reasonString)
        {
            writer.WriteStartElement("item", Namespace.Interim);
            writer.WriteStartElement("error", Namespace.Interim);

            writer.WriteElementString("title", Namespace.Interim, "Amazon.co.jpよりの情報の取得に失敗しました (" + peruAsinCode + ")");

            // An empty reason writes no body element. Otherwise each line of the reason becomes
            // its own XHTML paragraph.
            if (reasonString.Length > 0)
            {
                writer.WriteStartElement("body", Namespace.Interim);
                StringReader reader = new StringReader(reasonString);
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    writer.WriteElementString("p", Namespace.XHTML, line);
                }
                writer.WriteEndElement();
            }

            // errorエレメント終了
            writer.WriteEndElement();

            // Itemエレメント終了
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one product item from the shared product cache, which is keyed by code, the
        /// current time and the associate ID. Both an error result and a thrown exception become an
        /// error item; for an exception the full exception text is used as the reason. Only the
        /// cache lookup is inside the try; failures while writing the successful item propagate to
        /// the caller.
        /// </summary>
        private static void writePeruAsinInformation(XmlWriter writer, string peruAsinCode, string peruAssociateID)
        {
            PeruAsinItem asinItem = null;
            try
            {
                asinItem = WriteLib.peruAsinItemCache.GetAsinItem(peruAsinCode, DateTime.Now, peruAssociateID);
                if (asinItem.IsError)
                {
                    writePeruAsinError(writer, peruAsinCode, asinItem.ErrorMessage);
                    return;
                }
            }
            catch (Exception exc)
            {
                writePeruAsinError(writer, peruAsinCode, exc.ToString());
                return;
            }

            writer.WriteStartElement("item", Namespace.Interim);

            // Adds a namespace declaration attribute for the RestofAmazon namespace on the item
            // element.
            writer.WriteAttributeString("xmlns", null, Namespace.RestofAmazon);

            // The associate flag is true only when the associate ID is non-empty and is not "*".
            // It is written as lowercase "true" or "false".
            bool associateEnabled = peruAssociateID.Length > 0 && peruAssociateID != "*";
            XmlNodeList nodes = asinItem.PeruDocument.GetElementsByTagName("DetailPageURL", Namespace.RestofAmazon);
            // The purchase link is the text of the first DetailPageURL element in the cached
            // document, or "" when there is none.
            string purchaseLink = nodes.Count == 0 ? "" : nodes[0].InnerText;

            writer.WriteElementString("peruPurchaseLink", Namespace.Interim, purchaseLink);
            writer.WriteElementString("peruEnableAssociate", Namespace.Interim, associateEnabled.ToString().ToLower());
            // The received time is formatted with the default DateTime.ToString, so the text
            // follows the current culture.
            writer.WriteElementString("recievedDateTime", Namespace.Interim, asinItem.RecievedDateTime.ToString());

            // Copies the cached document's root element into the output as raw XML, without
            // escaping or checks by the writer.
            writer.WriteRaw(asinItem.PeruDocument.DocumentElement.OuterXml);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one product item per code, in array order, all using the associate ID of the
        /// given keyword's section. An empty array returns before the section lookup.
        /// </summary>
        private static void writePeruAsinInformations(XmlWriter writer, FullKeyword keyword, string[] peruAsinCollection)
        {
            if (peruAsinCollection.Length == 0)
            {
                return;
            }

            SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);

            for (int i = 0; i < peruAsinCollection.Length; i++)
            {
                writePeruAsinInformation(writer, peruAsinCollection[i], sectionDef.PeruAssociateID);
            }
        }

        public static bool SystemInfoHandler(XmlWriter writer, object paramList, string id)
        {
            writer.WriteStartElement("body", Namespace.Interim);

            writer.WriteStartElement("p", Namespace.XHTML);
            writer.WriteString("Powered by ");
			writer.WriteStartElement("a", Namespace.XHTML);
			writer.WriteAttributeString("href", "http://www.sellavio.co.jp/magsite2/");
			writer.WriteString("MagSite2");
			writer.WriteEndElement();
			writer.WriteString(" Version 0.21 (Alpha-Test) ");
			writer.WriteStartElement("copyright", Namespace.WordReference);
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndElement();

            return true;
        }

        #endregion System

        #region Content

        /// <summary>
        /// Writes the keyword trail. A keyword with n levels yields n item elements, one per
        /// prefix. For example, {A, B, C} gives items for [A], [A, B] and [A, B, C], titled A, B
        /// and C. Each item is coded with the trimmed ShortKeyword of that prefix's section. An
        /// empty keyword path yields an empty keyword element.
        /// </summary>
        private static void writeInterimKeyword(XmlWriter writer, FullKeyword keyword, ItemID itemID)
        {
            // <keyword///
            writer.WriteStartElement("keyword", Namespace.Interim);

            for (int i = 0; i < keyword.Keywords.Length; i++)
			{
                writer.WriteStartElement("item", Namespace.Interim);

                // キーワェーヅのパーシャを作る
                string[] newKeywords = new string[i+1];
                for (int j = 0; j < i + 1; j++)
                {
                    newKeywords[j] = keyword.Keywords[j];
                }
                FullKeyword newKeyword = new FullKeyword(newKeywords);
				SectionDef sectionDef = SectionDefManager.GetSectionDef(newKeyword);

                writer.WriteAttributeString("code", sectionDef.ShortKeyword.Trim());
                writer.WriteAttributeString("class", "normal");
                writer.WriteElementString("title", Namespace.Interim, keyword.Keywords[i]);

                // Prev and next entries are added only when a real item ID is passed. Within this
                // class only ContentNavigationHandler passes one; every other caller passes
                // NoItem.
                if (!itemID.IsNoItem())
                {
                    // Neighbours are searched within the prefix keyword. A deeper level therefore
                    // gives a narrower prev/next chain than a shallower one.
                    ItemID prevItemID = General.GetPrevItemIDByKeyword(itemID, newKeyword);
                    writeNextPrevItem(writer, prevItemID, "prev");

                    ItemID nextItemID = General.GetNextItemIDByKeyword(itemID, newKeyword);
                    writeNextPrevItem(writer, nextItemID, "next");
                }

				writer.WriteEndElement();						
			}

			// </keyword///
			writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a full content body: ID, title, and for ordinary items the date, author, keyword
        /// trail and access counts. Then comes the rendered body and the picture and file menus.
        /// About-keyword and common-notice items skip the date, author, trail and counts. The
        /// method always returns true, and its callers return that value.
        /// </summary>
        private static bool contentMainCommon(XmlWriter writer, Item item, DateTime today)
        {
            bool isSpecialItem = item.ItemID.IsAboutKeywordItemID() || item.ItemID.IsCommonNoticeItemID();

            writer.WriteElementString("contentID", Namespace.Interim, item.ItemID.ID);

			//◆コンテント内容///
			writer.WriteElementString("title", Namespace.Interim, item.SubjectFull);
            if (!isSpecialItem)
            {
                // Date, author and trail are written only for ordinary items.
                MagSiteLibUtil.WriteDateString(writer, item.Date);

                writer.WriteStartElement("author", Namespace.Interim);
                // The author shown is the administrator of the item's own section, not of the
                // section named in the query.
                SectionDef sectionDef = SectionDefManager.GetSectionDef(item.Keyword);
                writer.WriteElementString("name", Namespace.Interim, sectionDef.AdminstratorName);
                writer.WriteStartElement("email", Namespace.Interim);
                writer.WriteAttributeString("pngImageUri", BitmapText.GetPictureUrlPng(sectionDef.AdminstratorMailAddress));
                writer.WriteAttributeString("gifImageUri", BitmapText.GetPictureUrlGif(sectionDef.AdminstratorMailAddress));
                writer.WriteString(sectionDef.AdminstratorMailAddress);
                writer.WriteEndElement();
                writer.WriteEndElement();

                // ◇キーワェード
                writeInterimKeyword(writer, item.Keyword, ItemID.NoItem);
            }

            if (!isSpecialItem)
            {
                // Counts use the caller's "today" so that a single request reads one consistent
                // day.
                long allAccessCount = ContentAccessRanking.GetTotalAccess(item.ItemID);
                writer.WriteElementString("totalAccessCount", Namespace.Interim, allAccessCount.ToString());

                long recentlyAccessCount = ContentAccessRanking.GetAccessRanking(item.Keyword, today).GetCount(item.ItemID);
                writer.WriteElementString("recentlyAccessCount", Namespace.Interim, recentlyAccessCount.ToString());
            }

            // ◇本文
            writer.WriteStartElement("body", Namespace.Interim);

            // By default the menus below use the item's own attachment array. The MagML branch
            // replaces it with clones.
            Item.AttachedFile[] attachedFiles = item.AttachedFiles;

            if (item.BodyType == EBodyType.MagML)
            {
                // ◆ピクチャーとファイルを書き換えてしまうためクローン作成
                attachedFiles = new Item.AttachedFile[item.AttachedFiles.Length];
                for (int i = 0; i < attachedFiles.Length; i++)
                {
                    attachedFiles[i] = (Item.AttachedFile)item.AttachedFiles[i].Clone();
                }

                ///////////////////////////////////////////
                // MAGML ///
                /////////////////////////////////////////
				
				// ◆コンパイル
                MagAttachedFileInformations attachedInfo = new MagAttachedFileInformations(item.ItemID, attachedFiles);
				MagML magML = new MagML();
				magML.Compile(item.Body, attachedInfo, true);

                // The compiled body is written raw, without escaping or checks by the writer.
                writer.WriteRaw(magML.RenderedBody);
            }
            else if (item.RenderedBody.Length > 0)
            {
                writer.WriteRaw(item.RenderedBody);
            }
            else
            {
                // ◆プレーンテキストをXHTMLにレンダリングする
                if (item.BodyType != EBodyType.PlaneText)
                {
                    // XHTMLの場合 (XML DocumentFragment)
                    writer.WriteRaw(item.Body);
                }
                else
                {
                    // プレーンテキストの場合
                    StringReader reader = new StringReader(item.Body);
                    while (true)
                    {
                        string line = reader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        // Each line is converted and written separately, so converted markup
                        // cannot span a line break. An empty body writes nothing here.
                        writer.WriteRaw(WriteLib.MakeAutoAParaForMopdulaF(line));
                    }
                }
            }

            // ◆メニュー///
			// ◇画像ファイル
			writeRefersToAttachedFiles(writer, item.ItemID, attachedFiles, true);

			// ◇ピクチャー以外の添付ファイル
			writeRefersToAttachedFiles(writer, item.ItemID, attachedFiles, false);

            /////</メニュー◆//

            // ◆本文</body//
            writer.WriteEndElement();

            return true;
        }

        /// <summary>
        /// Renders the item from the query without recording an access. A request that resolves to
        /// no item writes nothing.
        /// </summary>
        public static bool AboutKeywordContentHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;

            Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));
            if (item.ItemID.IsNoItem())
            {
                return true;
            }

			return contentMainCommon(writer, item, DateTime.Today);
        }

        /// <summary>
        /// Renders the requested item and may first record one access for it. There is no NoItem
        /// check here, so whatever GetItem returns is rendered.
        /// </summary>
        public static bool ContentMainHandler(XmlWriter writer, object paramList, string id)
        {
            // Captured once so that recording and display use the same day.
            DateTime today = DateTime.Today;

			NameValueCollection parameters = paramList as NameValueCollection;

			Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));

            // mf_dが無いか数でない時は1と同じく数える
            int mfD;
            if (!int.TryParse(parameters["mf_d"], out mfD) || mfD == 1)
            {
                // Requests without a referer count. A referer that contains "Pic.aspx"
                // (case-sensitive match) does not.
                if (parameters["HTTP_REFERER"] == null || parameters["HTTP_REFERER"].IndexOf("Pic.aspx") < 0)
                {
                    // 総合お知らせ、トップページお知らせのアクセスカウントは記録しない
                    if (!item.ItemID.IsAboutKeywordItemID() && !item.ItemID.IsCommonNoticeItemID())
                    {
                        // アクセスカウント記録ブラウザ扱い
                        ContentAccessRanking.AppendAccessedDate(item.ItemID, DateTime.Now, 1);
                    }
                }
            }

            return contentMainCommon(writer, item, today);
        }

        #endregion Content

        #region CoverPage

        /// <summary>
        /// Writes the section icon, the section title and the keyword trail for the query's
        /// keyword.
        /// </summary>
        public static bool CoverPageHeadHandler(XmlWriter writer, object paramList, string id)
        {
			NameValueCollection parameters = paramList as NameValueCollection;

			FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters);
            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            writer.WriteElementString("iconPicture", Namespace.Interim, sectionDef.TitlePictureURI);
            writer.WriteElementString("title", Namespace.Interim, sectionDef.Title);
            writeInterimKeyword(writer, fullKeyword, ItemID.NoItem);

            return true;
        }

        #endregion CoverPage

        #region Hf

        /// <summary>
        /// Always writes one body element. Plain text goes through WritePlainText and XhtmlByText
        /// is copied raw. Any other body type writes a paragraph that names the type and says it
        /// cannot be used for a user-defined header or footer.
        /// </summary>
        private static void userDefinedHeaderFooterHandler(XmlWriter writer, EBodyType bodyType, string text)
        {
            writer.WriteStartElement("body", Namespace.Interim);
            switch (bodyType)
            {
                case EBodyType.PlaneText:
                    WriteLib.WritePlainText(writer, text);
                    break;

                case EBodyType.XhtmlByText:
                    writer.WriteRaw(text);
                    break;

                default:
                    writer.WriteElementString("p", Namespace.XHTML, bodyType.ToString() + "はユーザー定義ヘッダー/フッターには使用できないタイプです。");
                    break;
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Uses the header text and type of the query keyword's section.
        /// </summary>
        public static bool UserDefinedHeaderHandler(XmlWriter writer, object paramList, string id)
        {
			NameValueCollection parameters = paramList as NameValueCollection;

			FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters);
            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            userDefinedHeaderFooterHandler(writer, sectionDef.HeadTextType, sectionDef.HeadText);

            return true;
        }

        /// <summary>
        /// Same as the header handler, but with the section's footer text and type.
        /// </summary>
        public static bool UserDefinedFooterHandler(XmlWriter writer, object paramList, string id)
        {
			NameValueCollection parameters = paramList as NameValueCollection;

			FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters);
            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            userDefinedHeaderFooterHandler(writer, sectionDef.FootTextType, sectionDef.FootText);

            return true;
        }

        #endregion Hf

        #region ContentsList

        /// <summary>
        /// Shorthand for writeItem with the element name "item".
        /// </summary>
        private static void writeItem(XmlWriter writer, Item item, int rank, long totalAccessCount, long recentlyAccessCount, FullKeyword omitKeyword)
        {
            writeItem(writer, "item", item, rank, totalAccessCount, recentlyAccessCount, omitKeyword);
        }

        /// <summary>
        /// Writes one list entry. A rank is written only when it is above 0, and each count only
        /// when it is 0 or more, so callers pass -1 to suppress them. The keyword trail is written
        /// only when the item's encoded keyword differs from omitKeyword. This hides the trail when
        /// an entry is listed under its own keyword.
        /// </summary>
        private static void writeItem(XmlWriter writer, string elementLocalName, Item item, int rank, long totalAccessCount, long recentlyAccessCount, FullKeyword omitKeyword)
        {
            // ◆Item///
            writer.WriteStartElement(elementLocalName, Namespace.Interim);

			// The finally block closes the entry even when a lookup throws, so the writer's
			// element stack stays balanced for whatever handles the exception.
			try
			{
                if (rank > 0)
                {
                    writer.WriteElementString("rank", Namespace.Interim, rank.ToString());
                }

				writer.WriteElementString("contentID", Namespace.Interim, item.ItemID.ID);

                // ；タイトル
                writer.WriteElementString("title", Namespace.Interim, item.SubjectFull);

				MagSiteLibUtil.WriteDateString(writer, item.Date);

				// ；キーワェード
                if (omitKeyword.EncodedKeyword != item.Keyword.EncodedKeyword)
                {
                    writeInterimKeyword(writer, item.Keyword, ItemID.NoItem);
                }

				//； ダイジェスト
                writer.WriteElementString("summary", Namespace.Interim, item.GetDigestText());

                if (totalAccessCount >= 0)
                {
                    writer.WriteElementString("totalAccessCount", Namespace.Interim, totalAccessCount.ToString());

                }
                if (recentlyAccessCount >= 0)
                {
                    writer.WriteElementString("recentlyAccessCount", Namespace.Interim, recentlyAccessCount.ToString());
                }
			}
			finally
			{
				// ;/Item
				writer.WriteEndElement();
			}
        }

        /// <summary>
        /// ◇キーワードだけ
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="keyword"></param>
        /// <param name="rank"></param>
        /// <param name="lastUpdatedDate"></param>
        private static void writeKeywordItem(XmlWriter writer, FullKeyword keyword, int rank, DateTime lastUpdatedDate)
        {
            // ◆Item///
            writer.WriteStartElement("item", Namespace.Interim);

            // DateTime.MinValue marks a keyword without content, and no date element is written
            // for it.
            try
            {
                if (rank > 0)
                {
                    // ◇ランク
                    writer.WriteElementString("rank", Namespace.Interim, rank.ToString());
                }

                // ◇更新された時間
                if (lastUpdatedDate != DateTime.MinValue)
                {
                    // Year, month and day are written zero-padded, each followed by its Japanese
                    // unit character.
                    writer.WriteElementString("lastUpdatedDate", Namespace.Interim, lastUpdatedDate.ToString("yyyy年MM月dd日"));
                }

                // ▽キーワード
                writeInterimKeyword(writer, keyword, ItemID.NoItem);

            }
            finally
            {
                // ;/Item
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Lists recent content from all entries, or from the keyword and its sub-keywords. An
        /// empty source writes nothing. Otherwise a title and a referList are written, with today's
        /// counts for each normal item.
        /// </summary>
        public static bool NewContentsListHandler(XmlWriter writer, object paramList, string id)
        {
            DateTime today = DateTime.Today;

            NameValueCollection parameters = paramList as NameValueCollection;

            FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters);
            IEnumerable<ContentEntry> contentEntries;
            if (fullKeyword.IsNoKeyword())
            {
                contentEntries = ContentFileAccessLayer.EnumerateContentEntries();
            }
            else
            {
                contentEntries = ContentFileAccessLayer.EnumetateItemIDsIncludingSubKeywords(fullKeyword);
            }

            // FirstOrDefault is only an emptiness test, so an empty source writes no title.
            if (contentEntries.FirstOrDefault() == null)
            {
                // 一件もキーワード内につじまにコンテント無し
                return true;
            }

            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            // ◆出力見出し] -- 本日の新着情報<sectionDef///
            writer.WriteElementString("title", Namespace.Interim, sectionDef.NewContentsTitle);

            // ◆リファー一覧///
            writer.WriteStartElement("referList", Namespace.Interim);

            try
            {
                // The cutoff is midnight two days before today, so an entry from any time on that
                // day passes the date test.
                DateTime limitDate = DateTime.Today.Subtract(TwoDaySpan);
                // 二日以内のアイテムか、指定個数までのアイテムが続く間だけ出力
                var query = contentEntries.Select((entry, index) => new { entry, index })
                            .TakeWhile(c => c.entry.ID.GetDateTime() >= limitDate || c.index < newContentsItems);

				foreach (var c in query)
				{

					ItemID itemID = c.entry.ID;

                    DateTime dateTime = itemID.GetDateTime();

                    Item item = c.entry.Item;
					if (item.ItemID.IsNormalItemID())
					{
                        // The omitted keyword is the listed keyword, so an entry under exactly
                        // that keyword gets no trail and an entry from a sub-keyword does.
                        writeItem(writer, item, -1, ContentAccessRanking.GetTotalAccess(item.ItemID), ContentAccessRanking.GetAccessRanking(item.Keyword, today).GetCount(item.ItemID), fullKeyword);
					}
				}
            }
            finally
            {
                // 要素終わり /referList
                writer.WriteEndElement();
            }

            return true;
        }

        /// <summary>
        /// Lists up to 9 items from today's ranking for the query keyword. Each is written with a
        /// 1-based rank, its total count and its ranking points. An empty ranking writes nothing.
        /// </summary>
        public static bool MostReadContentsListHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;

            FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters);
            DateTime today = DateTime.Today;
            PointTargetPair[] pointTargetCollection = ContentAccessRanking.GetAccessRanking(fullKeyword, today).GetTopList(topContentsItems);
            if (pointTargetCollection.LongLength == 0)
            {
                // 一件もないのせ出力なし
                return true;
            }

            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            // ◆出力見出し] -- よく読まれる記事 < sectionDef///
            writer.WriteElementString("title", Namespace.Interim, sectionDef.TopContentsTitle);

            // ◆リファー一覧
            writer.WriteStartElement("referList", Namespace.Interim);

            try
            {

                // ◇項目毎に出力
                for (int i = 0; i < pointTargetCollection.Length; i++)
                {
                    // Each ranking target is cast to ItemID, so the ranking must hold ItemIDs.
                    ItemID itemID = (ItemID)pointTargetCollection[i].Target;
                    Item item = ContentFileAccessLayer.GetItem(itemID);
                    // The ranking points are written as the recent access count.
                    long pointValue = pointTargetCollection[i].Count;

                    writeItem(writer, item, i + 1, ContentAccessRanking.GetTotalAccess(item.ItemID), pointValue, fullKeyword);
                }

            }
            finally
            {
                // 要素終わり /referList
                writer.WriteEndElement();
            }

            return true;
        }

        /// <summary>
        /// Collects the IDs of all other content that shares any category with the requested item,
        /// then lists them sorted. Nothing is written when no other content is found.
        /// </summary>
        public static bool SameCategoryContentsListHandler(XmlWriter writer, object paramList, string id)
        {
            ArrayList itemIDs = new ArrayList();
            NameValueCollection parameters = paramList as NameValueCollection;

            Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));

			foreach (string categoryName in item.GetCategoryNames())
			{
                Category category = CategoryManager.OnlyOneCache.GetCategory(categoryName);
                foreach (string cid in category.GetCategoryItems())
                {
                    // ◇同じカテゴリー内に掲載されてるキーワード///

                    // 特別ファイルだった場合 -- 無視
                    if (cid.StartsWith("000") == true)
                    {
                        continue;
                    }

                    // いま出力しようとしてるコンテンツ -- 無視
                    if (cid == item.ItemID.ID)
                    {
                        continue;

                    }
                    // 既に同じコンテントを出力しようとしてた -- 出力しない
                    else if (itemIDs.Contains(cid) == true)
                    {
                        continue;
                    }

                    // 含む
                    itemIDs.Add(cid);
				}
			}

            if (itemIDs.Count == 0)
            {
                // 一件もないので何もなし

                return true;
            }

            // ◇まずソート
            DateTime today = DateTime.Today;
            // Sorts the ID strings with the default comparer before listing them.
            itemIDs.Sort();

            // ◇見出し
            writer.WriteStartElement("title", Namespace.Interim);
            writer.WriteElementString("sameCategoryList", Namespace.WordReference, "");
            writer.WriteEndElement();

            // ◇リファー一覧///
            writer.WriteStartElement("referList", Namespace.Interim);
			try
			{
                for (int i = 0; i < itemIDs.Count; i++)
				{
					ItemID itemID = new ItemID((string)itemIDs[i]);
					Item listedItem = ContentFileAccessLayer.GetItem(itemID);

					// About-keyword and common-notice entries get -1 counts, so no count elements
					// are written for them.
					if (!(listedItem.ItemID.IsAboutKeywordItemID() || listedItem.ItemID.IsCommonNoticeItemID()))
					{
                        long allAccessCount = ContentAccessRanking.GetTotalAccess(listedItem.ItemID);
                        long recentlyAccessCount = ContentAccessRanking.GetAccessRanking(listedItem.Keyword, today).GetCount(listedItem.ItemID);

                        writeItem(writer, listedItem, -1, allAccessCount, recentlyAccessCount, item.Keyword);
                    }
                    else
					{
                        // Every entry omits the requested item's keyword, so only entries from
                        // other keywords show a trail.
                        writeItem(writer, listedItem, -1, -1, -1, item.Keyword);
                    }
				}
			}
			finally
			{
				// ;/referList
				writer.WriteEndElement();
			}

			return true;
        }

        /// <summary>
        /// Lists the direct sub-keywords of the query keyword. Sub-keywords that hold content are
        /// ordered by their latest item ID; sub-keywords without content are listed with no date.
        /// The list is walked from the end, so the keywords without content come out first, in
        /// reverse enumeration order, followed by the others in descending ItemID order.
        /// </summary>
        public static bool ChildKeywordsListHandler(XmlWriter writer, object paramList, string id)
        {
			DateTime today = DateTime.Today;

			NameValueCollection parameters = paramList as NameValueCollection;
			FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters);
            System.Collections.Generic.IEnumerable<FullKeyword> subKeywords = General.EnumerateOneLevelSubKeywordList(fullKeyword);
            // No sub-keywords means no title and no list.
            if (subKeywords.Count() == 0)
            {
                return true;
            }

            // ◆見出し///
            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);
            writer.WriteElementString("title", Namespace.Interim, sectionDef.ChildKeywordsTitle);

            // 一旦リストにして足して行く。Keywordの部分はそのままで、ItemIDは本体に変換しながら追加、その後ソート
            ArrayList objectFromKeywordOrLastItemId = new ArrayList();
            foreach (FullKeyword c in subKeywords)
            {
                // GetLatestItemID is called again in the second loop for the same keyword.
                ItemID itemID = General.GetLatestItemID(c);

                if (itemID.IsNoItem() == false)
                {
                    // ◇最終更新日。更新日つき更新順に出すため、先頭はItemIDオブジェクト
                    objectFromKeywordOrLastItemId.Add(itemID);
                }                
            }

            // ArrayList.Sort uses ItemID's own comparison, ascending; the backward loop below
            // reverses it.
            objectFromKeywordOrLastItemId.Sort();

            foreach (FullKeyword c in subKeywords)
            {
                ItemID itemID = General.GetLatestItemID(c);

                if (itemID.IsNoItem() == true)
                {
                    // ◇空のキーワード。先獄とは別に出す
                    objectFromKeywordOrLastItemId.Add(c);
                }

            }

            // ◆リファー一覧///
            writer.WriteStartElement("referList", Namespace.Interim);
			try
			{
                // Walking from the last index reverses both the sorted IDs and the appended empty
                // keywords.
                for (int i = objectFromKeywordOrLastItemId.Count - 1; i >= 0; i--)
				{
                    if(objectFromKeywordOrLastItemId[i] is ItemID)
                    {
                        ItemID itemID = (ItemID)objectFromKeywordOrLastItemId[i];
                        FullKeyword subKeyword = ContentFileAccessLayer.GetFullKeywordFromItemId(itemID);

                        // The latest item may sit in a deeper keyword, so its path is cut to the
                        // child level. For example, a parent {A} with a latest item under {A, B,
                        // C} gives {A, B}. The item's keyword must be at least one level deeper
                        // than the parent.
                        string[] newKeywords = new string[fullKeyword.Keywords.Length + 1];
                        for (int j = 0; j < fullKeyword.Keywords.Length + 1; j++)
                        {
                            newKeywords[j] = subKeyword.Keywords[j];
                        }
                        FullKeyword newFullKeyword = new FullKeyword(newKeywords);

                        // Each entry is dated with the latest item's date part only.
                        writeKeywordItem(writer, newFullKeyword, -1, itemID.GetDateOnly());
                    }
                    else
                    {
                        FullKeyword emptyKeyword = (FullKeyword)objectFromKeywordOrLastItemId[i];
                        writeKeywordItem(writer, emptyKeyword, -1, DateTime.MinValue);
                    }
				}
			}
			finally
			{
				// ;/referList
				writer.WriteEndElement();
			}

			return true;
        }

		/// <summary>
		/// Writes a title made of the section's list title and the last keyword level in 【】, then
		/// the keyword trail. After that comes a referList of every normal item, with no rank.
		/// </summary>
		public static bool ListMainHandler(XmlWriter writer, object paramList, string id)
		{
			DateTime today = DateTime.Today;

			NameValueCollection parameters = paramList as NameValueCollection;

			FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters);

            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            // <見出し
            string lastKeyword = fullKeyword.Keywords[fullKeyword.Keywords.Length - 1];
			string title = sectionDef.ContentsListTitle + " 【" + lastKeyword + "】";
			writer.WriteElementString("title", Namespace.Interim, title);

            writeInterimKeyword(writer, fullKeyword, ItemID.NoItem);

			IEnumerable<ItemID> itemIDs;
            if (fullKeyword.IsNoKeyword())
            {
                // Without a keyword, all entries are listed. Otherwise only the entries of that
                // keyword are taken, with no sub-keyword expansion in this call.
                itemIDs = ContentFileAccessLayer.EnumerateContentEntries().Select(c => c.ID).Where(c => c.IsNormalItemID());
			}
			else
			{
				itemIDs = ContentFileAccessLayer.EnumerateContentEntries(fullKeyword).Select(c => c.ID).Where(c => c.IsNormalItemID());
			}

			// リストタイトルは、一個つじつまもなかったら消しておきたい
			if (itemIDs.FirstOrDefault() == null)
			{
				return true;
			}

			// ◇リファー一覧///
			writer.WriteStartElement("referList", Namespace.Interim);

			foreach (ItemID itemID in itemIDs)
			{
                DateTime dateTime = itemID.GetDateOnly();

                Item item = ContentFileAccessLayer.GetItem(itemID);
                long allAccessCount = ContentAccessRanking.GetTotalAccess(itemID);
                // Recent counts come from the listed keyword's ranking, whereas the other lists
                // use each item's own keyword.
                long recentlyAccessCount = ContentAccessRanking.GetAccessRanking(fullKeyword, today).GetCount(itemID);

                writeItem(writer, item, -1, allAccessCount, recentlyAccessCount, fullKeyword);
			}

			writer.WriteEndElement();

			return true;
		}

        #endregion

        #region KeywordList

        /// <summary>
        /// Appends to latestItemIDList, depth-first, one entry per keyword below the given keyword.
        /// At each level the sub-keywords that hold content come first as their latest ItemID, in
        /// descending order, followed by the sub-keywords without content as FullKeyword objects.
        /// Each entry is followed at once by its own descendants. Recursion stops at keywords that
        /// have no sub-keywords.
        /// </summary>
        private static void createLatestItemIDList(ArrayList latestItemIDList, FullKeyword keyword)
        {
            IEnumerable<FullKeyword> subKeywords = General.EnumerateOneLevelSubKeywordList(keyword);

            // ◇落ち着ける場所
            ArrayList itemOrKeyword = new ArrayList();
            foreach (FullKeyword key in subKeywords)
            {
                ItemID itemID = General.GetLatestItemID(key);

                if (itemID.IsNoItem() == false)
                {
                    itemOrKeyword.Add(itemID);
                }
            }

            // itemIDで逆順ソート
            itemOrKeyword.Sort(reverseComparer);

            // ◇そのあと空のキーワードを足す
            foreach (FullKeyword key in subKeywords)
            {
                ItemID itemID = General.GetLatestItemID(key);

                if (itemID.IsNoItem() == true)
                {
                    itemOrKeyword.Add(key);
                }
            }

            // <itemID or キーワードの順に出力
            foreach (object val in itemOrKeyword)
            {
                latestItemIDList.Add(val);

                if (val is ItemID)
                {
                    // For an ItemID entry, recursion continues from the keyword that
                    // GetFullKeywordFromItemId returns for that item.
                    FullKeyword subKeyword = ContentFileAccessLayer.GetFullKeywordFromItemId((ItemID)val);
                    // ▲再帰コール
                    createLatestItemIDList(latestItemIDList, subKeyword);
                }
                else
                {
                    createLatestItemIDList(latestItemIDList, (FullKeyword)val);
                }
            }
        }

        /// <summary>
        /// /*Handler共通
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="paramList"></param>
        /// <param name="id"></param>
        /// <param name="rootKeyword"></param>
        /// <param name="titleElementLocalName"></param>
        /// <returns></returns>
        private static bool keywordListHandlerCommon(XmlWriter writer, object paramList, string id, FullKeyword rootKeyword, string titleElementLocalName)
        {
            DateTime today = DateTime.Today;

            // ◆出力見出し] all keyword一覧
            System.Collections.Generic.IEnumerable<FullKeyword> subKeywords = General.EnumerateOneLevelSubKeywordList(rootKeyword);
            // Count() enumerates the sub-keywords once only to test for emptiness; the recursion
            // enumerates them again.
            if(subKeywords.Count() == 0)
            {
                return true;
            }

            writer.WriteStartElement("title", Namespace.Interim);
            writer.WriteElementString(titleElementLocalName, Namespace.WordReference, "");
            writer.WriteEndElement();

            // ◆打ち
            writeInterimKeyword(writer, rootKeyword == FullKeyword.NoKeyword ? FullKeyword.RootKeyword : rootKeyword, ItemID.NoItem);

            // 一旦リストにして足して行く。Keywordの部分はそのままで、ItemIDは本体に変換しながら追加、その後ソート
            ArrayList latestItemIDList = new ArrayList();
            // The list alternates ItemID and FullKeyword objects, in output order.
            createLatestItemIDList(latestItemIDList, rootKeyword);

            // ◆リファー一覧///
            writer.WriteStartElement("referList", Namespace.Interim);
            try
            {
                foreach (object val in latestItemIDList)
                {
                    // 再帰構造上、Itemかキーワードのどっちか
                    if (val is ItemID)
                    {
                        ItemID itemID = (ItemID)val;
                        FullKeyword subKeyword = ContentFileAccessLayer.GetFullKeywordFromItemId(itemID);

                        // The entry's keyword is the item's full keyword as returned for that ID,
                        // dated with the item's date part only.
                        writeKeywordItem(writer, subKeyword, -1, itemID.GetDateOnly());
                    }
                    else
                    {
                        FullKeyword emptyKeyword = (FullKeyword)val;
                        writeKeywordItem(writer, emptyKeyword, -1, DateTime.MinValue);
                    }
                }
            }
            finally
            {
                // ;/referList
                writer.WriteEndElement();
            }

            return true;
        }

        /// <summary>
        /// Lists everything below the query keyword, under the title reference "subKeywordList".
        /// </summary>
        public static bool SubKeywordListHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;
            FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters);

            return keywordListHandlerCommon(writer, paramList, id, fullKeyword, "subKeywordList");
        }

        /// <summary>
        /// Lists everything below NoKeyword, under the title reference "allKeywordList".
        /// </summary>
        public static bool AllKeywordListHandler(XmlWriter writer, object paramList, string id)
        {
            return keywordListHandlerCommon(writer, paramList, id, FullKeyword.NoKeyword, "allKeywordList");
        }

        #region All Keyword List 0.20

        /// <summary>
        /// Writes one li with a link for the keyword, then recurses into its direct sub-keywords in
        /// EncodedKeyword order. Each li closes before its children are written, so the output is a
        /// flat list. Depth is shown by six dots per level followed by a space; for example, level
        /// 2 gives twelve dots, a space and the last keyword level.
        /// </summary>
        private static void keywordListHandlerRecursionSub(XmlWriter writer, FullKeyword keyword, int level)
        {
            SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);

            writer.WriteStartElement("li", Namespace.XHTML);
            writer.WriteStartElement("a", Namespace.XHTML);
            // The link query uses the section's ShortKeyword as given, with no trimming or
            // escaping by this code.
            writer.WriteAttributeString("href", "default.modf?s=" + sectionDef.ShortKeyword);

            for (int i = 0; i < level; i++)
            {
                writer.WriteString("......");
            }
            writer.WriteString(" ");

            writer.WriteString(keyword.Keywords[keyword.Keywords.Length - 1]);

            writer.WriteEndElement();
            writer.WriteEndElement();

            IEnumerable<FullKeyword> subKeywords = General.EnumerateOneLevelSubKeywordList(keyword).OrderBy(c => c.EncodedKeyword);
            foreach (FullKeyword subKeyword in subKeywords)
            {
                keywordListHandlerRecursionSub(writer, subKeyword, level + 1);
            }

        }
        
        /// <summary>
        /// Writes the full keyword tree as one flat XHTML list inside a body element, preceded by a
        /// title reference and the root trail.
        /// </summary>
        public static bool SimpleAllKeywordListHandler(XmlWriter writer, object paramList, string id)
        {
            // < 見出し///
            writer.WriteStartElement("title", Namespace.Interim);
            writer.WriteElementString("allKeywordList", Namespace.WordReference, "");
            writer.WriteEndElement();

            // 角丸
            writeInterimKeyword(writer, FullKeyword.RootKeyword, ItemID.NoItem);

            // ◆本文

            writer.WriteStartElement("body", Namespace.Interim);

            writer.WriteStartElement("ul", Namespace.XHTML);

            // タグ記載部
            writer.WriteAttributeString("data-role", "listview");
            writer.WriteAttributeString("data-inset", "true");

            // Starts from the root keyword at level 0, so the root line has no dots.
            keywordListHandlerRecursionSub(writer, FullKeyword.RootKeyword, 0);

            writer.WriteEndElement();

            writer.WriteEndElement();

            return true;
        }

        #endregion All Keyword List 0.20

        #region jQuery.JS All Keyword List 0.20

        /// <summary>
        /// Writes one li for the keyword. Its link target is written as an Interim attribute
        /// element whose value is a WordReference keywordTopURI marker carrying the section's
        /// ShortKeyword, not a literal URL. Children are written as a nested ul inside the same li.
        /// </summary>
        private static void ulKeywordListHandlerRecursionSub(XmlWriter writer, FullKeyword keyword, int level)
        {
            SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);

            writer.WriteStartElement("li", Namespace.XHTML);
            writer.WriteStartElement("a", Namespace.XHTML);
            writer.WriteStartElement("attribute", Namespace.Interim);
            writer.WriteElementString("name", Namespace.Interim, "href");
            writer.WriteStartElement("value", Namespace.Interim);
            writer.WriteStartElement("keywordTopURI", Namespace.WordReference);
            writer.WriteAttributeString("keywordIdentifier", sectionDef.ShortKeyword);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteString(keyword.Keywords[keyword.Keywords.Length - 1]);

            writer.WriteEndElement();

            FullKeyword[] subKeywords = General.EnumerateOneLevelSubKeywordList(keyword).ToArray();
            // A nested ul is written only when there are children, so leaf keywords get a bare li.
            if (subKeywords.Count() > 0)
            {
                // 子候補があるときだけ UL
                writer.WriteStartElement("ul", Namespace.XHTML);
                // Array.Sort orders the children by FullKeyword's own comparison.
                Array.Sort(subKeywords);
                foreach (FullKeyword subKeyword in subKeywords)
                {
                    ulKeywordListHandlerRecursionSub(writer, subKeyword, level + 1);
                }
                writer.WriteEndElement();

            }
            writer.WriteEndElement();

        }

        /// <summary>
        /// Writes the keyword tree as nested lists under a ul with the id "sitemap". Two empty
        /// marker elements come before the body and signal the scripts the page needs.
        /// </summary>
        public static bool AjaxAllKeywordListHandler(XmlWriter writer, object paramList, string id)
        {
            // < 見出し///
            writer.WriteStartElement("title", Namespace.Interim);
            writer.WriteElementString("allKeywordList", Namespace.WordReference, "");
            writer.WriteEndElement();

            // 角丸
            writeInterimKeyword(writer, FullKeyword.RootKeyword, ItemID.NoItem);

            // ◆プロトタイプ必要
            writer.WriteStartElement("prototypeJsRequied", Namespace.Interim);
            writer.WriteEndElement();

            // サイトマップスタイラー必要
            writer.WriteStartElement("siteMapStylerRequied", Namespace.Interim);
            writer.WriteEndElement();

            // ◆本文

            writer.WriteStartElement("body", Namespace.Interim);

            writer.WriteStartElement("ul", Namespace.XHTML);
            writer.WriteAttributeString("id", "sitemap");

            ulKeywordListHandlerRecursionSub(writer, FullKeyword.RootKeyword, 1);

            writer.WriteEndElement();

            writer.WriteEndElement();

            return true;
        }

        #endregion jQuery.JS All Keyword List 0.20

        #region jquery.mobile All Keyword List 0.20

        /// <summary>
        /// Writes one collapsible div per keyword, holding an h3 heading and a button link to the
        /// keyword's page. The child keywords' divs are nested inside it before it closes. The
        /// data-role and data-theme attributes are jQuery Mobile options.
        /// </summary>
        private static void jqmKeywordListHandlerRecursionSub(XmlWriter writer, FullKeyword keyword, int level)
        {
            SectionDef sectionDef = SectionDefManager.GetSectionDef(keyword);

            writer.WriteStartElement("div", Namespace.XHTML);
            writer.WriteAttributeString("data-role", "collapsible");

            writer.WriteStartElement("h3", Namespace.XHTML);
            writer.WriteString(keyword.Keywords.Last());
            writer.WriteEndElement();

            writer.WriteStartElement("a", Namespace.XHTML);
            writer.WriteAttributeString("href", "default.modf?S=" + sectionDef.ShortKeyword);
            writer.WriteAttributeString("data-role", "button");
            writer.WriteAttributeString("data-theme", "b");

            writer.WriteString(keyword.Keywords.Last());

            writer.WriteEndElement();

            // Children come from MagSiteLibUtil, not from General as in the other trees, and are
            // ordered with FullKeyword's default comparer.
            foreach (FullKeyword subKeyword in MagSiteLibUtil.GetOneLevelSubKeywordList(keyword).OrderBy(c => c))
            {
                jqmKeywordListHandlerRecursionSub(writer, subKeyword, level+1);
            }
			writer.WriteEndElement();
        }
        
		/// <summary>
		/// Writes the keyword tree as nested collapsible divs inside a div with the id "sitemap",
		/// preceded by the title reference and the root trail.
		/// </summary>
		public static bool JqmAllKeywordListHandler(XmlWriter writer, object paramList, string id)
        {
            // < 見出し///
            writer.WriteStartElement("title", Namespace.Interim);
            writer.WriteElementString("allKeywordList", Namespace.WordReference, "");
            writer.WriteEndElement();

            // 角丸
            writeInterimKeyword(writer, FullKeyword.RootKeyword, ItemID.NoItem);

            // ◆本文
            writer.WriteStartElement("body", Namespace.Interim);

			writer.WriteStartElement("div", Namespace.XHTML);
			writer.WriteAttributeString("id", "sitemap");

            jqmKeywordListHandlerRecursionSub(writer, FullKeyword.RootKeyword, 1);

            writer.WriteEndElement();

            writer.WriteEndElement();

            return true;
        }

        #endregion jquery.mobile All Keyword List 0.20

        #endregion KeywordList

        #region SidePeru

        /// <summary>
        /// Writes a shortPeruList of product panels from the requested item and from the
        /// common-notice item of its keyword. Nothing is written when all six code collections are
        /// empty.
        /// </summary>
        public static bool SidePeruListHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;
            Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));
            // The common-notice item is looked up for the item's keyword only, without walking up
            // to parent keywords.
            ItemID commonNotifyID = ContentFileAccessLayer.GetCommonNotifyID(item.Keyword);
            Item commonNotifyItem = ContentFileAccessLayer.GetItem(commonNotifyID);

            if (item.PeruAsin.Count > 0 || item.RepresentPeruAsin.Count > 0 || item.EmbeddedPeruAsin.Count > 0 || commonNotifyItem.PeruAsin.Count > 0 || commonNotifyItem.RepresentPeruAsin.Count > 0 || commonNotifyItem.EmbeddedPeruAsin.Count > 0)
            {
                writer.WriteStartElement("shortPeruList", Namespace.Interim);

                List<string> asinCollection = new List<string>();
                List<string> commonNotifyAsins = new List<string>();

                // 重複商品の削除
                Item.PeruAsinCollection[] peruAsinCollections = new Item.PeruAsinCollection[3];
                peruAsinCollections[0] = item.RepresentPeruAsin;
                peruAsinCollections[1] = item.EmbeddedPeruAsin;
                peruAsinCollections[2] = item.PeruAsin;

                Item.PeruAsinCollection[] commonNotifyAsinCollections = new Item.PeruAsinCollection[3];
                commonNotifyAsinCollections[0] = commonNotifyItem.RepresentPeruAsin;
                commonNotifyAsinCollections[1] = commonNotifyItem.EmbeddedPeruAsin;
                commonNotifyAsinCollections[2] = commonNotifyItem.PeruAsin;

                foreach (Item.PeruAsinCollection peruAsinCollection in peruAsinCollections)
                {
                    foreach (string asin in peruAsinCollection)
                    {
                        if (asinCollection.Contains(asin) == false)
                        {
                            asinCollection.Add(asin);
                        }
                    }
                }

                foreach (Item.PeruAsinCollection peruAsinCollection in commonNotifyAsinCollections)
                {
                    foreach (string asin in peruAsinCollection)
                    {
                        // A common-notice code is kept only when the item's list lacks it and it
                        // is not already listed. For example, item codes {X, Y} and notice codes
                        // {Y, Z} give notice codes {Z}.
                        if (asinCollection.Contains(asin) == false && commonNotifyAsins.Contains(asin) == false)
                        {
                            commonNotifyAsins.Add(asin);
                        }
                    }
                }

                // Each group uses the associate ID of its own item's section.
                writePeruAsinInformations(writer, item.Keyword, asinCollection.ToArray());
                writePeruAsinInformations(writer, commonNotifyItem.Keyword, commonNotifyAsins.ToArray());

                writer.WriteEndElement();
            }

            return true;
        }

        /// <summary>
        /// Writes an ad block with two script elements when the section has an associate ID. The
        /// keyword is chosen as in PageInfoHandler: the query keyword, then the item's keyword,
        /// then the root.
        /// </summary>
        public static bool AutoSidePeruListHandler(XmlWriter writer, object paramList, string id)
        {
			NameValueCollection parameters = paramList as NameValueCollection;

            FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters, FullKeyword.NoKeyword);

			Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));
            if (fullKeyword == FullKeyword.NoKeyword)
			{
                fullKeyword = item.Keyword;
                if (fullKeyword == FullKeyword.NoKeyword)
                {
                    fullKeyword = FullKeyword.RootKeyword;
                }
            }
			SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            // The setting is trimmed before being tested for empty or "*".
            bool associateEnabled = sectionDef.PeruAssociateID.Trim().Length > 0 && sectionDef.PeruAssociateID.Trim() != "*";
            if (associateEnabled)
            {
                writer.WriteElementString("title", Namespace.Interim, "AUTO-ADV");

                writer.WriteStartElement("body", Namespace.Interim);
                // The associate ID is placed raw inside a script string together with fixed size
                // and colour values.
                writer.WriteRaw("<script type=\"text/javascript\">amazon_ad_tag = \"");
                writer.WriteRaw(sectionDef.PeruAssociateID);
                writer.WriteRaw("\"; amazon_ad_width = \"120\"; amazon_ad_height = \"600\"; amazon_color_background = \"F0F0FF\";</script>");
                writer.WriteRaw("<script type='text/javascript' src='http://www.assoc-amazon.jp/s/ads.js'></script>");
                writer.WriteEndElement();
            }

            return true;
        }

        #endregion SidePeru

        #region ContentNavigation

        /// <summary>
        /// Wraps a keyword trail for the requested item in contentNavigation, with prev and next
        /// entries at each level. The ID comes from ParseID, not from the about-keyword-aware
        /// parser that the other handlers use.
        /// </summary>
        public static bool ContentNavigationHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;

            Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseID(parameters));

            writer.WriteStartElement("contentNavigation", Namespace.Interim);
            writeInterimKeyword(writer, item.Keyword, item.ItemID);
            writer.WriteEndElement();

            return true;
        }

        #endregion ContentNavigation

        #region Trackback

        /// <summary>
        /// Lists trackbacks for the requested item in record order, with date, title, site name,
        /// excerpt and URL. A dummy item, or an item with no records, writes nothing.
        /// </summary>
        public static bool TrackbackListHandler(XmlWriter writer, object paramList, string id)
		{

            NameValueCollection parameters = paramList as NameValueCollection;

			Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));
            if (item.IsDummyItem())
            {
				return true;
            }
			TrackBackRecord[] records = TrackBackRecordManager.GetRecords(item.ItemID);

			// <trackBackList///
			if (records.Length > 0)
			{
				writer.WriteStartElement("trackBackList", Namespace.Interim);

				for (int i = 0; i < records.Length; i++)
				{
					writer.WriteStartElement("item", Namespace.Interim);

					TrackBackRecord record = records[i];

					MagSiteLibUtil.WriteDateString(writer, record.RecievedDateTime);

					writer.WriteElementString("title", Namespace.Interim, record.Title);
					writer.WriteElementString("from", Namespace.Interim, record.SiteName);
					writer.WriteElementString("digest", Namespace.Interim, record.Excerpt);
					writer.WriteElementString("uri", Namespace.Interim, record.Url);
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}
			//</trackBackList///

			return true;
		}

		// コンテント毎のトラックバックIRIを表示するときーな
		public static bool TrackbackUriHandler(XmlWriter writer, object paramList, string id)
		{
			// For a real item, writes a title reference, the content ID and a trackBackURI element
			// that holds a WordReference marker. A dummy item writes nothing.
			NameValueCollection parameters = paramList as NameValueCollection;

			Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));

			if (!item.IsDummyItem())
			{
				// <mm<見出し///
				writer.WriteStartElement("title", Namespace.Interim);
				writer.WriteElementString("trackBackUriForThisContent", Namespace.WordReference, "");
				writer.WriteEndElement();

				writer.WriteElementString("contentID", Namespace.Interim, item.ItemID.ID);

                writer.WriteStartElement("trackBackURI", Namespace.Interim);
               
                writer.WriteStartElement("item", Namespace.Interim);
				writer.WriteElementString("trackBackURI", Namespace.WordReference, "");
				writer.WriteEndElement();

				writer.WriteEndElement();
			}

			return true;
		}
        #endregion TrackBack

        #region AdCGI/AmazonAffilitate

        // 広告表示
        public static bool AdsByGoogleHandler(XmlWriter writer, object paramList, string id)
        {
			NameValueCollection parameters = paramList as NameValueCollection;

			Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));

            // The item's keyword is used unless the item is a dummy, in which case the query
            // keyword is used.
            FullKeyword fullKeyword = item.Keyword;
            if (item.IsDummyItem())
            {
                fullKeyword = URIQueryParser.ParseKeyword(parameters);
            }

			SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            // The ad block is written only when the AdSense ID is non-empty and is not "*". This
            // test is not trimmed.
            if (sectionDef.GoogleAdSenseID.Length > 0 && sectionDef.GoogleAdSenseID != "*")
            {
                writer.WriteStartElement("adsByGoogle", Namespace.Interim);
                writer.WriteElementString("adsByGoogleId", Namespace.Interim, sectionDef.GoogleAdSenseID);
                writer.WriteElementString("adsByGoogleSlot", Namespace.Interim, sectionDef.GoogleAdSenseSlot);
                writer.WriteEndElement();
            }

            return true;
        }

        // サイト内検索
        public static bool GoogleSearchHeaderHandler(XmlWriter writer, object paramList, string id)
        {
			// Uses the same keyword choice and AdSense ID test as AdsByGoogleHandler.
			NameValueCollection parameters = paramList as NameValueCollection;

			Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));

			FullKeyword fullKeyword = item.Keyword;
            if (item.IsDummyItem())
            {
                fullKeyword = URIQueryParser.ParseKeyword(parameters);
            }

			SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            if (sectionDef.GoogleAdSenseID.Length > 0 && sectionDef.GoogleAdSenseID != "*")
            {
                writer.WriteStartElement("adsByGoogleSearch", Namespace.Interim);
                writer.WriteElementString("adsByGoogleId", Namespace.Interim, sectionDef.GoogleAdSenseID);
                writer.WriteElementString("adsByGoogleSlot", Namespace.Interim, sectionDef.GoogleAdSenseSlot);
                // The host comes straight from the HTTP_HOST parameter.
                writer.WriteElementString("host", Namespace.Interim, parameters["HTTP_HOST"]);
                writer.WriteEndElement();
            }

            return true;
        }

        /// <summary>
        /// Walks from the item's keyword up through its parents and renders the first common-notice
        /// item found, through contentMainCommon. The walk stops with nothing written on reaching a
        /// no-keyword or root keyword, so a notice at the root itself is never checked. Ending the
        /// loop relies on GetParentKeyword eventually reaching one of those two.
        /// </summary>
        public static bool CommonNotifyHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;
            Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));
            FullKeyword keyword = item.Keyword;
            while (true)
            {
                if (keyword.IsNoKeyword() || keyword.IsRootKeyword())
                {
                    return true;
                }

                ItemID itemID = ContentFileAccessLayer.GetCommonNotifyID(keyword);
                Item commonNotifyItem = ContentFileAccessLayer.GetItem(itemID);

                if (!commonNotifyItem.ItemID.IsNoItem())
                {
                    return contentMainCommon(writer, commonNotifyItem, DateTime.Today);
                }
                
                keyword = keyword.GetParentKeyword();
            }
        }

        /// <summary>
        /// Writes a gamerTag element when the section sets a tag that is not empty or "*". The
        /// keyword is chosen as in PageInfoHandler.
        /// </summary>
        public static bool GamerTagHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;

            FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters, FullKeyword.NoKeyword);

            Item item = ContentFileAccessLayer.GetItem(URIQueryParser.ParseIDIncludingAboutKeywordID(parameters));
            if (fullKeyword == FullKeyword.NoKeyword)
            {
                fullKeyword = item.Keyword;
                if (fullKeyword == FullKeyword.NoKeyword)
                {
                    fullKeyword = FullKeyword.RootKeyword;
                }
            }
            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);
            if (sectionDef.GamerTag.Length == 0 || sectionDef.GamerTag == "*")
            {
                return true;
            }

            writer.WriteStartElement("gamerTag", Namespace.Interim);
            // Only spaces are replaced, with %20. Other characters are left for the writer's
            // attribute escaping.
            writer.WriteAttributeString("name", sectionDef.GamerTag.Replace(" ", "%20"));  // XBoxのタグには空白が含まれることがあるので
            writer.WriteEndElement();

            return true;
        }

        #endregion AdCGI/AmazonAffilitate

        #region ExtraFunction

        /// <summary>
        /// Writes a title naming the administrator of the item's section, a link to the message
        /// form for the item's ID, and two notice paragraphs.
        /// </summary>
        public static bool SendMessageToAuthorHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;
            ItemID itemID = URIQueryParser.ParseIDIncludingAboutKeywordID(parameters);
            Item item = ContentFileAccessLayer.GetItem(itemID);
            SectionDef sectionDef = SectionDefManager.GetSectionDef(item.Keyword);

            writer.WriteStartElement("title", Namespace.Interim);
            writer.WriteString("このコンテンツを書いた");
            writer.WriteString(sectionDef.AdminstratorName);
            writer.WriteString("へメッセージを送る");
            writer.WriteEndElement();

            writer.WriteStartElement("body", Namespace.Interim);

            writer.WriteStartElement("p", Namespace.XHTML);
            writer.WriteString("[");
			writer.WriteStartElement("a", Namespace.XHTML);
			writer.WriteAttributeString("href", "toauthor.aspx?id=" + itemID.ID);
            writer.WriteString("メッセージ送信フォームを利用する");
			writer.WriteEndElement();
			writer.WriteString("]");
			writer.WriteEndElement();

            writer.WriteStartElement("p", Namespace.XHTML);
            writer.WriteString("メッセージ送信フォームを利用することで、");
            writer.WriteString(sectionDef.AdminstratorName);
            writer.WriteString("に対してメッセージを送ることができます。");
            writer.WriteEndElement();

            writer.WriteStartElement("p", Namespace.XHTML);
            writer.WriteString("この機能は、100%確実に");
            writer.WriteString(sectionDef.AdminstratorName);
            writer.WriteString("へメッセージを伝達するものではなく、また、確実に");
            writer.WriteString(sectionDef.AdminstratorName);
            writer.WriteString("よりの返事を得られるものではないことにご注意ください。");
            writer.WriteEndElement();

            writer.WriteEndElement();

            return true;
        }

        /// <summary>
        /// Writes an empty cycleUI marker element.
        /// </summary>
        public static bool CycleUIRequestHandler(XmlWriter writer, object paramList, string id)
        {
            writer.WriteStartElement("cycleUI", Namespace.Interim);
            writer.WriteEndElement();
            return true;
        }

        #region Book

        /// <summary>
        /// Lists the 10 most recent book entries for the keyword (root by default), each linked
        /// through the product cache. Nothing is written when there are no entries or when the
        /// section has no usable associate ID. Exceptions from BookInfo.Load or the cache lookup
        /// are not caught and propagate out of the handler.
        /// </summary>
        public static bool RecentyBooksListHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;
            FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters, FullKeyword.RootKeyword);

            int currentYear = DateTime.Now.Year;

            IEnumerable<DateTime> itemTimes = BookInfo.GetInfos(fullKeyword, currentYear);
            // Falls back to the previous year only when this year has fewer than 10 entries. For
            // example, 4 this year and 8 last year give 12, and the 10 newest are kept.
            if (itemTimes.Count() < 10)
            {
                itemTimes = itemTimes.Concat(BookInfo.GetInfos(fullKeyword, currentYear - 1));
            }
            // ToArray materialises the top 10, so the emptiness check and the loop below do not
            // rerun the queries.
            itemTimes = itemTimes.OrderByDescending(c => c).Take(10).ToArray();

            if (itemTimes.Count() == 0)
            {
                return true;
            }
            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            if (String.IsNullOrWhiteSpace(sectionDef.PeruAssociateID) || sectionDef.PeruAssociateID == "*")
            {
                // アソシエイトIDが入ってないので何も表示しない
                return true;
            }

            //<title タイトル
            writer.WriteElementString("title", Namespace.Interim, "最近入手した本の一覧");

            writer.WriteStartElement("body", Namespace.Interim);

            writer.WriteStartElement("ul", Namespace.XHTML);

            foreach(DateTime itemTime in itemTimes)
            {
                BookInfo info = BookInfo.Load(fullKeyword, itemTime);
                // The cache result is used without checking IsError. A failed lookup simply yields
                // no matching nodes.
                PeruAsinItem peruItem = WriteLib.peruAsinItemCache.GetAsinItem(info.Asin, DateTime.Now, sectionDef.PeruAssociateID);

                writer.WriteStartElement("li", Namespace.XHTML);

                writer.WriteStartElement("a", Namespace.XHTML);
                XmlNodeList urlNodes = peruItem.PeruDocument.GetElementsByTagName("DetailPageURL", Namespace.RestofAmazon);
                XmlNodeList titleNodes = peruItem.PeruDocument.GetElementsByTagName("Title", Namespace.RestofAmazon);

                // 商品情報が得られなかった(エラー応答など)場合はリンク先なし、ASINを表題とする
                writer.WriteAttributeString("href", urlNodes.Count == 0 ? "" : urlNodes[0].InnerText);
                writer.WriteString(titleNodes.Count == 0 ? info.Asin : titleNodes[0].InnerText);
                if (String.IsNullOrWhiteSpace(info.Comment) == false)
                {
                    writer.WriteString(" (");
                    writer.WriteString(info.Comment);
                    writer.WriteString(")");
                }
                

                writer.WriteEndElement();

                writer.WriteEndElement();

            }

            writer.WriteEndElement();

            writer.WriteEndElement();

            return true;
        }

        /// <summary>
        /// Lists every book entry of one year, newest first. The year is the "year" query value
        /// when it parses as an integer and the current year otherwise. Unlike the recent list, an
        /// empty year still writes the title, the previous-year link and an empty ul.
        /// </summary>
        public static bool GetPeruListMainHandler(XmlWriter writer, object paramList, string id)
        {
            NameValueCollection parameters = paramList as NameValueCollection;
            FullKeyword fullKeyword = URIQueryParser.ParseKeyword(parameters, FullKeyword.RootKeyword);
            int year = DateTime.Now.Year;
            int parsedYear;
            if (int.TryParse(parameters["year"], out parsedYear))
            {
                year = parsedYear;
            }

            var itemTimes = BookInfo.GetInfos(fullKeyword, year).OrderByDescending(c => c);

            SectionDef sectionDef = SectionDefManager.GetSectionDef(fullKeyword);

            if (String.IsNullOrWhiteSpace(sectionDef.PeruAssociateID) || sectionDef.PeruAssociateID == "*")
            {
                // アソシエイトIDが入ってないので何も表示しない
                return true;
            }

            //<title タイトル
            writer.WriteElementString("title", Namespace.Interim, year + "年度の入手一覧");
            
            writer.WriteStartElement("body", Namespace.Interim);
            
            // These p and a elements are written without a namespace argument, so XmlWriter places
            // them in whatever default namespace is in scope.
            writer.WriteStartElement("p");
            writer.WriteString("[");
            writer.WriteStartElement("a");
            // The link points to the previous year, so year=N shows N and links to N-1.
            writer.WriteAttributeString("href", "GetList.modf?s=" + sectionDef.ShortKeyword + "&year=" + (year - 1));
            // Evaluated left to right, so year - 1 is computed before concatenation and the text
            // reads N-1 followed by the suffix.
            writer.WriteString(year - 1 + "年度を見る");
            writer.WriteEndElement();
            writer.WriteString("]");
            writer.WriteEndElement();

            writer.WriteStartElement("ul", Namespace.XHTML);

            foreach (DateTime itemTime in itemTimes)
            {
                BookInfo info = BookInfo.Load(fullKeyword, itemTime);
                // As in the recent list, a failed lookup shows the ASIN as the text, with an empty
                // href.
                PeruAsinItem peruItem = WriteLib.peruAsinItemCache.GetAsinItem(info.Asin, DateTime.Now, sectionDef.PeruAssociateID);

                writer.WriteStartElement("li", Namespace.XHTML);

                writer.WriteStartElement("a", Namespace.XHTML);
                XmlNodeList urlNodes = peruItem.PeruDocument.GetElementsByTagName("DetailPageURL", Namespace.RestofAmazon);
                XmlNodeList titleNodes = peruItem.PeruDocument.GetElementsByTagName("Title", Namespace.RestofAmazon);

                // 商品情報が得られなかった(エラー応答など)場合はリンク先なし、ASINを表題とする
                writer.WriteAttributeString("href", urlNodes.Count == 0 ? "" : urlNodes[0].InnerText);
                writer.WriteString(titleNodes.Count == 0 ? info.Asin : titleNodes[0].InnerText);
                if (String.IsNullOrWhiteSpace(info.Comment) == false)
                {
                    writer.WriteString(" (");
                    writer.WriteString(info.Comment);
                    writer.WriteString(")");
                }


                writer.WriteEndElement();

                writer.WriteEndElement();

            }

            writer.WriteEndElement();

            writer.WriteEndElement();

            return true;
        }

        #endregion Book
        #endregion ExtraFunction

        #region JQM拡張ファンクション

        /// <summary>
        /// Writes a titled body with a social "like" iframe for the current page URL.
        /// </summary>
        public static bool FacebookLikeHandler(XmlWriter writer, object paramList, string id)
        {
            writer.WriteElementString("title", Namespace.Interim, "Facebook");

            writer.WriteStartElement("body", Namespace.Interim);

            writer.WriteStartElement("iframe", Namespace.XHTML);

            // The page URL is rebuilt from the request parameters.
            string thisUrl = MagSiteLibUtil.MyGetUrl((NameValueCollection)paramList);

            // UrlEncodeUnicode escapes the page URL for the query string, writing non-ASCII
            // characters as %uXXXX sequences.
            string uri = "http://www.facebook.com/plugins/like.php?href=" + HttpUtility.UrlEncodeUnicode(thisUrl);
            writer.WriteAttributeString("src", uri);
            writer.WriteAttributeString("scrolling", "no");
            writer.WriteAttributeString("frameborder", "0");
            writer.WriteAttributeString("style", "border:none; width:100%; height:80px; background-color: white;");

            writer.WriteEndElement();

            writer.WriteEndElement();

            return true;
        }

        #endregion JQM拡張ファンクション
    }
}
