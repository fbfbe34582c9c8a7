/*
 * Maps each kind of site data to a path under one of two roots: the data root for internal files
 * and the external document root for files exposed by URL. The static constructor takes the roots
 * from a customize.xml found in the application directory or its parent, and SetDataDirectory
 * replaces all of them at once. Each directory helper joins a root with a fixed subdirectory name
 * and creates the directory before returning it. File-name helpers join such a directory with a
 * name built from an item ID, an encoded keyword or a formatted time. The "WithoutMkDir" helpers
 * create the parent directory but not the final per-item folder.
 */
using System;
using System.IO;
using System.Web;

namespace MagSiteLib
{
    public class FileLayout
    {
        #region Constants
        /// <summary>
        /// Fixed subdirectory and file names; most sit under the data root, while attach, resize
        /// and text sit under the external document root.
        /// </summary>
        private const string totalCounterFileName = "counter.txt";
        private const string counterDirectoryName = "counter";
        private const string contentAccessRankingDirectoryName = "contacc";
        private const string keywordAccessRankingDirectoryName = "kwacc";

        private const string totalCounterDirectoryName = "total";
        private const string categoryDirectoryName = "cat";

        private const string oldContentDirectoryName = "cont";
        private const string newContentDirectoryName = "cont2";
        private const string draftContentDirectoryName = "draftcont";
        private const string shortMessageDirectoryName = "shortmsg";
        private const string systemMessageDirectoryName = "sysmsg";
        private const string keywordLinkDirectoryName = "kwlink";
        private const string sectionDefDirectoryName = "def";
        private const string authDirectoryName = "auth";
        private const string attachDirectoryName = "attach";
        private const string resizeCacheDirectoryName = "resize";
        private const string trackBackDirectoryName = "tb";
        private const string bitmapTextDirectoryName = "text";
        private const string contentAsinDirectoryName = "peru";

        /// <summary>
        /// Produces fourteen digits, from year through second, and is reused as the timestamp
        /// prefix of the ranking file names, not only for trackbacks.
        /// </summary>
        public const string TrackBackFileNameDateTimeFormat = "yyyyMMddHHmmss";

        private const string masterFileName = "master.xml";
        #endregion

        #region Configuration
        /// <summary>
        /// Default data root, kept unless customize.xml or SetDataDirectory replaces it.
        /// </summary>
        private static string dataRootDirectory = @"c:\MagSiteData";
        /// <summary>
        /// Stays null when the application path could not be read, in which case methods that use
        /// it directly cannot build paths.
        /// </summary>
        private static string documentRootDirectory = null;
        private static string externalDocumentRootDirectory = null;
        private static string externalDocumentRootURLHeader = null;

        /// <summary>
        /// Runs once before first use: read the app path, look for customize.xml there, then in the
        /// parent directory, and load whichever is found first.
        /// </summary>
        static FileLayout()
        {
            try
            {
                documentRootDirectory = HttpRuntime.AppDomainAppPath;
                externalDocumentRootDirectory = documentRootDirectory;
            }
            catch (System.Exception)
            {
                // Outside a web host, reading the app path can throw; the defaults are then kept
                // and the external root stays null.
                return;
            }
            if (documentRootDirectory == null)
            {
                return;
            }

            string filename = Path.Combine(documentRootDirectory, "customize.xml");
            if (!File.Exists(filename))
            {
                string parentDirectory = Path.GetDirectoryName(documentRootDirectory);
                // GetDirectoryName of a path that ends in a separator returns that same directory,
                // so the trailing separator is stripped first; for example, "c:\web\app\" becomes
                // "c:\web\app" and yields the parent "c:\web".
                if (documentRootDirectory.EndsWith(new string(Path.DirectorySeparatorChar, 1)) ||
                    documentRootDirectory.EndsWith(new string(Path.AltDirectorySeparatorChar, 1)))
                {
                    parentDirectory = Path.GetDirectoryName(documentRootDirectory.Substring(0, documentRootDirectory.Length - 1));
                }

                // With no parent to search, the defaults stay in effect.
                if (parentDirectory == string.Empty) return;
                filename = Path.Combine(parentDirectory, "customize.xml");
                if (!File.Exists(filename)) return;

            }

            var doc = new System.Xml.XmlDocument();
            // With no resolver, DTDs and external entities named in the file are not fetched while
            // loading.
            doc.XmlResolver = null;
            doc.Load(filename);

            // Only the first matching element in the customize namespace counts, and a missing
            // element leaves the current value unchanged.
            var dataDirectoryNodes = doc.GetElementsByTagName("dataDirectory", "http://www.sellavio.co.jp/ns/magsite1/customize");
            if (dataDirectoryNodes.Count > 0) dataRootDirectory = (dataDirectoryNodes[0].InnerText);

            var externalDirectoryNodes = doc.GetElementsByTagName("externalDocumentRootDirectory", "http://www.sellavio.co.jp/ns/magsite1/customize");
            if (externalDirectoryNodes.Count > 0) externalDocumentRootDirectory = (externalDirectoryNodes[0].InnerText);

            var urlHeaderNodes = doc.GetElementsByTagName("externalDocumentRootURLHeader", "http://www.sellavio.co.jp/ns/magsite1/customize");
            if (urlHeaderNodes.Count > 0) externalDocumentRootURLHeader = (urlHeaderNodes[0].InnerText);
        }


