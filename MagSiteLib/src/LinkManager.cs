/*
 * Keeps a list of URL and description pairs for each keyword, loaded from and saved to an XML
 * file. LinkManager hands out one cached Links object per keyword, so every caller shares the same
 * in-memory list. Add changes only memory, and Update writes the whole list back through a
 * temporary file that is swapped in while the previous file is kept as a backup.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text;


namespace MagSiteLib {
	public class LinkItem {
		public readonly string Url;
		public readonly string Description;
		public LinkItem(string url, string description) {
			Url = url;
			Description = description;
		}
	}

	/// <summary>
	/// Enumerates a copy of the list taken at construction, so links added during a foreach are not
	/// seen; Current is valid only after MoveNext has returned true.
	/// </summary>
	public class LinkEnumerator {
		private ArrayList list;
		private int counter = -1;
		public LinkEnumerator(ArrayList list) {
			this.list = (ArrayList)list.Clone();
		}
		public bool MoveNext() {
			if (counter + 1 >= list.Count) {
				return false;
			}
			counter++;
			return true;
		}
		public LinkItem Current {
			get {
				return (LinkItem)list[counter];
			}
		}
	}

	public class Links {
		private void load() {
			string fullpath = FileLayout.GetKeywordLinkFileName(keyword);
			XmlDocument d = new XmlDocument();
			d.XmlResolver = null;
			try {
				using (FileStream fs = SafeFileStream.CreateFileStream(
					fullpath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					d.Load(fs);
				}
			} catch (FileNotFoundException) {
				// A missing file is not an error: the keyword simply starts with an empty list.
				return;
			}
			{
				XmlNodeList nl = d.GetElementsByTagName("link", "http://magsite.example/ns/magsite1/links");
				foreach (XmlElement e in nl) {
					string url = e.GetAttribute("href");
					string desc = e.InnerText;
					linkItemList.Add(new LinkItem(url, desc));
				}
			}
		}
		private void save() {
			string fullpath = FileLayout.GetKeywordLinkFileName(keyword);
			// Content goes to a .$$$ file first; only after that file is written and closed is the
			// old file renamed to .bak and the new one moved into place, so a failed write leaves
			// the current file untouched.
			string tmpfilepath = Path.ChangeExtension(fullpath, ".$$$");
			string bakfilepath = Path.ChangeExtension(fullpath, ".bak");
			XmlTextWriter tw = new XmlTextWriter(tmpfilepath, Encoding.UTF8);
			try {
				tw.WriteStartDocument();
				tw.WriteWhitespace("\r\n");
				tw.WriteStartElement("links", "http://magsite.example/ns/magsite1/links");
				tw.WriteWhitespace("\r\n");
				foreach (LinkItem item in this) {
					tw.WriteStartElement("link", "http://magsite.example/ns/magsite1/links");
					tw.WriteAttributeString("href", item.Url);
					tw.WriteString(item.Description);
					tw.WriteEndElement();
					tw.WriteWhitespace("\r\n");
				}
				tw.WriteEndElement();
				tw.WriteWhitespace("\r\n");
				tw.WriteEndDocument();
			} finally {
				tw.Close();
			}
			if (File.Exists(fullpath)) {
				File.Delete(bakfilepath);
				File.Move(fullpath, bakfilepath);
			}
			File.Move(tmpfilepath, fullpath);
		}
		public LinkEnumerator GetEnumerator() {
			lock (this) {
				return new LinkEnumerator(linkItemList);
			}
		}
		public void Add(string url, string description) {
			lock (this) {
				linkItemList.Add(new LinkItem(url, description));
			}
		}
		/// <summary>
		/// Linear search that returns the first description whose URL matches exactly, or null when
		/// none does.
		/// </summary>
		public string this[string url] {
			get {
				foreach (LinkItem item in this) {
					if (item.Url == url) {
						return item.Description;
					}
				}
				return null;
			}
		}
		public int Length {
			get {
				return linkItemList.Count;
			}
		}
		public void Update() {
			lock (this) {
				save();
			}
		}
		private ArrayList linkItemList = new ArrayList();
		public Links(FullKeyword keyword) {
			this.keyword = keyword;
			load();
		}
		private FullKeyword keyword;
	}

	public class LinkManager {
		public static Links GetLinks(FullKeyword keyword) {
			lock (typeof(LinkManager)) {
				// The table is keyed by the keyword object, so a keyword's file is read only on
				// its first request and later requests get the same instance.
				if (table[keyword] != null) {
					return (Links)table[keyword];
				}
				Links links = new Links(keyword);
				table.Add(keyword, links);
				return links;
			}
		}
		private static Hashtable table = new Hashtable();
	}
} //namespace MagSiteLib
