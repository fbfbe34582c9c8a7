/*
 * Stores each trackback ping received for an article as its own XML file, named by the second it
 * arrived (the next free second when another ping has that name), and caches each article's list
 * of pings behind a weak reference. It also sends outgoing pings and writes auto-discovery RDF.
 * TrackBackRecord writes and reads one file.
 * TrackBackRecordManager runs all list access under one type-wide lock, loads a list from disk
 * when needed, keeps it sorted oldest first and deletes files. TrackBackTransmitter does its whole
 * HTTP exchange in its constructor, so its properties only report the result.
 * TrackBackAutoDiscovery writes into an XmlWriter that the caller owns.
 */
#region Using Directives

using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Xml;

#endregion

namespace MagSiteLib
{
	/// <summary>
	/// trackBackの到着記録を保持するクラス
	/// </summary>
	public class TrackBackRecord : System.IComparable
	{
		#region コンストラクタ

		/// <param name="itemID">記事の項目ID</param>
		/// <param name="recievedDateTime">trackBackを受け取った年月日時間等</param>
		/// <param name="title">trackBackのタイトル</param>
		/// <param name="excerpt">trackBackの摘要部分</param>
		/// <param name="url">trackBackの送信先のURL</param>
		/// <param name="siteName">trackBackの送信先のサイト名</param>
		/// <param name="ipAddress">trackBackの送信元のIPアドレス</param>
		public TrackBackRecord(ItemID itemID, string title, string excerpt, string url
			, string siteName, IPAddress ipAddress, DateTime recievedDateTime)
		{
			// Builds a record for a newly received ping; nothing reaches disk until Update is
			// called.
			this.ItemID = itemID;
			this.Title = title;
			this.Excerpt = excerpt;
			this.Url = url;
			this.SiteName = siteName;
			this.IpAddress = ipAddress;
			this.RecievedDateTime = recievedDateTime;
		}	

		/// <summary>
		/// 到着記録情報を読み込む場合のコンストラクタ
		/// </summary>
		/// <param name="itemID">記事の項目ID</param>
		/// <param name="recievedDateTime">データベース上のキー</param>
		public TrackBackRecord(ItemID itemID, DateTime recievedDateTime)
		{
			this.ItemID = itemID;
			// The date passed in only locates the file; it is replaced below by the date stored
			// inside the file.
			this.RecievedDateTime = recievedDateTime;

			string path = FileLayout.GetRecievedTrackBackFileName(itemID, recievedDateTime);
			
			XmlDocument doc = new XmlDocument();
			// A malformed file throws XmlException here; loadRecords catches it, and the
			// FormatException from the IP or date parse below, and skips that file.
			doc.Load(path);

			// Each field is the text of the first element of that name in the trackback namespace,
			// so any later copies are ignored.
			this.Title = doc.GetElementsByTagName("title", "http://www.sellavio.co.jp/ns/magsite1/trackBack")[0].InnerText;
			this.Excerpt = doc.GetElementsByTagName("excerpt", "http://www.sellavio.co.jp/ns/magsite1/trackBack")[0].InnerText;
			this.Url = doc.GetElementsByTagName("url", "http://www.sellavio.co.jp/ns/magsite1/trackBack")[0].InnerText;
			this.SiteName = doc.GetElementsByTagName("siteName", "http://www.sellavio.co.jp/ns/magsite1/trackBack")[0].InnerText;
			{
				string ipAddressText = doc.GetElementsByTagName("ipAddress", "http://www.sellavio.co.jp/ns/magsite1/trackBack")[0].InnerText;
				this.IpAddress = IPAddress.Parse( ipAddressText );
			}
			{
				string recievedDate = doc.GetElementsByTagName("recievedDate", "http://www.sellavio.co.jp/ns/magsite1/trackBack")[0].InnerText;
				// Parses the 14-digit text with the same format that save writes, so the time
				// round-trips to the second.
				this.RecievedDateTime = DateTime.ParseExact(recievedDate, TrackBackDateTimeFormat, null);
			}
		}