        /// <summary>
        /// Directory.CreateDirectory also creates any missing intermediate directories, so nested
        /// paths can be requested directly.
        /// </summary>
        private static void fastCreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        #endregion

        #region Directory paths
        /// <summary>
        /// Every read creates the root if it is missing, so callers never receive a path that does
        /// not exist.
        /// </summary>
        public static string DataRootDirectory
        {
            get
            {
                fastCreateDirectory(dataRootDirectory);
                return dataRootDirectory;
            }
        }

        public static string ExternalDocumentRootDirectory
        {
            get
            {
                fastCreateDirectory(externalDocumentRootDirectory);
                return externalDocumentRootDirectory;
            }
        }

        /// <summary>
        /// Unlike the directory properties, it creates nothing and may return null when no
        /// configuration supplied a header.
        /// </summary>
        public static string ExternalDocumentRootURLHeader
        {
            get
            {
                return externalDocumentRootURLHeader;
            }
        }


        /// <summary>
        /// Overrides everything the static constructor loaded: the document root becomes "doc" and
        /// the external root becomes "ext" under the given directory, and a fixed URL header is
        /// set.
        /// </summary>
        public static void SetDataDirectory(string directory)
        {
            dataRootDirectory = directory;
            documentRootDirectory = Path.Combine(directory, "doc");
            externalDocumentRootDirectory = Path.Combine(directory, "ext");
            externalDocumentRootURLHeader = "/abc/";
        }

        private static string getCounterDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, counterDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        private static string getContentAccessRankingDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, contentAccessRankingDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        private static string getAsinContentDirectoryRoot()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, contentAsinDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        /// <summary>
        /// Layout is root, then encoded keyword, then year; all three levels are created on each
        /// call.
        /// </summary>
        private static string getAsinContentDirectory(FullKeyword kw, int year)
        {
            string tmp = Path.Combine(getAsinContentDirectoryRoot(), kw.EncodedKeyword);
            string ret = Path.Combine(tmp, year.ToString());
            fastCreateDirectory(ret);
            return ret;
        }

        private static string getKeywordAccessRankingDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, keywordAccessRankingDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        public static string GetOldContentDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, oldContentDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        /// <summary>
        /// The year is formatted without padding, so year 2 gives "&lt;data root&gt;\cont2\2", the
        /// directory ContentFileAccessLayer looks up under key 2.
        /// </summary>
        public static string GetNewContentDirectory(int year)
        {
            string tmp = Path.Combine(FileLayout.DataRootDirectory, newContentDirectoryName);
            string ret = Path.Combine(tmp, year.ToString());
            fastCreateDirectory(ret);
            return ret;
        }

        /// <summary>
        /// Returns full paths of every subdirectory; the caller filters them down to numeric names.
        /// </summary>
        public static string[] GetNewContentDirectorys()
        {
            string tmp = Path.Combine(FileLayout.DataRootDirectory, newContentDirectoryName);
            fastCreateDirectory(tmp);
            return Directory.GetDirectories(tmp);
        }

        private static string getDraftContentDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, draftContentDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }


