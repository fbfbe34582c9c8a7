/*
 * Holds shared constants for the master ID, permission messages and page names, moves old content
 * files into yearly folders, and keeps the master administrator ID. AuthMasterFile caches that ID
 * in a static field and loads it from an XML file on first read. It writes the ID back through a
 * temporary file and keeps one backup. All access locks on the AuthMasterFile type.
 */
using System.IO;
using System.Xml;
using System.Text;


namespace MagSiteLib
{
	public class AuthorizationIDs
	{
		public const string DefaultMasterID = "Administrator";
	}

	public class Messages
	{
		public const string NotPermittedExceptionMessage = "認証されたID" 
			+"でアクセスが許可されないページ、情報、機能がリクエストされました。";
		public const string NotPermittedMasterExceptionMessage = "認証されたID" 
			+ "でアクセスが許可されないページ、情報、機能がリクエストされました。マスター権限が必用です。";
	}

	public class FileNames
	{
		public const string Admin = "Admin.aspx";
		public const string AdminEditDef = "AdminEditDef.aspx";
		public const string AdminFn = "AdminFn.aspx";
		public const string AdminWrite = "AdminWrite.aspx";
		public const string AdminAddBook = "AdminAddBook.aspx";
		public const string AdminRemoveBook = "AdminRemoveBook.aspx";
		public const string Content = "Content.modf";
		public const string Default = "default.modf";
		public const string List = "List.modf";
		public const string Pic = "Pic.aspx";
		public const string Rss = "rss.aspx";
	}

	public static class CompatibleContDir
	{
		public static void SetupCompatibleContDir()
		{
			// The year comes from the first four characters of each file name. The access layer's
			// cache is cleared only when something was moved.
			string[] files = Directory.GetFiles(FileLayout.GetOldContentDirectory(),"*.xmlcol");
			if (files.Length == 0) {
				return;
			}
			foreach(string f in files) {
				int year = int.Parse(Path.GetFileNameWithoutExtension(f).Substring(0,4));
				string newDir = FileLayout.GetNewContentDirectory(year);
				string dstPath = Path.Combine(newDir,Path.GetFileName(f));
				File.Move(f,dstPath);
			}
			ContentFileAccessLayer.ClearCache();
		}
	}

	public class AuthMasterFile
	{
		private static string id = null;

		public static void Reset()
		{
			lock (typeof(AuthMasterFile)) {
				id = null;
			}
		}

		/// <summary>
		/// Reads to the end of the document. Every id element in the auth namespace is assigned, so
		/// the last one wins; ReadElementString already moves past the element.
		/// </summary>
		private static void load(XmlReader reader)
		{
			reader.Read();
			while(true) {
				if (reader.EOF) {
					break;
				}
				if (reader.IsStartElement("id","http://www.vendor.example/ns/magsite1/auth")) {
					ID = reader.ReadElementString();
				}
				else {
					reader.Read();
				}
			}
		}

		private static void load()
		{
			string authMasterFileName = FileLayout.GetAuthMasterFileName();
			try {
				using (Stream stream = SafeFileStream.CreateFileStream(
					authMasterFileName,FileMode.Open,FileAccess.Read,FileShare.Read))
				{
					XmlParserContext context = new XmlParserContext(null,null,null,XmlSpace.None);
					XmlReaderSettings settings = new XmlReaderSettings();
					settings.ValidationType = System.Xml.ValidationType.None;
					XmlReader reader = XmlReader.Create(stream,settings,context);
					load(reader);
				}
			}
			catch (FileNotFoundException) {
				// A missing file is created holding the current ID, which is the default on first
				// load.
				save();
			}
		}

		/// <summary>
		/// Writes to a .$$$ file first. It then moves the current file to .bak, replacing any older
		/// backup, and only after that moves the new file into place.
		/// </summary>
		private static void save()
		{
			string authMasterFileName = FileLayout.GetAuthMasterFileName();
			string newFileName = Path.ChangeExtension(authMasterFileName,".$$$");
			string oldFileName = Path.ChangeExtension(authMasterFileName,".bak");

			XmlTextWriter writer = new XmlTextWriter(newFileName,Encoding.UTF8);
			try {
				writer.WriteStartDocument();
				writer.WriteWhitespace("\r\n");
				writer.WriteStartElement("authInfo","http://www.vendor.example/ns/magsite1/auth");
				writer.WriteWhitespace("\r\n");
				writer.WriteElementString("id","http://www.vendor.example/ns/magsite1/auth",ID);
				writer.WriteWhitespace("\r\n");
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				writer.WriteEndDocument();
			}
			finally {
				writer.Close();
			}
			if (File.Exists(authMasterFileName)) {
				File.Delete(oldFileName);
				File.Move(authMasterFileName,oldFileName);
			}
			File.Move(newFileName,authMasterFileName);
		}

		public static void Update()
		{
			lock (typeof(AuthMasterFile)) {
				save();
			}
		}

		public static string ID {
			get {
				lock (typeof(AuthMasterFile)) {
					if (id == null) {
						// The default is set before load. It therefore stays when the file has no
						// id element, and save, reached through a missing file, reads ID without
						// loading again.
						id = AuthorizationIDs.DefaultMasterID;
						load();
					}
					return id;
				}
			}
			set {
				lock (typeof(AuthMasterFile)) {
					id = value;
				}
			}
		}

	}
}