		#endregion
		/// <summary>trackBackの到着記録情報をデータベースに保存する(スレッド保証なし)</summary>
		private void save()
		{
			string path = FileLayout.GetRecievedTrackBackFileName(this.ItemID, this.RecievedDateTime);
			
			// Writes to a sibling .$$$ file first, so a failure while writing leaves the existing
			// record file unchanged.
			string writePath = Path.ChangeExtension(path, ".$$$");
			XmlTextWriter writer = new XmlTextWriter(writePath, System.Text.Encoding.UTF8);
			try
			{
				writer.WriteStartDocument();
				UtilXmlWriter.WriteNewline(writer);

				writer.WriteStartElement("trackBack", "http://www.sellavio.co.jp/ns/magsite1/trackBack");
				UtilXmlWriter.WriteNewline(writer);

				UtilXmlWriter.WriteElementString(writer, "title", "http://www.sellavio.co.jp/ns/magsite1/trackBack", this.Title);
				UtilXmlWriter.WriteElementString(writer, "excerpt", "http://www.sellavio.co.jp/ns/magsite1/trackBack", this.Excerpt);
				UtilXmlWriter.WriteElementString(writer, "url", "http://www.sellavio.co.jp/ns/magsite1/trackBack", this.Url);
				UtilXmlWriter.WriteElementString(writer, "siteName", "http://www.sellavio.co.jp/ns/magsite1/trackBack", this.SiteName);

				UtilXmlWriter.WriteElementString(writer, "ipAddress", "http://www.sellavio.co.jp/ns/magsite1/trackBack", this.IpAddress.ToString());
				UtilXmlWriter.WriteElementString(writer, "recievedDate", "http://www.sellavio.co.jp/ns/magsite1/trackBack", this.RecievedDateTime.ToString(TrackBackDateTimeFormat));						
				
				UtilXmlWriter.WriteEndElement(writer);
				writer.WriteEndDocument();
			}
			finally
			{
				// Closing in finally releases the temp file even when a write throws; the
				// exception still propagates and the file swap below is skipped.
				writer.Close();
			}

			// The previous version is kept as .bak, replacing any older backup, before the new
			// file takes its name.
			if (File.Exists(path))
			{
				string backUpPath = Path.ChangeExtension(path, ".bak");
				File.Delete(backUpPath);
				File.Move(path, backUpPath);
			}
			File.Delete(path);
			File.Move(writePath, path);
		}

		/// <summary>trackBackの送受信記録情報をデータベースに保存する</summary>
		public void Update()
		{
			// Locks on this record only, so saves of the same instance run one at a time; the
			// manager also calls this while holding its own type-wide lock.
			lock (this)
			{
				save();
			}
		}

		/// <summary>
		/// 時刻を使って比較する
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public int CompareTo(object obj)
		{
			// Throws InvalidCastException if obj is not a TrackBackRecord; ArrayList.Sort in
			// AddRecord uses this to keep each list oldest first.
			return this.RecievedDateTime.CompareTo(
				((TrackBackRecord)obj).RecievedDateTime );
		}

		#region データフィールド

		/// <summary>trackBackの到着記録情報を保存するファイル名に使われる時刻情報の書式</summary>
		public const string TrackBackDateTimeFormat = "yyyyMMddHHmmss";

		/// <summary>記事の記事の項目ID</summary>
		public readonly ItemID ItemID;

		/// <summary>trackBackで送られてきた記事の表題</summary>
		public readonly string Title;

		/// <summary>trackBackで送られてきたサイトの記事の摘要部分</summary>
		public readonly string Excerpt;

		/// <summary>trackBackを受け取った先のURI</summary>
		public readonly string Url;

		/// <summary>trackBackを送ってきたサイトの名前</summary>
		public readonly string SiteName;

		/// <summary>trackBackを送ってきたサイトのIPアドレス</summary>
		public readonly IPAddress IpAddress;

		/// <summary>trackBackを受け取った年月日時間等</summary>
		public readonly DateTime RecievedDateTime;

		#endregion
	}

	/// <summary>trackBackの到着記録一覧を管理するクラス</summary>
	public class TrackBackRecordManager
	{
		/// <summary>メモリキャッシュをリセットする</summary>
		public static void Reset()
		{
			// Drops every cached list, so later reads load from disk again.
			lock (typeof(TrackBackRecordManager))
			{
				cache.Clear();
			}
		}