        private static string getTotalCounterDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, totalCounterDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        private static string getSystemMessageDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, systemMessageDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        private static string getKeywordLinkDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, keywordLinkDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        private static string getSectionDefDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, sectionDefDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }



        private static string getAuthDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, authDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        /// <summary>
        /// Creates the shared attach directory but not the per-item folder named by the item's ID.
        /// </summary>
        public static string GetAttachedDirectoryNameWithoutMkDir(ItemID itemID)
        {
            string tmp = Path.Combine(FileLayout.ExternalDocumentRootDirectory, attachDirectoryName);
            fastCreateDirectory(tmp);
            return Path.Combine(tmp, itemID.ID);
        }

        /// <summary>
        /// The backup folder is a sibling named by the item folder's path with ".bak" appended.
        /// </summary>
        public static string GetAttachedDirectoryNameForBackupWithoutMkDir(ItemID itemID)
        {
            return FileLayout.GetAttachedDirectoryNameWithoutMkDir(itemID) + ".bak";
        }

        private static string getAttachDirectory(ItemID itemID)
        {
            string ret = FileLayout.GetAttachedDirectoryNameWithoutMkDir(itemID);
            fastCreateDirectory(ret);
            return ret;
        }

        public static string GetResizeCacheDirectoryNameWithoutMkDir(ItemID itemID)
        {
            string tmp = Path.Combine(FileLayout.ExternalDocumentRootDirectory, resizeCacheDirectoryName);
            fastCreateDirectory(tmp);
            return Path.Combine(tmp, itemID.ID);
        }

        public static string GetResizeCacheDirectoryNameForBackupWithoutMkDir(ItemID itemID)
        {
            return FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(itemID) + ".bak";
        }

        /// <summary>
        /// Two levels are created: the item folder, then a folder named by the width in pixels.
        /// </summary>
        private static string getResizeCacheDirectory(ItemID itemID, int pixelWidth)
        {
            string itemDirectory = FileLayout.GetResizeCacheDirectoryNameWithoutMkDir(itemID);
            fastCreateDirectory(itemDirectory);
            string ret = System.IO.Path.Combine(itemDirectory, pixelWidth.ToString());
            fastCreateDirectory(ret);
            return ret;
        }


        /// <summary>
        /// Lives under the data root, not the external root, unlike attachments and resize caches.
        /// </summary>
        public static string GetTrackBackDirectoryNameWithoutMkDir(ItemID itemID)
        {
            string tmp = Path.Combine(FileLayout.DataRootDirectory, trackBackDirectoryName);
            fastCreateDirectory(tmp);
            return Path.Combine(tmp, itemID.ID);
        }

        private static string getTrackBackDirectory(ItemID itemID)
        {
            string ret = FileLayout.GetTrackBackDirectoryNameWithoutMkDir(itemID);
            fastCreateDirectory(ret);
            return ret;
        }

        private static string getTextDirectory()
        {
            string ret = Path.Combine(FileLayout.ExternalDocumentRootDirectory, bitmapTextDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }


        private static string getCategoryDirectory()
        {
            string ret = Path.Combine(FileLayout.DataRootDirectory, categoryDirectoryName);
            fastCreateDirectory(ret);
            return ret;
        }

        #endregion

        #region File names

        /// <summary>
        /// The quoted parts of the format string are copied literally, so the name is "counter",
        /// then eight date digits, then ".txt".
        /// </summary>
        public static string GetOneDayCounterFileName(DateTime day)
        {
            return Path.Combine(
                getCounterDirectory(),
                day.ToString("'counter'yyyyMMdd'.txt'")
                );
        }


        /// <summary>
        /// Matches both the date-stamped files and the "total_" files in this directory.
        /// </summary>
        public static string GetContentAccessRankingWildCard()
        {
            return Path.Combine(
                getContentAccessRankingDirectory(),
                @"*.acc");
        }
        /// <summary>
        /// Name is the fourteen-digit timestamp, an underscore, then the encoded keyword, with the
        /// .acc extension.
        /// </summary>
        public static string GetContentAccessRankingFileName(FullKeyword keyword, DateTime targetDay)
        {
            return Path.Combine(
                getContentAccessRankingDirectory(),
                targetDay.ToString(TrackBackFileNameDateTimeFormat) + "_" + keyword.EncodedKeyword + ".acc");
        }

        public static string GetContentAccessTotalRankingFileName(FullKeyword keyword)
        {
            return Path.Combine(
                getContentAccessRankingDirectory(),
                "total_" + keyword.EncodedKeyword + ".acc");
        }


        public static string GetKeywordAccessRankingWildCard()
        {
            return Path.Combine(
                getKeywordAccessRankingDirectory(),
                @"*.acc");
        }
        public static string GetKeywordAccessRankingFileName(FullKeyword keyword, DateTime targetDay)
        {
            return Path.Combine(
                getKeywordAccessRankingDirectory(),
                targetDay.ToString(TrackBackFileNameDateTimeFormat) + "_" + keyword.EncodedKeyword + ".acc");
        }

        /// <summary>
        /// Keyword rankings follow the same naming as content rankings but in their own directory.
        /// </summary>
        public static string GetKeywordAccessTotalRankingFileName(FullKeyword keyword)
        {
            return Path.Combine(
                getKeywordAccessRankingDirectory(),
                "total_" + keyword.EncodedKeyword + ".acc");
        }


        /// <summary>
        /// Builds "&lt;ID&gt;_&lt;encoded keyword&gt;.xmlcol", the shape that
        /// ContentFileAccessLayerPerDirectory splits back apart; draft IDs go to the draft
        /// directory regardless of year, and all others go to the directory for the year of their
        /// date.
        /// </summary>
        public static string GetContentFileName(ItemID contentItemID, FullKeyword keyword)
        {
            System.Text.StringBuilder tmp = new System.Text.StringBuilder();
            tmp.Append(contentItemID.ID);
            tmp.Append('_');
            tmp.Append(keyword.EncodedKeyword);
            tmp.Append(".xmlcol");

            return Path.Combine(
                contentItemID.IsDraftItemID() ? getDraftContentDirectory() : GetNewContentDirectory(contentItemID.GetDateTime().Year),
                tmp.ToString());
        }

        /// <summary>
        /// String concatenation uses the ItemID's ToString, not its ID field.
        /// </summary>
        public static string GetTotalCounterFileName(ItemID contentItemID)
        {
            return Path.Combine(
                getTotalCounterDirectory(),
                contentItemID + ".txt");
        }

        /// <summary>
        /// Same mask that the per-year content scan uses.
        /// </summary>
        public static string GetContentSearchMask(int year)
        {
            return Path.Combine(
                GetNewContentDirectory(year),
                "??????????????_*.xmlcol");
        }

        /// <summary>
        /// Matches this ID under any keyword in its year directory.
        /// </summary>
        public static string GetContentSearchMaskForID(ItemID contentItemID)
        {
            return Path.Combine(
                GetNewContentDirectory(contentItemID.GetDateTime().Year),
                contentItemID.ID + "_*.xmlcol");
        }

        public static string GetDraftContentSearchMask()
        {
            return Path.Combine(
                getDraftContentDirectory(),
                @"??????????????_*.xmlcol");
        }


        /// <summary>
        /// Matches every draft filed under one exact encoded keyword.
        /// </summary>
        public static string GetDraftContentSearchMask(FullKeyword keyword)
        {
            return Path.Combine(
                getDraftContentDirectory(),
                "??????????????_" + keyword.EncodedKeyword + ".xmlcol");
        }

        /// <summary>
        /// The name is just the ID with ".xmlnews" in one shared directory, whatever the keyword.
        /// </summary>
        public static string GetSystemMessageFileName(ItemID systemMessageItemID, FullKeyword keyword)
        {
            return Path.Combine(
                getSystemMessageDirectory(),
                systemMessageItemID.ID + ".xmlnews"
                );
        }

        public static string GetSystemMessageSearchMask(int year)
        {
            return Path.Combine(
                getSystemMessageDirectory(),
                @"??????????????.xmlnews"
                );
        }

        /// <summary>
        /// The NoKeyword value has no file of its own, so asking for it throws an
        /// ApplicationException instead of building a name.
        /// </summary>
        public static string GetKeywordLinkFileName(FullKeyword keyword)
        {
            if (keyword.IsNoKeyword())
            {
                throw new System.ApplicationException("キーワード無しに対応するリンク情報ファイルのファイル名はありません。");
            }
            return Path.Combine(
                getKeywordLinkDirectory(),
                keyword.EncodedKeyword + ".xml"
                );
        }

        public static string GetSectionDefFileName(FullKeyword keyword)
        {
            if (keyword.IsNoKeyword())
            {
                throw new System.ApplicationException("キーワード無しに対応するセクション定義ファイルのファイル名はありません。");
            }
            return Path.Combine(
                getSectionDefDirectory(),
                keyword.EncodedKeyword + ".xml"
                );
        }

        public static string GetSectionDefSearchMask()
        {
            return Path.Combine(
                getSectionDefDirectory(),
                "*.xml"
                );
        }

        /// <summary>
        /// Encodes the attachment name with KeywordFileNameEncoder and creates the per-item folder
        /// before returning.
        /// </summary>
        public static string GetAttachedFileName(ItemID itemID, string filename)
        {
            return Path.Combine(
                getAttachDirectory(itemID),
                KeywordFileNameEncoder.Encode(filename)
                );
        }

        /// <summary>
        /// The cache path varies by item, width and encoded name, so each width has its own copy.
        /// </summary>
        public static string GetResizeCacheFileName(ItemID itemID, int pixelWidth, string filename)
        {
            return Path.Combine(
                getResizeCacheDirectory(itemID, pixelWidth),
                KeywordFileNameEncoder.Encode(filename)
                );
        }


        public static string GetAuthMasterFileName()
        {
            return Path.Combine(getAuthDirectory(), masterFileName);
        }


        /// <summary>
        /// PNG and GIF variants share the same encoded base name in the external text directory.
        /// </summary>
        public static string GetBitmapTextFilenamePng(string text)
        {
            return Path.Combine(
                getTextDirectory(),
                BitmapText.EncodeText(text) + ".png"
                );
        }
        public static string GetBitmapTextFilenameGif(string text)
        {
            return Path.Combine(
                getTextDirectory(),
                BitmapText.EncodeText(text) + ".gif"
                );
        }

        /// <summary>
        /// One file per received trackback, named by its fourteen-digit receive time; this creates
        /// the item's folder.
        /// </summary>
        public static string GetRecievedTrackBackFileName(ItemID itemID, DateTime targetDateTime)
        {
            return Path.Combine(getTrackBackDirectory(itemID),
                targetDateTime.ToString(TrackBackFileNameDateTimeFormat) + ".xml");
        }

        /// <summary>
        /// Builds the mask without creating the item's folder, so an item with no trackbacks leaves
        /// no empty directory.
        /// </summary>
        public static string GetRecievedTrackBackSearchMask(ItemID itemID)
        {
            return Path.Combine(FileLayout.GetTrackBackDirectoryNameWithoutMkDir(itemID),
                @"??????????????.xml");
        }


        public static string GetCategoryFileName(string categoryName)
        {
            return Path.Combine(
                getCategoryDirectory(),
                KeywordFileNameEncoder.Encode(categoryName) + ".xml"
                );
        }

        /// <summary>
        /// Mask that matches every category file in the category directory.
        /// </summary>
        public static string GetCategoryRemovePath()
        {
            return Path.Combine(
                getCategoryDirectory(),
                "*.xml"
                );
        }


        /// <summary>
        /// Uses the raw field without creating anything; Path.Combine throws when the field is
        /// null.
        /// </summary>
        public static string GetRobotsTxtFileName()
        {
            return Path.Combine(
                documentRootDirectory,
                "robots.txt");
        }

        #endregion

        public static string GetOldTotalConterListFileName()
        {
            return Path.Combine(FileLayout.getContentAccessRankingDirectory(), "total_.acc");
        }

        /// <summary>
        /// The year is already the directory, so the name holds only ten digits, month through
        /// second, which matches the ten-wildcard mask below.
        /// </summary>
        public static string GetAsinContentFileName(FullKeyword kw, DateTime dt)
        {
            return Path.Combine(FileLayout.getAsinContentDirectory(kw, dt.Year), dt.ToString("MMddHHmmss") + ".xml");
        }

        public static string GetAsinContentSeachMask(FullKeyword kw,int year)
        {
            return Path.Combine(FileLayout.getAsinContentDirectory(kw,year),
                @"??????????.xml");
        }
    }
}
