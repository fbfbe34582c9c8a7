/*
 * Keeps the list of item IDs filed under one category name. The constructor loads the list from
 * the category's XML file, and Update writes it back. load reads itemID elements in the category
 * namespace. save rebuilds the category/list element inside the same XmlDocument, writes it to a
 * temporary file, and keeps the previous file as .bak. GetCategoryItems, Add, Remove and Update
 * lock the instance, so a list shared through the cache is never changed while it is saved;
 * callers change the list and then call Update to persist it.
 */
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;

namespace MagSiteLib
{
	public class Category
	{
		public readonly string CategoryName;

		private XmlDocument document = null;
		public IList GetCategoryItems()
		{
			lock(this)
			{
				// Copies the list under the lock, so later Add or Remove calls don't change what
				// the caller already holds.
				return (IList)categoryItems.Clone();
			}
		}
		public void Add( string itemID )
		{
			// IDs are not checked for duplicates; adding an ID twice stores it twice, and save
			// then writes two itemID elements.
			lock(this)
			{
				categoryItems.Add(itemID);
			}
		}
		public void Remove(string itemID)
		{
			// ArrayList.Remove drops only the first matching entry and does nothing when the ID is
			// absent.
			lock(this)
			{
				categoryItems.Remove(itemID);
			}
		}

		private void load()
		{
			string fileName = FileLayout.GetCategoryFileName(CategoryName);
			// The document is replaced before loading; when the file is missing it stays empty,
			// and save later creates the root and list elements in it.
			document = new XmlDocument();
			try
			{
				using(FileStream fs=SafeFileStream.CreateFileStream(fileName,FileMode.Open,FileAccess.Read,FileShare.Read))
				{
					document.Load(fs);
				}
			}
			catch(FileNotFoundException)
			{
				//	no category file yet
				return;
			}
			// The list is cleared only after a successful load, so a missing file leaves the list
			// as it was.
			categoryItems.Clear();
			XmlNodeList nodeList = document.GetElementsByTagName("itemID","http://www.sellavio.co.jp/xmlns/magsite1/category");
			foreach( XmlNode node in nodeList )
			{
				categoryItems.Add(node.InnerText);
			}
		}
		private void save()
		{
			string fileName = FileLayout.GetCategoryFileName(CategoryName);
			// The backup and temporary names share the category file's base name, for example
			// a.xml gives a.bak and a.$$$.
			string bakFileName = Path.ChangeExtension(fileName,".bak");
			string tempFileName = Path.ChangeExtension(fileName,".$$$");
		
			System.Xml.XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
			ns.AddNamespace("cat","http://www.sellavio.co.jp/xmlns/magsite1/category");
			XmlNode root = document.SelectSingleNode("/cat:category",ns);
			if( root == null )
			{
				root = document.AppendChild( document.CreateElement(
					"cat",
					"category",
					"http://www.sellavio.co.jp/xmlns/magsite1/category"));
			}
			XmlNode list = document.SelectSingleNode("/cat:category/cat:list",ns);
			if( list == null )
			{
				list = root.AppendChild( document.CreateElement(
					"cat",
					"list",
					"http://www.sellavio.co.jp/xmlns/magsite1/category"));
			}
			// Removes every existing child of the list so that it ends up holding exactly
			// categoryItems; other content under the root is kept.
			while(true)
			{
				if( list.ChildNodes.Count == 0 )
				{
					break;
				}
				list.RemoveChild(list.FirstChild);
			}
			foreach( string itemID in categoryItems )
			{
				XmlNode child = list.AppendChild( document.CreateElement(
					"cat",
					"itemID",
					"http://www.sellavio.co.jp/xmlns/magsite1/category"));
				child.InnerText = itemID;
			}
			// Writing to the temporary file first means that a failed write leaves the current
			// category file in place.
			using(XmlTextWriter xtw=new XmlTextWriter(tempFileName,Encoding.UTF8))
			{
				document.Save(xtw);
			}
			if( File.Exists(fileName) )
			{
				// The old .bak is deleted first because File.Move fails when the target exists;
				// File.Delete does nothing for a missing file.
				File.Delete(bakFileName);
				File.Move(fileName,bakFileName);
			}
			File.Delete(fileName);
			// Moves the freshly written file into place under the real name.
			File.Move(tempFileName,fileName);
		}

		public void Update()
		{
			lock(this)
			{
				save();
			}
		}

		private readonly
			ArrayList	categoryItems = new ArrayList();

		public Category(string categoryName)
		{
			this.CategoryName = categoryName;
			load();
		}
	}
}