		/// <summary>空きメモリを確保するためにガベージコレクタにメモリを開放された条件かをチェック</summary>
		public static bool IsGCedItem(ItemID itemID)
		{
			// True only when the item has a cache entry whose list has been collected; an item
			// never loaded, or one removed by RemoveContent, gives false.
			WeakReference wr = (WeakReference)(cache[itemID]);
			return (wr != null) && (!wr.IsAlive);
		}

		/// <summary>trackBackの到着記録情報を配列に読み込む</summary>
		private static ArrayList loadRecords(ItemID itemID)
		{
			ArrayList results = new ArrayList();
			
			// The mask is split into a directory and a file pattern for Directory.GetFiles.
			string searchPattern = FileLayout.GetRecievedTrackBackSearchMask(itemID);
			if ( ! Directory.Exists( Path.GetDirectoryName(searchPattern)))
			{
				// Null, rather than an empty list, means the item has no trackback directory; that
				// result is not cached, so each call checks the disk again.
				return null;
			}
						
			string[] paths = Directory.GetFiles(
				Path.GetDirectoryName(searchPattern),
				Path.GetFileName(searchPattern));

			// File names are the 14-digit timestamp, so sorting the names puts the records in
			// arrival order.
			Array.Sort(paths);
			
			foreach (string path in paths)
			{
				try
				{
					// A file whose name is not exactly a yyyyMMddHHmmss timestamp throws
					// FormatException and is skipped.
					DateTime dt = DateTime.ParseExact(
						System.IO.Path.GetFileNameWithoutExtension(path), "yyyyMMddHHmmss", null);
					results.Add(new TrackBackRecord(itemID, dt));
				}
				catch(XmlException)
				{
				}
				catch(FormatException)
				{
				}
			}

			// Only a weak reference is cached, so the list can be collected when memory is short
			// and reloaded later through getRecords.
			cache[itemID] = new WeakReference(results);	

			return results;
		}

		/// <summary>trackBackの到着記録情報をキャッシュから取り出すか、なければ新しく作る</summary>
		private static ArrayList getRecords(ItemID itemID)
		{
			ArrayList records = null;

			// Callers must hold the type lock. A missing entry and a collected target both lead to
			// a fresh load, which may return null.
			WeakReference wr = (WeakReference)(cache[itemID]);
			if (wr == null)
			{
				records = loadRecords(itemID);
			}
			else
			{
				records = (ArrayList)wr.Target;
				if (records == null)
				{
					records = loadRecords(itemID);
				}
			}

			return records;
		}

		/// <summary>trackBackの到着記録情報配列を取得する</summary>
		/// <param name="itemID">ある記事の項目ID</param>
		/// <returns>trackBackの到着記録情報配列</returns>
		public static TrackBackRecord[] GetRecords(ItemID itemID)
		{
			lock (typeof(TrackBackRecordManager))
			{
				ArrayList records = getRecords(itemID);
				if (records == null)
				{
					// An item with no directory gives an empty array, never null.
					return new TrackBackRecord[0];
				}
				else
				{
					// Returns a new array, so callers cannot change the cached list, though the
					// record objects themselves are shared.
					return (TrackBackRecord[])( records.ToArray( typeof( TrackBackRecord ) ) );
				}
			}
		}

		/// <summary>trackBackの到着記録情報を１件追加する</summary>
		public static void AddRecord(ItemID itemID, TrackBackRecord record)
		{
			lock (typeof(TrackBackRecordManager))
			{
				ArrayList records = getRecords(itemID);
				// Files are named by the second, so a ping arriving in the same second as a stored
				// one is recorded a second later instead of overwriting it.
				while (File.Exists(FileLayout.GetRecievedTrackBackFileName(itemID, record.RecievedDateTime)))
				{
					record = new TrackBackRecord(itemID, record.Title, record.Excerpt, record.Url,
						record.SiteName, record.IpAddress, record.RecievedDateTime.AddSeconds(1));
				}
				if (records == null)
				{
					// First ping for an item with no directory: a new list is started and cached,
					// and Update writes the file.
					records = new ArrayList();
					cache[itemID] = new WeakReference(records);
					records.Add(record);
					record.Update();

					return;
				}
				else
				{
					records.Add(record);
					// Re-sorts by arrival time after each insert, so the cached list matches the
					// order a reload from disk would give.
					records.Sort();

					record.Update();
				}
			}
		}

