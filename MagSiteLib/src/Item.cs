/*
 * An article or a draft, kept as one XML document in the file that the given GetItemFileName
 * names for its id and keyword. The document holds the subject, the body type and body, an
 * optional rendered XHTML body, the attached files, the stored ASINs and the TrackBack
 * destination lists. Update writes it through a temporary file and keeps the previous file as
 * .bak; after a keyword change the file of the old keyword becomes that backup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace MagSiteLib
{
	/// <summary>
	/// The fields hold the whole item in memory; the constructors fill them from a file, a document
	/// or another item, and only Update writes them back to disk.
	/// </summary>
	public class Item
	{
		/// <summary>
		/// load skips every element outside this namespace, so save writes all its elements in it;
		/// changing the value makes existing files read back as empty items.
		/// </summary>
		public const string Xmlns = "http://www.vendor.example/ns/magsite1/item";

		/// <summary>
		/// These four names are the keys of trackBackUrls and the values of each trackBack
		/// element's list attribute; load indexes the dictionary with that attribute, so any other
		/// value throws KeyNotFoundException.
		/// </summary>
		private const string pending = "pending";
		private const string waiting = "waiting";
		private const string processing = "processing";
		private const string alreadySent = "alreadySent";

		/// <summary>
		/// Clone is a memberwise copy and every field is a value type or a string, so a clone is
		/// fully separate; DisabledInMenu is the one writable field, set when the body places the
		/// file.
		/// </summary>
		public class AttachedFile : ICloneable
		{
			public readonly int Number;
			public readonly string FileName;
			public readonly string Name;
			public readonly Size PixelSize;
			public bool DisabledInMenu;

			public AttachedFile(int number, string fileName, string name, Size pixelSize, bool disabledInMenu)
			{
				Number = number;
				FileName = fileName;
				Name = name;
				PixelSize = pixelSize;
				DisabledInMenu = disabledInMenu;
			}

			public object Clone()
			{
				return MemberwiseClone();
			}
		}

		/// <summary>
		/// Copies the given sequence into its own list and offers only reads, so later changes to
		/// the source do not show through.
		/// </summary>
		public class PeruAsinCollection : IEnumerable
		{
			private readonly List<string> asins;

			public PeruAsinCollection(IEnumerable<string> asins)
			{
				this.asins = new List<string>(asins);
			}

			public int Count
			{
				get { return asins.Count; }
			}

			public string this[int index]
			{
				get { return asins[index]; }
			}

			public IEnumerator GetEnumerator()
			{
				return asins.GetEnumerator();
			}
		}

		/// <summary>
		/// Its file-name delegate is null, so no file name is computed and no file is read.
		/// </summary>
		public static readonly Item DummyItem = new Item(ItemID.NoItem, FullKeyword.NoKeyword, (GetItemFileName)null);

		public readonly ItemID ItemID;
		/// <summary>
		/// Writable: after a change, save names the new file from this keyword while fileName still
		/// holds the old file, which then becomes the backup.
		/// </summary>
		public FullKeyword Keyword;
		public string Subject = "";
		public EBodyType BodyType = EBodyType.MagML;
		public string Body = "";
		/// <summary>
		/// Stays empty unless loaded or copied; save writes its element only when it is not empty.
		/// </summary>
		public string RenderedBody { get; private set; }

		private readonly GetItemFileName getItemFileName;
		/// <summary>
		/// The file this item was last read from or written to.
		/// </summary>
		private string fileName;
		private List<AttachedFile> attachedFiles = new List<AttachedFile>();
		private List<string> peruAsins = new List<string>();
		private Dictionary<string, ArrayList> trackBackUrls = new Dictionary<string, ArrayList>();

		/// <summary>
		/// The four TrackBack lists must exist before load runs, because load adds to them by key.
		/// </summary>
		private Item(ItemID itemID, FullKeyword keyword, GetItemFileName getItemFileName)
		{
			ItemID = itemID;
			Keyword = keyword;
			RenderedBody = "";
			this.getItemFileName = getItemFileName;
			foreach (string list in new string[] { pending, waiting, processing, alreadySent }) {
				trackBackUrls[list] = new ArrayList();
			}
			if (getItemFileName != null) {
				fileName = getItemFileName(itemID, keyword);
			}
		}

		/// <summary>
		/// A missing file leaves the defaults (empty subject and body, MagML type), which is how a
		/// new item starts.
		/// </summary>
		public Item(GetItemFileName getItemFileName, ItemID itemID, FullKeyword keyword) : this(itemID, keyword, getItemFileName)
		{
			if (File.Exists(fileName)) {
				XmlDocument document = new XmlDocument();
				using (FileStream fs = SafeFileStream.CreateFileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					document.Load(fs);
				}
				load(document);
			}
		}

		public Item(ItemID itemID, FullKeyword keyword) : this(new GetItemFileName(FileLayout.GetContentFileName), itemID, keyword)
		{
		}

		/// <summary>
		/// 書き出された記事の文書から、指定のキーワードとIDの記事を作ります。
		/// </summary>
		public Item(FullKeyword keyword, ItemID itemID, XmlDocument document, GetItemFileName getItemFileName) : this(itemID, keyword, getItemFileName)
		{
			// Reads only the given document; nothing is read from disk.
			load(document);
		}

		/// <summary>
		/// templateの内容とキーワードで、新しいIDの記事を作ります。
		/// </summary>
		public Item(ItemID itemID, Item template, GetItemFileName getItemFileName) : this(itemID, template.Keyword, getItemFileName)
		{
			// The file name comes from the new id, so saving writes a separate file and leaves the
			// template's file alone.
			CopyFrom(template);
		}

		public DateTime Date
		{
			// The dummy item gives DateTime.MinValue; any other id not in the 14-digit format
			// makes ParseExact throw FormatException.
			get { return IsDummyItem() ? DateTime.MinValue : ItemID.GetDateTime(); }
		}

		public string SubjectFull
		{
			get {
				// Each read of RepresentPeruAsin compiles the body again.
				if (RepresentPeruAsin.Count == 0) {
					return Subject;
				}
				return WriteLib.BuildSubject(Subject, WriteLib.GetAdditionalTitle(this, SectionDefManager.GetSectionDef(Keyword).PeruAssociateID));
			}
		}

		public bool IsDummyItem()
		{
			return ItemID.IsNoItem();
		}

		#region Attached files
		public AttachedFile[] AttachedFiles
		{
			// The array is new but its elements are the item's own objects, so setting
			// DisabledInMenu on one changes the item.
			get { return attachedFiles.ToArray(); }
		}

		public void AddAttahedFile(int number, string fileName, string name, Size pixelSize, bool disabledInMenu)
		{
			attachedFiles.Add(new AttachedFile(number, fileName, name, pixelSize, disabledInMenu));
		}

		public void ClearAttachedFiles()
		{
			attachedFiles.Clear();
		}
		#endregion

		#region MagML
		/// <summary>
		/// A body that is not MagML gets empty lists, so callers can count and enumerate without
		/// checking the type.
		/// </summary>
		private MagML compile()
		{
			MagML magML = new MagML();
			if (BodyType == EBodyType.MagML) {
				// Clones, so marking files as placed during compiling does not change this item's
				// list.
				AttachedFile[] files = Array.ConvertAll(AttachedFiles, c => (AttachedFile)c.Clone());
				magML.Compile(Body, new MagAttachedFileInformations(ItemID, files), false);
			} else {
				magML.Categories = new ArrayList();
				magML.EmbeddedAsins = new List<string>();
				magML.RepresentAsins = new List<string>();
			}
			return magML;
		}

		/// <summary>
		/// The ASINs stored in the item's document, not the ones found by compiling the body.
		/// </summary>
		public PeruAsinCollection PeruAsin
		{
			get { return new PeruAsinCollection(peruAsins); }
		}

		public PeruAsinCollection EmbeddedPeruAsin
		{
			get { return new PeruAsinCollection(compile().EmbeddedAsins); }
		}

		public PeruAsinCollection RepresentPeruAsin
		{
			get { return new PeruAsinCollection(compile().RepresentAsins); }
		}

		public ArrayList GetCategoryNames()
		{
			return WriteLib.CreateCategoryFullList(this, compile().Categories);
		}

		/// <summary>
		/// 本文をマークアップ抜きのテキストにし、255文字以上なら252文字に"..."を付けたものを返します。
		/// </summary>
		public string GetDigestText()
		{
			string text;
			if (BodyType == EBodyType.MagML) {
				StringBuilder sb = new StringBuilder();
				// The body is tokenized and parsed again on every call.
				appendText(sb, new MagParser(new MagTokenizer(Body)).MagTree);
				text = sb.ToString();
			} else if (BodyType == EBodyType.PlaneText) {
				text = Body;
			} else {
				// Any type other than MagML and plain text is treated as XHTML.
				text = stripTags(Body);
			}
			text = text.Trim();
			// A 300-character text becomes its first 252 characters plus "...", 255 in all; a
			// 254-character text is returned as it stands.
			if (255 <= text.Length) {
				text = text.Substring(0, 252) + "...";
			}
			return text;
		}

		private static string stripTags(string xhtml)
		{
			// Tags are removed before entities are decoded, so "&lt;b&gt;" ends up as the text
			// "<b>" rather than being stripped.
			return HttpUtility.HtmlDecode(Regex.Replace(xhtml, "<[^>]*>", ""));
		}

		/// <summary>
		/// InlineMarkup and ErrorText nodes match no case, so neither they nor their children add
		/// any text.
		/// </summary>
		private static void appendText(StringBuilder sb, MagNode node)
		{
			switch (node.Type) {
				case EMagNodeType.Text:
				case EMagNodeType.NoCookText:
					sb.Append(node.Value);
					break;
				case EMagNodeType.XhtmlFragment:
					sb.Append(stripTags(node.Value));
					break;
				case EMagNodeType.Root:
				case EMagNodeType.LogicalLine:
					foreach (MagNode child in node.Children) {
						appendText(sb, child);
					}
					if (node.Type == EMagNodeType.LogicalLine) {
						sb.Append("\n");
					}
					break;
			}
		}
		#endregion

		#region TrackBack
		public IList GetWaitingTrackBackUrls()
		{
			// A shallow copy, so callers can change the returned list without touching the item's
			// lists.
			return (IList)trackBackUrls[waiting].Clone();
		}

		public IList GetAlreadySentTrackBackUrls()
		{
			return (IList)trackBackUrls[alreadySent].Clone();
		}

		/// <summary>
		/// If the url is not in the from list, Remove does nothing and the url is still added to
		/// the to list; the Contains check keeps the target free of duplicates.
		/// </summary>
		private void moveTrackBackUrl(string url, string from, string to)
		{
			trackBackUrls[from].Remove(url);
			if (!trackBackUrls[to].Contains(url)) {
				trackBackUrls[to].Add(url);
			}
		}

		public void MovePendingTrackBackUrlToWaiting(string url)
		{
			moveTrackBackUrl(url, pending, waiting);
		}

		public void MoveWaitingTrackBackUrlToProcessing(string url)
		{
			moveTrackBackUrl(url, waiting, processing);
		}

		public void MoveProcessingTrackBackUrlToAlreadySent(string url)
		{
			moveTrackBackUrl(url, processing, alreadySent);
		}

		public void MoveProcessingTrackBackUrlToPending(string url)
		{
			moveTrackBackUrl(url, processing, pending);
		}
		#endregion

		/// <summary>
		/// ID以外のすべてを写します。
		/// </summary>
		public void CopyFrom(Item source)
		{
			// The file-name delegate and fileName are not copied.
			Keyword = source.Keyword;
			Subject = source.Subject;
			BodyType = source.BodyType;
			Body = source.Body;
			RenderedBody = source.RenderedBody;
			// Attached files are cloned and lists copied, so neither item shares mutable state
			// with the other.
			attachedFiles = new List<AttachedFile>(Array.ConvertAll(source.AttachedFiles, c => (AttachedFile)c.Clone()));
			peruAsins = new List<string>(source.peruAsins);
			foreach (KeyValuePair<string, ArrayList> list in source.trackBackUrls) {
				trackBackUrls[list.Key] = (ArrayList)list.Value.Clone();
			}
		}

		private void load(XmlDocument document)
		{
			// Only direct children of the root element are read; unknown names are ignored, and a
			// repeated single element such as subject keeps the last value.
			foreach (XmlNode node in document.DocumentElement.ChildNodes) {
				XmlElement e = node as XmlElement;
				if (e == null || e.NamespaceURI != Xmlns) {
					continue;
				}
				switch (e.LocalName) {
					case "subject":
						Subject = e.InnerText;
						break;
					case "bodyType":
						// Enum.Parse throws ArgumentException for a name that is not an EBodyType
						// member.
						BodyType = (EBodyType)Enum.Parse(typeof(EBodyType), e.InnerText);
						break;
					case "body":
						Body = e.InnerText;
						break;
					case "renderedBody":
						RenderedBody = e.InnerText;
						break;
					case "attachedFile":
						// GetAttribute gives an empty string for a missing attribute, which makes
						// int.Parse or bool.Parse throw FormatException.
						AddAttahedFile(int.Parse(e.GetAttribute("number")), e.GetAttribute("fileName"), e.InnerText,
							new Size(int.Parse(e.GetAttribute("width")), int.Parse(e.GetAttribute("height"))),
							bool.Parse(e.GetAttribute("disabledInMenu")));
						break;
					case SpecialResource.PeruAsin:
						peruAsins.Add(e.InnerText);
						break;
					case "trackBack":
						trackBackUrls[e.GetAttribute("list")].Add(e.InnerText);
						break;
				}
			}
		}

		private void save()
		{
			// Named from the current keyword; it differs from fileName once the keyword has
			// changed.
			string newFileName = getItemFileName(ItemID, Keyword);
			// The temporary file sits beside the new file, so the final move stays within one
			// folder.
			string tmpFileName = Path.ChangeExtension(newFileName, ".$$$");
			// The backup sits beside the old file, not the new one.
			string backFileName = Path.ChangeExtension(fileName, ".bak");
			XmlTextWriter writer = new XmlTextWriter(tmpFileName, Encoding.UTF8);
			try {
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();
				writer.WriteStartElement("item", Xmlns);
				writer.WriteElementString("subject", Xmlns, Subject);
				writer.WriteElementString("bodyType", Xmlns, BodyType.ToString());
				writer.WriteElementString("body", Xmlns, Body);
				if (RenderedBody.Length > 0) {
					writer.WriteElementString("renderedBody", Xmlns, RenderedBody);
				}
				foreach (AttachedFile file in attachedFiles) {
					writer.WriteStartElement("attachedFile", Xmlns);
					writer.WriteAttributeString("number", file.Number.ToString());
					writer.WriteAttributeString("fileName", file.FileName);
					writer.WriteAttributeString("width", file.PixelSize.Width.ToString());
					writer.WriteAttributeString("height", file.PixelSize.Height.ToString());
					writer.WriteAttributeString("disabledInMenu", file.DisabledInMenu.ToString());
					writer.WriteString(file.Name);
					writer.WriteEndElement();
				}
				foreach (string asin in peruAsins) {
					writer.WriteElementString(SpecialResource.PeruAsin, Xmlns, asin);
				}
				foreach (KeyValuePair<string, ArrayList> list in trackBackUrls) {
					foreach (string url in list.Value) {
						writer.WriteStartElement("trackBack", Xmlns);
						writer.WriteAttributeString("list", list.Key);
						writer.WriteString(url);
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			} finally {
				// If writing throws, only the temporary file is left behind, and the existing file
				// and its backup are untouched.
				writer.Close();
			}
			// The old backup is deleted, the current file becomes the backup, then the temporary
			// file takes the new name; a first save makes no backup.
			if (File.Exists(fileName)) {
				File.Delete(backFileName);
				File.Move(fileName, backFileName);
			}
			File.Move(tmpFileName, newFileName);
			// Later saves back up this new file.
			fileName = newFileName;
		}

		/// <summary>
		/// ファイルに書き込み、一覧のキャッシュを消します。
		/// </summary>
		public void Update()
		{
			// Locking on the instance keeps two threads from saving the same Item object at the
			// same time.
			lock (this) {
				save();
			}
			// Runs after the lock is released, so the cache is cleared only after the file is in
			// place.
			ContentFileAccessLayer.ClearCache();
		}
	}
}
