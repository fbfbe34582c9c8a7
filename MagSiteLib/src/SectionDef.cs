/*
 * Keeps the section settings of each keyword and works out which value applies to a keyword.
 * RawSectionDef reads one keyword's settings from an XML string or from that keyword's file. It
 * writes them back by replacing the file with a freshly written temporary file. SectionDef wraps a
 * RawSectionDef and fills empty fields from the parent keyword's SectionDef, which it gets from
 * SectionDefManager, so a value set higher up applies below until a keyword overrides it.
 * SectionDefManager holds the static keyword-to-SectionDef table that Reset builds, and
 * ShortKeywordFinder holds the static map from short keywords to full keywords that Reset fills
 * and RawSectionDef.Update changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MagSiteLib
{
    /// <summary>
    /// Holds one keyword's settings exactly as stored, with no inheritance, where an empty string
    /// means the value is not set for this keyword. An instance is built from an XML string or from
    /// the keyword's file, and Update writes the current field values back to that file.
    /// </summary>
    public class RawSectionDef
    {
        /// <summary>
        /// Every string field starts as an empty string and never as null, so SectionDef's Length
        /// == 0 tests work when an element is missing from the XML or the file does not exist at
        /// all.
        /// </summary>
        public string Title = "";			//セクション名
        /// <summary>
        /// The two text-type fields default to EBodyType.PlaneText and are stored by enum name:
        /// save writes ToString() and load reads the name back with Enum.Parse.
        /// </summary>
        public EBodyType HeadTextType = EBodyType.PlaneText;	//ヘッドフリーテキストフォーマット
        public string HeadText = "";			//ヘッドフリーテキスト
        public EBodyType FootTextType = EBodyType.PlaneText;	//フットフリーテキストフォーマット
        public string FootText = "";			//フットフリーテキスト
        public string SystemMessageTitle = "";	//システムメッセージタイトル
        public string NewContentsTitle = "";	//最近のコンテンツタイトル
        public string TopContentsTitle = "";	//Topコンテンツ一覧
        public string TopKeywordsTitle = "";	//Topキーワード一覧
        public string ChildKeywordsTitle = "";	//下位キーワード一覧
        public string ContentsListTitle = "";	//キーワードのコンテンツ一覧
        public string LinkTitle = "";			//リンク
        public string AdminstratorName = "";	//サイト管理者
        public string AdminstratorMailAddress = "";	//サイト管理者のメールアドレス
        public string AutoReportMailAddress = "";	// 自動メール送信のあて先
        public string TitlePictureURI = "";	//タイトルのロゴURI
        public string StyleSheetURI = "";		//スタイルシートのURI
        public string SmtpServerHostName = ""; // SMTPサーバーのホスト名
        /// <summary>
        /// Empty means this keyword has no short keyword. A non-empty value must not already belong
        /// to another keyword in ShortKeywordFinder, which Update checks before it saves.
        /// </summary>
        public string ShortKeyword = ""; //短縮キーワード
        public string PeruAssociateID = ""; //Amazon.co.jpアソシエイトID
        public string GoogleAdSenseID = ""; //GoogleAdSense段落IDの下4桁
        public string GoogleAdSenseSlot = ""; //GoogleAdSenseのスロット
        public string GamerTag = ""; //ゲーマータグ
        /// <summary>
        /// Defaults to false, and load also leaves it false when the element text is not a valid
        /// bool.
        /// </summary>
        public bool HideHyosi;	//表紙に合成しないフラグ
        public string GoogleMapsKey = ""; // GoogleMapsのAPIキー
        /// <summary>
        /// Only the reference is readonly. The contents are cleared on each load, and the list can
        /// hold any number of IDs, stored as one XML element per ID.
        /// </summary>
        public readonly System.Collections.ArrayList
            GeneralAuthrizationIDs = new System.Collections.ArrayList();	// この値が権限IDの一致するユーザーは当該エリアに記事を書ける

        /// <summary>
        /// セクション定義XMLのロード
        /// </summary>
        private void load(System.Xml.XmlReader reader)
        {
            // Reads a flat run of elements in any order. Each pass either takes one recognised
            // element with ReadElementString, which also moves past it, or steps over a single
            // node with Read. The root start tag, end tags and unknown elements are therefore
            // passed over. Fields whose elements are absent keep their current values. The ID list
            // is cleared first so that IDs from an earlier read do not pile up.
            GeneralAuthrizationIDs.Clear();
            // The first Read puts the reader on the first node; each IsStartElement test after
            // that moves on to the next content node, skipping whitespace.
            reader.Read();
            while (true)
            {
                // EOF is the only way out, so the whole document is scanned; malformed XML makes
                // the reader throw out of this method instead.
                if (reader.EOF)
                {
                    return;
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlTitle, Common.SectionDefXmlns))
                {
                    // ReadElementString returns the text of a simple element and throws when the
                    // element contains child elements, so every value here must be plain text.
                    Title = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlHeadTextType, Common.SectionDefXmlns))
                {
                    // Enum.Parse is case-sensitive and throws on any text that is not an EBodyType
                    // name, including an empty element, and that ends the whole load.
                    HeadTextType = (EBodyType)System.Enum.Parse(typeof(EBodyType),
                        reader.ReadElementString());
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlHeadText, Common.SectionDefXmlns))
                {
                    HeadText = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlFootTextType, Common.SectionDefXmlns))
                {
                    FootTextType = (EBodyType)System.Enum.Parse(typeof(EBodyType),
                        reader.ReadElementString());
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlFootText, Common.SectionDefXmlns))
                {
                    FootText = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlSystemMessageTitle, Common.SectionDefXmlns))
                {
                    SystemMessageTitle = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlNewContentsTitle, Common.SectionDefXmlns))
                {
                    NewContentsTitle = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlTopContentsTitle, Common.SectionDefXmlns))
                {
                    TopContentsTitle = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlTopKeywordsTitle, Common.SectionDefXmlns))
                {
                    TopKeywordsTitle = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlChildKeywordsTitle, Common.SectionDefXmlns))
                {
                    ChildKeywordsTitle = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlContentsListTitle, Common.SectionDefXmlns))
                {
                    ContentsListTitle = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlLinkTitle, Common.SectionDefXmlns))
                {
                    LinkTitle = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlAdminstratorName, Common.SectionDefXmlns))
                {
                    AdminstratorName = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlAdminstratorMailAddress, Common.SectionDefXmlns))
                {
                    AdminstratorMailAddress = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlAutoReportMailAddress, Common.SectionDefXmlns))
                {
                    AutoReportMailAddress = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlTitlePictureURI, Common.SectionDefXmlns))
                {
                    TitlePictureURI = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlStyleSheetURI, Common.SectionDefXmlns))
                {
                    StyleSheetURI = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlSmtpServerHostName, Common.SectionDefXmlns))
                {
                    SmtpServerHostName = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlShortKeyword, Common.SectionDefXmlns))
                {
                    ShortKeyword = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlAmazonAssociateID, Common.SectionDefXmlns))
                {
                    PeruAssociateID = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlGoogleAdSenseID, Common.SectionDefXmlns))
                {
                    GoogleAdSenseID = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlGoogleAdSenseSlot, Common.SectionDefXmlns))
                {
                    GoogleAdSenseSlot = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlGamerTag, Common.XMLSchemas.MagSiteSectionDef.Namespace))
                {
                    GamerTag = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlHideHyosi, Common.SectionDefXmlns))
                {
                    bool bHideHyosi;
                    // TryParse accepts "True" or "False" in any letter case. For any other text it
                    // sets bHideHyosi to false, so a bad value clears the flag instead of failing
                    // the load.
                    Boolean.TryParse(reader.ReadElementString(), out bHideHyosi);
                    HideHyosi = bHideHyosi;
                }
                else if(reader.IsStartElement(
                    Common.SecDefXmlGoogleMapsKey, Common.SectionDefXmlns))
                {
                    GoogleMapsKey = reader.ReadElementString();
                }
                else if (reader.IsStartElement(
                    Common.SecDefXmlGenAuthID, Common.SectionDefXmlns))
                {
                    // Each occurrence adds one ID in document order; an empty element adds an
                    // empty string.
                    GeneralAuthrizationIDs.Add(reader.ReadElementString());
                }
                else
                {
                    // Any other node is stepped over one at a time; without this the loop would
                    // test the same node forever.
                    reader.Read();
                }
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="xmlDocument">XML文書の文字列</param>
        public RawSectionDef(string xmlDocument, FullKeyword keyword)
        {
            // The XML string is only parsed here, but the keyword still decides which file save
            // writes, so calling Update on an instance built from a string writes to this
            // keyword's file.
            this.keyword = keyword;
            // The context has no name table, namespace manager or xml:lang, and
            // ValidationType.None means the document is read without schema or DTD validation.
            System.Xml.XmlParserContext context
                = new System.Xml.XmlParserContext(
                    null, null, null, System.Xml.XmlSpace.None);
            System.Xml.XmlReaderSettings settings
                = new System.Xml.XmlReaderSettings();
            settings.ValidationType = System.Xml.ValidationType.None;
            System.Xml.XmlReader reader
                = System.Xml.XmlReader.Create(
                    new System.IO.StringReader(xmlDocument), settings, context);
            this.load(reader);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RawSectionDef(FullKeyword keyword)
        {
            // The file path is derived from this.keyword, so the field must be set before load
            // runs.
            this.keyword = keyword;
            this.load();
        }

        /// <summary>
        /// The keyword this definition belongs to; FileLayout turns it into the file name for both
        /// load and save.
        /// </summary>
        private FullKeyword keyword;

        private void load()
        {
            string sectionDefFileName
                = FileLayout.GetSectionDefFileName(this.keyword);
            // Only a missing file is tolerated: the fields keep their initial empty values and the
            // ID list stays empty, which SectionDef reads as "inherit everything". Other I/O and
            // XML errors go to the caller.
            try
            {
                // The using block closes the stream even when load(reader) throws part way
                // through.
                using (System.IO.Stream stream = SafeFileStream.CreateFileStream(sectionDefFileName,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.Read))
                {
                    System.Xml.XmlParserContext context
                        = new System.Xml.XmlParserContext(
                            null, null, null, System.Xml.XmlSpace.None);
                    System.Xml.XmlReaderSettings settings
                        = new System.Xml.XmlReaderSettings();
                    settings.ValidationType = System.Xml.ValidationType.None;
                    System.Xml.XmlReader reader
                        = System.Xml.XmlReader.Create(stream, settings, context);
                    this.load(reader);
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                //ファイルが無い場合は空のデータのまま
            }
        }

        /// <summary>
        /// セクション定義XMLのセーブ
        /// </summary>
        private void save()
        {
            // Writes all fields to a temporary file first and then rotates the files: the current
            // file becomes the .bak file and the temporary file takes the real name. If any write
            // throws, the exception leaves before the rotation and the existing file is untouched.
            string sectionDefFileName
                = FileLayout.GetSectionDefFileName(this.keyword);
            // ChangeExtension keeps the directory and base name, so the temporary file and the
            // backup sit next to the definition file.
            string tmpFileName
                = System.IO.Path.ChangeExtension(sectionDefFileName, ".$$$");
            string backFileName
                = System.IO.Path.ChangeExtension(sectionDefFileName, ".bak");
            // XmlTextWriter creates or overwrites the .$$$ file, and with Encoding.UTF8 it starts
            // the file with a byte-order mark.
            System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(
                tmpFileName, System.Text.Encoding.UTF8);
            try
            {
                writer.WriteStartDocument();
                // The CRLF whitespace written between elements puts each element on its own line.
                // load does not depend on it, because IsStartElement skips whitespace.
                writer.WriteWhitespace("\r\n");
                // Elements are written with the same names and namespace URIs that load tests for,
                // so a saved file reads back into the same fields.
                writer.WriteStartElement(Common.SecDefXmlRootElement,
                    Common.SectionDefXmlns);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlTitle,
                    Common.SectionDefXmlns, this.Title);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlHeadTextType,
                    Common.SectionDefXmlns, this.HeadTextType.ToString());
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlHeadText,
                    Common.SectionDefXmlns, this.HeadText);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlFootTextType,
                    Common.SectionDefXmlns, this.FootTextType.ToString());
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlFootText,
                    Common.SectionDefXmlns, this.FootText);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlSystemMessageTitle,
                    Common.SectionDefXmlns, this.SystemMessageTitle);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlNewContentsTitle,
                    Common.SectionDefXmlns, this.NewContentsTitle);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlTopContentsTitle,
                    Common.SectionDefXmlns, this.TopContentsTitle);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlTopKeywordsTitle,
                    Common.SectionDefXmlns, this.TopKeywordsTitle);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlChildKeywordsTitle,
                    Common.SectionDefXmlns, this.ChildKeywordsTitle);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlContentsListTitle,
                    Common.SectionDefXmlns, this.ContentsListTitle);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlLinkTitle,
                    Common.SectionDefXmlns, this.LinkTitle);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlAdminstratorName,
                    Common.SectionDefXmlns, this.AdminstratorName);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlAdminstratorMailAddress,
                    Common.SectionDefXmlns, this.AdminstratorMailAddress);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlAutoReportMailAddress,
                    Common.SectionDefXmlns, this.AutoReportMailAddress);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlTitlePictureURI,
                    Common.SectionDefXmlns, this.TitlePictureURI);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlStyleSheetURI,
                    Common.SectionDefXmlns, this.StyleSheetURI);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlSmtpServerHostName,
                    Common.SectionDefXmlns, this.SmtpServerHostName);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlShortKeyword,
                    Common.SectionDefXmlns, this.ShortKeyword);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlAmazonAssociateID,
                    Common.SectionDefXmlns, this.PeruAssociateID);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlGoogleAdSenseID,
                    Common.SectionDefXmlns, this.GoogleAdSenseID);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlGoogleAdSenseSlot,
                    Common.SectionDefXmlns, this.GoogleAdSenseSlot);
                writer.WriteElementString(Common.SecDefXmlGamerTag,
                    Common.XMLSchemas.MagSiteSectionDef.Namespace, this.GamerTag);
                writer.WriteWhitespace("\r\n");
                writer.WriteElementString(Common.SecDefXmlGoogleMapsKey,
                    Common.SectionDefXmlns, this.GoogleMapsKey);
                writer.WriteWhitespace("\r\n");
                // bool.ToString writes "True" or "False", which the Boolean.TryParse in load reads
                // back.
                writer.WriteElementString(Common.SecDefXmlHideHyosi,
                    Common.SectionDefXmlns, this.HideHyosi.ToString());
                writer.WriteWhitespace("\r\n");
                // Writes one element per ID in list order, and an empty list writes none. The
                // foreach casts each ArrayList item to string, so an item of any other type throws
                // InvalidCastException here.
                foreach (string authorizationID in this.GeneralAuthrizationIDs)
                {
                    writer.WriteElementString(Common.SecDefXmlGenAuthID,
                        Common.SectionDefXmlns, authorizationID);
                    writer.WriteWhitespace("\r\n");
                }
                writer.WriteEndElement();
                writer.WriteWhitespace("\r\n");
                writer.WriteEndDocument();
            }
            finally
            {
                // Closing in finally releases the temporary file even if a write throws, so the
                // next save can overwrite it.
                writer.Close();
            }
            // The order matters because File.Move fails when its destination exists. The old
            // backup is deleted first (File.Delete does nothing if it is missing), then the
            // current file moves to .bak, and only then does the new file move into place. Between
            // the two moves the definition file briefly does not exist.
            if (System.IO.File.Exists(sectionDefFileName))
            {
                System.IO.File.Delete(backFileName);
                System.IO.File.Move(sectionDefFileName, backFileName);
            }
            // On the first save no file exists yet, so the rotation is skipped and the temporary
            // file simply takes the target name.
            System.IO.File.Move(tmpFileName, sectionDefFileName);
        }

        /// <summary>
        /// キーワードデータの更新
        /// </summary>
        public void Update()
        {
            // Locks this instance so that two Update calls on the same object cannot interleave
            // the check, the save and the short-keyword change. A different RawSectionDef for the
            // same keyword is not covered by this lock.
            lock (this)
            {
                // 他のキーワードが使っている短縮キーワードは保存せずに拒む
                if (ShortKeywordFinder.IsShortKeyword(this.ShortKeyword)
                    && ShortKeywordFinder.GetFullKeyword(this.ShortKeyword) != this.keyword)
                {
                    // Example: if "s1" maps to keyword A and B tries to save with ShortKeyword
                    // "s1", B throws here and nothing is written. If A saves with "s1",
                    // GetFullKeyword returns A and the save goes ahead. An empty ShortKeyword
                    // never matches, because Append and Replace never store an empty key.
                    throw new System.ApplicationException(
                        "他のキーワードで使われている短縮キーワードが指定されました。");
                }
                // The file is written before the short-keyword table changes, so a failed save
                // leaves ShortKeywordFinder as it was.
                this.save();
                // Replace's result is ignored. When this keyword already owns the short keyword,
                // Replace returns false and the table is already correct. When ShortKeyword is
                // empty, it only drops this keyword's old short keyword. Otherwise it moves this
                // keyword to the new name.
                ShortKeywordFinder.Replace(this.ShortKeyword, this.keyword);
            }
        }
    }
    /// <summary>
    /// A read-only view of one keyword's settings that fills unset values from ancestors. Most
    /// getters return the raw value when it is non-empty; otherwise, unless this is the no-keyword
    /// entry, they return the same property of the parent's SectionDef, which repeats the test. For
    /// example, if a keyword and its parent both have an empty LinkTitle and the grandparent's
    /// LinkTitle is "リンク", all three return "リンク".
    /// </summary>
    public class SectionDef
    {
        /// <summary>
        /// Public and writable. The getters use it for the IsNoKeyword test and the parent lookup,
        /// while the wrapped RawSectionDef keeps its own keyword, so changing this field does not
        /// change which file Update writes.
        /// </summary>
        public FullKeyword keyword;

        /// <summary>
        /// The values stored for this keyword only; GetRawSectionDef hands out this same object for
        /// editing.
        /// </summary>
        private RawSectionDef def;

        public string Title
        {
            get
            {
                // The Length test depends on the raw field never being null, which the field
                // initialisers and load's use of ReadElementString maintain.
                if (this.def.Title.Length == 0)
                {
                    // The no-keyword entry ends the walk. For the entry that Reset builds for
                    // FullKeyword.NoKeyword, def comes from hardCodedDefault, so "" is returned
                    // only when that string also leaves the field empty.
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        // GetSectionDef throws ApplicationException when the parent has no entry
                        // in SectionDefManager, so every ancestor must be registered for inherited
                        // reads to work. Each step up the chain takes and releases the manager's
                        // lock on its own.
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).Title;
                    }
                }
                else
                {
                    return this.def.Title;
                }
            }
        }

        public EBodyType HeadTextType
        {
            get
            {
                // The type follows the text: the test is on HeadText, not on HeadTextType. An
                // empty HeadText therefore returns the parent's HeadTextType together with the
                // parent's HeadText, and a type set without any text is not used.
                if (this.def.HeadText.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return EBodyType.PlaneText;
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).HeadTextType;
                    }
                }
                else
                {
                    return this.def.HeadTextType;
                }
            }
        }

        public string HeadText
        {
            get
            {
                if (this.def.HeadText.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).HeadText;
                    }
                }
                else
                {
                    return this.def.HeadText;
                }
            }
        }

        public EBodyType FootTextType
        {
            get
            {
                // As with HeadTextType, the choice depends on whether FootText is empty, so the
                // text and the type returned always come from the same definition.
                if (this.def.FootText.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return EBodyType.PlaneText;
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).FootTextType;
                    }
                }
                else
                {
                    return this.def.FootTextType;
                }
            }
        }

        public string FootText
        {
            get
            {
                if (this.def.FootText.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).FootText;
                    }
                }
                else
                {
                    return this.def.FootText;
                }
            }
        }

        public string SystemMessageTitle
        {
            get
            {
                if (this.def.SystemMessageTitle.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).SystemMessageTitle;
                    }
                }
                else
                {
                    return this.def.SystemMessageTitle;
                }
            }
        }

        public string NewContentsTitle
        {
            get
            {
                if (this.def.NewContentsTitle.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).NewContentsTitle;
                    }
                }
                else
                {
                    return this.def.NewContentsTitle;
                }
            }
        }

        public string TopContentsTitle
        {
            get
            {
                if (this.def.TopContentsTitle.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).TopContentsTitle;
                    }
                }
                else
                {
                    return this.def.TopContentsTitle;
                }
            }
        }

        public string TopKeywordsTitle
        {
            get
            {
                if (this.def.TopKeywordsTitle.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).TopKeywordsTitle;
                    }
                }
                else
                {
                    return this.def.TopKeywordsTitle;
                }
            }
        }

        public string ChildKeywordsTitle
        {
            get
            {
                if (this.def.ChildKeywordsTitle.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).ChildKeywordsTitle;
                    }
                }
                else
                {
                    return this.def.ChildKeywordsTitle;
                }
            }
        }

        public string ContentsListTitle
        {
            get
            {
                if (this.def.ContentsListTitle.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).ContentsListTitle;
                    }
                }
                else
                {
                    return this.def.ContentsListTitle;
                }
            }
        }

        public string LinkTitle
        {
            get
            {
                if (this.def.LinkTitle.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).LinkTitle;
                    }
                }
                else
                {
                    return this.def.LinkTitle;
                }
            }
        }

        public string AdminstratorName
        {
            get
            {
                if (this.def.AdminstratorName.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).AdminstratorName;
                    }
                }
                else
                {
                    return this.def.AdminstratorName;
                }
            }
        }

        public string AdminstratorMailAddress
        {
            get
            {
                if (this.def.AdminstratorMailAddress.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).AdminstratorMailAddress;
                    }
                }
                else
                {
                    return this.def.AdminstratorMailAddress;
                }
            }
        }

        public string AutoReportMailAddress
        {
            get
            {
                if (this.def.AutoReportMailAddress.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).AutoReportMailAddress;
                    }
                }
                else
                {
                    return this.def.AutoReportMailAddress;
                }
            }
        }

        public string TitlePictureURI
        {
            get
            {
                if (this.def.TitlePictureURI.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).TitlePictureURI;
                    }
                }
                else
                {
                    return this.def.TitlePictureURI;
                }
            }
        }

        public string StyleSheetURI
        {
            get
            {
                if (this.def.StyleSheetURI.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).StyleSheetURI;
                    }
                }
                else
                {
                    return this.def.StyleSheetURI;
                }
            }
        }

        public string SmtpServerHostName
        {
            get
            {
                // When inherited from the no-keyword entry, this returns the literal text stored
                // in hardCodedDefault, and this getter does not interpret it.
                if (this.def.SmtpServerHostName.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).SmtpServerHostName;
                    }
                }
                else
                {
                    return this.def.SmtpServerHostName;
                }
            }
        }

        public string ShortKeyword
        {
            get
            {
                // Not inherited, because a short keyword identifies one keyword: an empty raw
                // value is returned as empty instead of the parent's value.
                return this.def.ShortKeyword;
            }
        }

        public string PeruAssociateID
        {
            get
            {
                if (this.def.PeruAssociateID.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        // Stored in the XML under Common.SecDefXmlAmazonAssociateID and inherited
                        // like the other strings.
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).PeruAssociateID;
                    }
                }
                else
                {
                    return this.def.PeruAssociateID;
                }
            }
        }

        public string GoogleAdSenseID
        {
            get
            {
                // hardCodedDefault sets no AdSense ID or slot, gamer tag or Maps key, so these
                // getters return "" unless some keyword on the chain sets a value.
                if (this.def.GoogleAdSenseID.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).GoogleAdSenseID;
                    }
                }
                else
                {
                    return this.def.GoogleAdSenseID;
                }
            }
        }


        public string GoogleAdSenseSlot
        {
            get
            {
                if (this.def.GoogleAdSenseSlot.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).GoogleAdSenseSlot;
                    }
                }
                else
                {
                    return this.def.GoogleAdSenseSlot;
                }
            }
        }

        public string GamerTag
        {
            get
            {
                // The XML element for this field is tested and written with
                // Common.XMLSchemas.MagSiteSectionDef.Namespace; the inheritance rule is the same
                // as for the other strings.
                if (this.def.GamerTag.Length == 0)
                {
                    if (this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).GamerTag;
                    }
                }
                else
                {
                    return this.def.GamerTag;
                }
            }
        }

        public string GoogleMapsKey
        {
            get
            {
                if(this.def.GoogleMapsKey.Length == 0)
                {
                    if(this.keyword.IsNoKeyword())
                    {
                        return "";
                    }
                    else
                    {
                        return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).GoogleMapsKey;
                    }
                }
                else
                {
                    return this.def.GoogleMapsKey;
                }
            }
        }

        public bool HideHyosi
        {
            get
            {
                // The one setting that is not inherited: the no-keyword entry always reports
                // false, and every other keyword reports only its own stored flag.
                if (this.keyword.IsNoKeyword())
                {
                    return false;
                }else
                {
                    return this.def.HideHyosi;
                }
            }
        }

        public bool IsGeneralAuthrizationID(string requestedID)
        {
            // Permissions add up going down the tree. An ID granted at any ancestor is granted
            // here too, because a miss at this level repeats the test on the parent, so a
            // keyword's own list can widen access but never narrow what a parent grants.
            foreach (string authID in this.def.GeneralAuthrizationIDs)
            {
                if (Authorization.TestAccessPermission(requestedID, authID))
                {
                    // requestedIDがセクションdefのIDのどれかを開放する場合
                    return true;
                }
            }
            //私のところには許可IDがない場合

            //親ならokかを判定させる。親ならokでないならfalseを返す。
            if (this.keyword.IsNoKeyword())
            {
                return false;
            }
            else
            {
                // The recursion stops at the no-keyword entry, and it throws if some parent is
                // missing from SectionDefManager.
                return SectionDefManager.GetSectionDef(this.keyword.GetParentKeyword()).IsGeneralAuthrizationID(requestedID);
            }
        }

        /// <summary>
        /// RawSectionDefの更新メソッドを呼ぶ
        /// </summary>
        public void Update()
        {
            // Saves the raw values, not the inherited ones, so a field that is empty here stays
            // empty in the file and keeps inheriting.
            this.def.Update();
        }

        public RawSectionDef GetRawSectionDef()
        {
            // Returns the live RawSectionDef, not a copy. Changes to it show at once through this
            // SectionDef's getters and reach the file only when Update is called.
            return this.def;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="xmlDocument">XML文書の文字列</param>
        /// <param name="keyword">生成先のキーワード</param>
        public SectionDef(string xmlDocument, FullKeyword keyword)
        {
            // SectionDefManager.Reset uses this to build the no-keyword entry from
            // hardCodedDefault without any file.
            this.keyword = keyword;
            this.def = new RawSectionDef(xmlDocument, keyword);
        }
        public SectionDef(FullKeyword keyword)
        {
            // Loads this keyword's file, and leaves every field empty when the file does not
            // exist.
            this.keyword = keyword;
            this.def = new RawSectionDef(keyword);
        }
    }

    /// <summary>
    /// A static, process-wide map from short keyword to FullKeyword, with each method locking on
    /// typeof(ShortKeywordFinder). Empty short keywords are never stored, because Append and
    /// Replace treat "" as "no short keyword". Replace drops a keyword's earlier short keyword
    /// before adding the new one.
    /// </summary>
    public class ShortKeywordFinder
    {
        private static System.Collections.Generic.Dictionary<string, FullKeyword> table = new System.Collections.Generic.Dictionary<string, FullKeyword>();
        
        /// <summary>
        /// 短縮キーテーブルのリセット
        /// </summary>
        public static void Reset()
        {
            lock (typeof(ShortKeywordFinder))
            {
                // Clears only the short-keyword map. SectionDefManager.Reset does not call this,
                // so entries from before a manager reset stay until this runs.
                table.Clear();
            }
        }

        /// <summary>
        /// 短縮キーワードの存在チェック
        /// </summary>
        public static bool IsShortKeyword(string shortKeyword)
        {
            bool b;
            lock (typeof(ShortKeywordFinder))
            {
                // Dictionary.ContainsKey throws ArgumentNullException for a null key, so callers
                // must pass a string, possibly an empty one.
                b = table.ContainsKey(shortKeyword);
            }
            return b;
        }

        /// <summary>
        /// 短縮キーワードからフルキーワードへの変換
        /// </summary>
        public static FullKeyword GetFullKeyword(string shortKeyword)
        {
            FullKeyword result;
            lock (typeof(ShortKeywordFinder))
            {
                if (!table.ContainsKey(shortKeyword))
                {
                    // An unknown short keyword maps to FullKeyword.RootKeyword instead of failing,
                    // so telling "unknown" apart from "maps to root" needs IsShortKeyword.
                    result = FullKeyword.RootKeyword;
                }
                else
                {
                    result = table[shortKeyword];
                }
            }
            return result;
        }

        /// <summary>
        /// 短縮キーワードの登録
        /// </summary>
        public static bool Append(string shortKeyword, FullKeyword fullkeyword)
        {
            bool b;
            lock (typeof(ShortKeywordFinder))
            {
                if (shortKeyword == "")
                {
                    // Empty means "no short keyword" and is accepted without storing anything.
                    b = true;
                }
                else if (table.ContainsKey(shortKeyword))
                {
                    // An existing entry is never overwritten, even when it already maps to the
                    // same keyword; false tells the caller the name is taken.
                    b = false;
                }
                else
                {
                    table.Add(shortKeyword, fullkeyword);
                    b = true;
                }
            }
            return b;
        }

        /// <summary>
        /// フルキーワードから短縮キーワードを削除する
        /// </summary>
        public static void RemoveByKeyword(FullKeyword fullkeyword)
        {
            lock (typeof(ShortKeywordFinder))
            {
                foreach(string shortKeyword in table.Keys)
                {
                    // Only the first matching entry is removed. The immediate return also leaves
                    // the foreach before the dictionary enumerator runs again, which would
                    // otherwise throw because the dictionary changed.
                    if(table[shortKeyword] == fullkeyword)
                    {
                        table.Remove(shortKeyword);
                        return;
                    }
                }
            }
            // Reached whenever no short keyword maps to the keyword, including a keyword that
            // never had one, so callers must check first or catch this.
            throw new System.ApplicationException("ShortKeywordFinderに存在しないキーワードの削除がリクエストされ巻いた。");
        }

        /// <summary>
        /// 短縮キーワードの変更・削除（空文字の時）
        /// </summary>
        public static bool Replace(string shortKeyword, FullKeyword fullkeyword)
        {
            bool b;
            lock (typeof(ShortKeywordFinder))
            {
                // A taken non-empty short keyword is refused with no change, whether it belongs to
                // another keyword or to this one. Example: keyword A holds "s1" and asks for a
                // free "s2": "s1" is removed, "s2" is added, and the result is true. Asking for ""
                // removes "s1" and adds nothing.
                if (shortKeyword != "" && table.ContainsKey(shortKeyword))
                {
                    b = false;
                }
                else
                {
                    foreach (string key in table.Keys)
                    {
                        if (table[key] == fullkeyword)
                        {
                            table.Remove(key);
                            // break ends the loop right after Remove, before the enumerator could
                            // take another step on the changed dictionary, so only one old entry
                            // is removed.
                            break;
                        }
                    }

                    if (shortKeyword == "")
                    {
                        b = true;
                    }
                    else
                    {
                        table.Add(shortKeyword, fullkeyword);
                        b = true;
                    }
                }
            }
            return b;
        }

        public static string GetNewShortKeyword()
        {
            // Returns the first name of the form s1, s2, s3 and so on that is not in the table;
            // with s1 and s2 taken it returns "s3". Nothing is reserved, because each
            // IsShortKeyword call locks on its own, so the name stays free only until someone
            // registers it.
            int i=1;
            while(true){
                string shortKeyword = "s" + i.ToString();
                if (!IsShortKeyword(shortKeyword))
                {
                    return shortKeyword;
                }
                i++;
            }
        }
    }


    /// <summary>
    /// A static registry of SectionDef objects keyed by FullKeyword, locked on
    /// typeof(SectionDefManager). Reset fills it, and the static constructor runs Reset on first
    /// use. It adds the no-keyword entry from hardCodedDefault, one entry per section-definition
    /// file, and a root entry that is created and saved when no file provides one. SectionDef
    /// getters call back into GetSectionDef to reach parents.
    /// </summary>
    public class SectionDefManager
    {
        /// <summary>
        /// The definition behind the no-keyword entry, where inheritance walks end. Being const, it
        /// is built at compile time, so every Common member used in it must itself be a constant.
        /// Elements it leaves out (short keyword, AdSense, gamer tag, Maps key, hide flag,
        /// authorisation IDs) stay empty or false.
        /// </summary>
        private const string hardCodedDefault
            = "<?xml version='1.0'?>"
            + "<" + Common.SecDefXmlRootElement
            + " xmlns='" + Common.XMLSchemas.MagSiteSectionDef.Namespace + "'>"
            + "<" + Common.SecDefXmlTitle + ">題未定</"
            + Common.SecDefXmlTitle+ ">"
            + "<" + Common.SecDefXmlHeadTextType + ">PlaneText</"
            + Common.SecDefXmlHeadTextType + ">"
            + "<" + Common.SecDefXmlHeadText + ">以下のコンテンツをお楽しみ下さい。</"
            + Common.SecDefXmlHeadText + ">"
            + "<" + Common.SecDefXmlFootTextType + ">PlaneText</"
            + Common.SecDefXmlFootTextType + ">"
            + "<" + Common.SecDefXmlFootText + ">コンテンツはお楽しみ頂けましたか?</"
            + Common.SecDefXmlFootText + ">"
            + "<" + Common.SecDefXmlSystemMessageTitle + ">システムからのお知らせ</"
            + Common.SecDefXmlSystemMessageTitle + ">"
            + "<" + Common.SecDefXmlNewContentsTitle + ">最近のコンテンツ一覧</"
            + Common.SecDefXmlNewContentsTitle + ">"
            + "<" + Common.SecDefXmlTopContentsTitle + ">過去3日間に最も読まれたコンテンツ</"
            + Common.SecDefXmlTopContentsTitle + ">"
            + "<" + Common.SecDefXmlTopKeywordsTitle + ">過去3日間に最も読まれたキーワード</"
            + Common.SecDefXmlTopKeywordsTitle + ">"
            + "<" + Common.SecDefXmlChildKeywordsTitle + ">下位のキーワード一覧</"
            + Common.SecDefXmlChildKeywordsTitle + ">"
            + "<" + Common.SecDefXmlContentsListTitle + ">キーワードのコンテンツ一覧</"
            + Common.SecDefXmlContentsListTitle + ">"
            + "<" + Common.SecDefXmlLinkTitle + ">リンク</"
            + Common.SecDefXmlLinkTitle + ">"
            + "<" + Common.SecDefXmlAdminstratorName + ">サイト管理者</"
            + Common.SecDefXmlAdminstratorName + ">"
            + "<" + Common.SecDefXmlAdminstratorMailAddress + ">nobody@nowhere</"
            + Common.SecDefXmlAdminstratorMailAddress + ">"
            + "<" + Common.SecDefXmlAutoReportMailAddress + ">nobody@nowhere</"
            + Common.SecDefXmlAutoReportMailAddress + ">"
            + "<" + Common.SecDefXmlTitlePictureURI + ">title001.gif</"
            + Common.SecDefXmlTitlePictureURI + ">"
            + "<" + Common.SecDefXmlStyleSheetURI + ">default.css</"
            + Common.SecDefXmlStyleSheetURI + ">"
            + "<" + Common.SecDefXmlSmtpServerHostName + ">*</"
            + Common.SecDefXmlSmtpServerHostName + ">"
            + "<" + Common.SecDefXmlAmazonAssociateID + ">*</"
            + Common.SecDefXmlAmazonAssociateID + ">"
            + "</" + Common.SecDefXmlRootElement + ">";

        static SectionDefManager()
        {
            // The table must exist before Reset, which clears and fills it. An exception from
            // Reset here, for example from a malformed file, surfaces as
            // TypeInitializationException and leaves the type unusable.
            table = new System.Collections.Generic.Dictionary<FullKeyword, SectionDef>();
            SectionDefManager.Reset();
        }

        private static readonly System.Collections.Generic.Dictionary<FullKeyword, SectionDef> table;

        /// <summary>
        /// キーワードからサイト定義を取得する
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public static SectionDef GetSectionDef(FullKeyword keyword)
        {
            SectionDef result;
            lock (typeof(SectionDefManager))
            {
                // Monitor locks are re-entrant, so the lock that IsSectionDef takes again on the
                // same object does not deadlock.
                if (!IsSectionDef(keyword))
                {
                    throw new System.ApplicationException(
                        "存在しないキーワードが指定されました。");
                }
                // The returned SectionDef is the shared instance, not a copy.
                result = table[keyword];
            }
            return result;
        }

        /// <summary>
        /// サイト定義の存在確認
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public static bool IsSectionDef(FullKeyword keyword)
        {
            bool b;
            lock (typeof(SectionDefManager))
            {
                b = table.ContainsKey(keyword);
            }
            return b;
        }

        /// <summary>
        /// サイト定義を新規に作成する。
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public static SectionDef AddKeyword(FullKeyword keyword)
        {
            SectionDef secDef;
            lock (typeof(SectionDefManager))
            {
                if (IsSectionDef(keyword))
                {
                    // Duplicates throw instead of replacing the entry, so a keyword must be
                    // removed before it can be added again.
                    throw new System.ApplicationException(
                        "既に登録されているキーワードを追加しようとしました。");
                }
                // The new definition loads the keyword's file if there is one. Nothing is saved
                // and no short keyword is registered here; callers such as addSectionDefsFromFiles
                // and Reset do that.
                secDef = new SectionDef(keyword);
                table.Add(keyword, secDef);
            }
            return secDef;
        }

        /// <summary>
        /// サイト定義の記録されているキーワードを列挙する
        /// </summary>
        public static System.Collections.Generic.IEnumerable<FullKeyword>
            EnumerateKeywordsInSectionDefs()
        {
            // 列挙中に他のスレッドが表を変えても壊れないよう、ロックの中で写しを取る
            FullKeyword[] keywords;
            // Because this is an iterator method, the snapshot is taken on the first MoveNext, not
            // when the method is called. The no-keyword entry is left out of the results.
            lock (typeof(SectionDefManager))
            {
                keywords = System.Linq.Enumerable.ToArray(table.Keys);
            }
            foreach (FullKeyword kw in keywords)
            {
                if (!kw.IsNoKeyword())
                {
                    yield return kw;
                }
            }
        }

        /// <summary>
        /// セクション定義クラスをすべて得る。
        /// </summary>
        /// <returns></returns>
        public static SectionDef[] GetSectionDefs()
        {
            lock (typeof(SectionDefManager))
            {
                // Unlike EnumerateKeywordsInSectionDefs, this includes the no-keyword entry. The
                // array is a snapshot, but its elements are the live SectionDef objects.
                return System.Linq.Enumerable.ToArray(table.Values);
            }
        }

        /// <summary>
        /// short keyword keyword table safety access method
        /// <br/>短いキーワードからキーワードテーブルを引く。引いた結果返り値になる。
        /// </summary>
        /// <param name="shortKeyword"></param>
        /// <returns>returns a keyword custed a shortKeywoed</returns>
        public static FullKeyword ShortKeywordToKeyword(string shortKeyword)
        {
            // An unknown short keyword yields FullKeyword.RootKeyword.
            return ShortKeywordFinder.GetFullKeyword(shortKeyword);
        }

        /// <summary>
        /// 指定されたキーワードに対応するサイト定義XMLを削除する。
        /// </summary>
        /// <param name="keyword"></param>
        public static void RemoveByKeyword(FullKeyword keyword)
        {
            lock (typeof(SectionDefManager))
            {
                // The file is deleted before the entry is removed, so if Delete throws, the entry
                // stays; File.Delete does not throw when the file is already gone.
                // ShortKeywordFinder is not changed here.
                System.IO.File.Delete(FileLayout.GetSectionDefFileName(keyword));
                table.Remove(keyword);
            }
        }

        /// <summary>
        /// サイト定義ファイルを検索してすべて取り込む
        /// </summary>
        private static void addSectionDefsFromFiles()
        {
            // The search mask is split into its directory and its file pattern because
            // Directory.GetFiles takes them as separate arguments.
            string[] paths = System.IO.Directory.GetFiles(
                System.IO.Path.GetDirectoryName(FileLayout.GetSectionDefSearchMask()),
                System.IO.Path.GetFileName(FileLayout.GetSectionDefSearchMask()));
            foreach (string path in paths)
            {
                // The file name without its extension is taken as the keyword text.
                string keywordStr = System.IO.Path.GetFileNameWithoutExtension(path);
                FullKeyword fullKeyword = new FullKeyword(keywordStr);
                // AddKeyword throws if two files give the same keyword, and that ends the rest of
                // the scan.
                SectionDef sDef = SectionDefManager.AddKeyword(fullKeyword);
                // Append's result is ignored. If two files name the same short keyword, only the
                // one found first is registered, and a later Update of the other keyword then
                // throws because the name belongs to another keyword.
                ShortKeywordFinder.Append(sDef.ShortKeyword, fullKeyword);
            }
        }

        /// <summary>
        /// リセット
        /// </summary>
        public static void Reset()
        {
            // Runs under the manager lock, and the nested locks taken by AddKeyword and
            // IsSectionDef are re-entrant. Readers that call during a reset wait until the whole
            // table is rebuilt.
            lock (typeof(SectionDefManager))
            {
                table.Clear();
                // The no-keyword entry comes from the string, not from a file, so it is present
                // even when no definition files exist.
                table.Add(FullKeyword.NoKeyword, new SectionDef(hardCodedDefault, FullKeyword.NoKeyword));
                addSectionDefsFromFiles();
                if (!table.ContainsKey(FullKeyword.RootKeyword))
                {
                    // If no file defined the root keyword, a root definition with empty fields is
                    // created. Update writes it to disk so the next Reset finds it as a file, and
                    // its empty ShortKeyword makes Update's Replace only clear any old short
                    // keyword for root.
                    SectionDef secDef = SectionDefManager.AddKeyword(FullKeyword.RootKeyword);
                    secDef.Update();
                }
            }
        }
    }
}