		/// <summary>指定した記事からtrackBackの到着記録情報を１つ除去する</summary>
		public static void RemoveRecord(ItemID itemID, DateTime recievedTime)
		{
			lock (typeof(TrackBackRecordManager))
			{
				ArrayList records = getRecords(itemID);
				if (records == null)
				{
					return;
				}

				foreach (TrackBackRecord r in records)
				{
					// Matches the exact arrival time to the second. Only the first match is
					// removed, and if nothing matches no file is deleted.
					if (r.RecievedDateTime == recievedTime)
					{
						System.IO.File.Delete(
							FileLayout.GetRecievedTrackBackFileName(itemID, recievedTime));
						records.Remove(r);
						// Leaving the loop right after Remove stops the foreach from continuing
						// over a changed ArrayList, which would throw.
						break;
					}
				}
			}
		}

		/// <summary>指定した記事にわたる全てのtrackBackの到着記録を削除する</summary>
		public static void RemoveContent(ItemID itemID)
		{
			lock (typeof(TrackBackRecordManager))
			{
				try
				{
					string trackBackDirPath = FileLayout.GetTrackBackDirectoryNameWithoutMkDir(itemID);
					// Deletes the item's whole trackback directory, including every file in it.
					Directory.Delete(trackBackDirPath, true);
				}
				catch (DirectoryNotFoundException)
				{
					// そんなディレクトリないよ。
				}

				// Removing the cache entry makes the next read go back to disk, where it finds no
				// directory.
				cache.Remove(itemID);
			}
		}

		/// <summary>
		/// Maps each ItemID to a WeakReference to that item's ArrayList of records, sorted by
		/// arrival time; all access goes through the lock on the type.
		/// </summary>
		private static readonly Hashtable cache = new Hashtable();
	}

	/// <summary>記事に関連付けられたtrackBackを送信するクラス</summary>
	public class TrackBackTransmitter
	{
		/// <summary>trackBack送信が成功したかどうか</summary>
		public bool Succeeded
		{
			get
			{
				return this.succeeded;
			}
		}

		/// <summary>成功、不成功に関わらず戻ってきた返事の内容をXmlDocument形式で表現したものを取得する</summary>
		public XmlDocument ResultDocument
		{
			get
			{
				return this.resultDocument;
			}
		}

		/// <summary>成功、不成功に関わらず結果として戻ってきたエラーメッセージを取得する</summary>
		public string Message
		{
			get
			{
				// Returns the text of /response/message, or a fixed fallback string when that
				// element is missing.
				XmlNode messageNode = resultDocument.SelectSingleNode("/response/message");
				if (messageNode != null)
				{
					return messageNode.InnerText;
				}
				else
				{
					return "(メッセージ無し)";
				}
			}
		}

		private string urlEncodeByUtf8(string src)
		{
			// Percent-encodes the text as UTF-8 for the form body; spaces become '+', so "a b" is
			// sent as a+b.
			return System.Web.HttpUtility.UrlEncode(src, System.Text.Encoding.UTF8);
		}		

		/// <summary>trackbackを送信する</summary>
		/// <param name="trackBackUrl">trackbackのトランザクションの受取先URL</param>
		/// <param name="entryTitle">container description. 本文の表題</param>
		/// <param name="excerpt">示差的摘要部分に対応するもので、日本語で入れられる範囲だと一番都合がいい物です。</param>
		/// <param name="entryUrl">このtrackBackの基本となる記事のURI</param>
		/// <param name="siteName">送信元のサイト名</param>
		public TrackBackTransmitter(string entryUrl, string trackBackUrl, string entryTitle,
			string excerpt, string siteName)
		{
			// The whole ping is sent here and waits for the reply; network and XML errors
			// propagate out of the constructor, so no object is created.
			WebClient client = new WebClient();
			client.Headers.Add("user-agent", "MagSite2 Version 0.21 (Alpha-Test)");
			client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
			
			StringBuilder request = new StringBuilder();
			request.Append("title=");
			request.Append(urlEncodeByUtf8(entryTitle));
			request.Append("&url=");
			request.Append(urlEncodeByUtf8(entryUrl));
			request.Append("&excerpt=");
			request.Append(urlEncodeByUtf8(excerpt));
			request.Append("&blog_name=");
			request.Append(urlEncodeByUtf8(siteName));
			// The fields are title, url, excerpt and blog_name, plus fixed charset markers that
			// tell the receiver the body is UTF-8.
			request.Append("&charset=UTF-8&ie=UTF-8");
			
			byte[] sendData = Encoding.UTF8.GetBytes(request.ToString());
			byte[] recieveData = client.UploadData(trackBackUrl, "POST", sendData);

			resultDocument = new XmlDocument();
			// A null resolver stops the parser from fetching any external DTD or entity that the
			// reply refers to.
			resultDocument.XmlResolver = null;
			resultDocument.Load(new MemoryStream(recieveData));

			XmlNode errorNode = resultDocument.SelectSingleNode("/response/error");
			// Success only when /response/error exists with the text exactly "0"; a reply of "1",
			// a missing element or surrounding whitespace leaves Succeeded false.
			if (errorNode != null && errorNode.InnerText == "0")
			{
				succeeded = true;
			}
		}

		#region データフィールド
		
		/// <summary>trackback送信が成功したかどうか</summary>
		private bool succeeded = false;

		/// <summary>success結果として戻ってきたtrackback受信サーバからのメッセージ</summary>
		private XmlDocument resultDocument;

		#endregion
	}

	/// <summary>trackBackの自動検出に使える情報を出力する一連の関数の集合</summary>
	public class TrackBackAutoDiscovery
	{
		/// <summary>mag属性要素を出力する</summary>
		private static void writeAttribute(XmlWriter writer, string name, string elementNS, string elementName)
		{
			// Writes an attribute element: its name child holds the attribute name, and its value
			// child holds one empty element from the given namespace. A CRLF follows it.
			writer.WriteStartElement("attribute", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
			writer.WriteElementString("name", "http://www.sellavio.co.jp/xmlns/modulaf/interim", name);
			writer.WriteStartElement("value", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
			writer.WriteElementString(elementName, elementNS, "");
			writer.WriteEndElement();
			writer.WriteEndElement();

			writer.WriteWhitespace("\r\n");
		}

		/// <summary>TrackBackを自動検出するために必要なRDFを書き込む</summary>
		public static void CreateAutoDiscoveryInfo(XmlWriter writer, string title, string description, DateTime date)
		{
			// Declares the trackback, dc and sd prefixes on the root, so the nested elements and
			// attributes below can use them.
			writer.WriteStartElement("rdf", "RDF", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" );
			writer.WriteAttributeString("xmlns", "trackback", null, "http://madskills.com/public/xml/rss/module/trackback/");
			writer.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
			writer.WriteAttributeString("xmlns", "sd", null, "http://www.sellavio.co.jp/xmlns/modulaf/sitedef");
			writer.WriteWhitespace("\r\n");			
			
			writer.WriteStartElement("Description", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
			// All dc attributes must be written before the first whitespace or child element,
			// because that closes the start tag of Description.
			writer.WriteAttributeString("title", "http://purl.org/dc/elements/1.1/", title);
			writer.WriteAttributeString("description", "http://purl.org/dc/elements/1.1/", description);
			// The date text comes from RssUtility.FormatRssDate.
			writer.WriteAttributeString("date", "http://purl.org/dc/elements/1.1/", RssUtility.FormatRssDate(date));
			writer.WriteWhitespace("\r\n");
			
			// rdf:about and dc:identifier each get an empty thisUri element; trackback:ping gets
			// an empty trackBackURI element in a different namespace.
			writeAttribute(writer, "rdf:about", "http://www.sellavio.co.jp/xmlns/modulaf/sitedef", "thisUri");
			writeAttribute(writer, "dc:identifier", "http://www.sellavio.co.jp/xmlns/modulaf/sitedef", "thisUri");
			writeAttribute(writer, "trackback:ping", "http://www.sellavio.co.jp/xmlns/modulaf/wordref", "trackBackURI");

			writer.WriteEndElement();
			writer.WriteEndElement();
		}
	}
}
