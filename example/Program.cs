/*
 * The hosts' part, and no more: `mono MagSiteExample.exe DATA_DIR NAME [QUERY]`.
 * NAME ending in .aspx runs that page of web/ in Mono's ASP.NET runtime; any other NAME calls the
 * ModualFModule handler of that name as the ModulaF engine calls it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using MagSiteLib;

namespace MagSiteExample
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
			if (args.Length < 2) {
				Console.Error.WriteLine("usage: mono MagSiteExample.exe DATA_DIR NAME [QUERY]");
				return 2;
			}
			string dataDir = Path.GetFullPath(args[0]);
			string query = args.Length > 2 ? args[2] : "";
			Site.Setup(dataDir);
			try {
				if (args[1].EndsWith(".aspx")) {
					PageHost host = PageHost.Create(Path.Combine(Path.GetTempPath(), "magsite-web-" + Guid.NewGuid().ToString("N")));
					try {
						stdout.Write(host.Run(dataDir, args[1], query).ToString());
					} finally {
						PageHost.Delete(host);
					}
				} else if (!CallHandler(args[1], query, stdout)) {
					Console.Error.WriteLine("unknown handler: " + args[1]);
					return 1;
				}
			} finally {
				stdout.Flush();
				DelayedUpdater.Flash();
			}
			return 0;
		}

		/// <summary>Calls ModualFModule's handler name as the ModulaF engine does.</summary>
		public static bool CallHandler(string name, string query, TextWriter output)
		{
			var handler = (Func<XmlWriter, object, string, bool>)Delegate.CreateDelegate(
				typeof(Func<XmlWriter, object, string, bool>), typeof(ModualFModule), name, false, false);
			if (handler == null) {
				return false;
			}
			var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
			using (XmlWriter writer = XmlWriter.Create(output, settings)) {
				writer.WriteStartElement("it", "handler", XhtmlSynthesizer.Namespace.Interim);
				writer.WriteAttributeString("xmlns", "it", null, XhtmlSynthesizer.Namespace.Interim);
				writer.WriteAttributeString("xmlns", "wr", null, XhtmlSynthesizer.Namespace.WordReference);
				writer.WriteAttributeString("xmlns", XhtmlSynthesizer.Namespace.XHTML);
				writer.WriteAttributeString("name", name);
				object paramList = HttpUtility.ParseQueryString(query);
				handler(writer, paramList, "");
				writer.WriteEndElement();
			}
			output.WriteLine();
			return true;
		}
	}

	/// <summary>What every app domain of the host sets up before it serves.</summary>
	public static class Site
	{
		public static void Setup(string dataDir)
		{
			FileLayout.SetDataDirectory(dataDir);
			WriteLib.peruAsinItemCache = new PeruAsinItemCache(PeruShopStandIn.PeruShop.GetDocument);
		}
	}

	[Serializable]
	public class PageResult
	{
		public int Status;
		public Dictionary<string, string> Headers = new Dictionary<string, string>();
		public string Body;

		public string Header(string name)
		{
			string value;
			return Headers.TryGetValue(name, out value) ? value : null;
		}

		public override string ToString()
		{
			var sb = new StringBuilder("Status: " + Status + "\n");
			foreach (string name in new[] { "REFRESH", "Location" }) {
				if (Header(name) != null) {
					sb.Append(name + ": " + Header(name) + "\n");
				}
			}
			return sb.Append("\n").Append(Body).Append("\n").ToString();
		}
	}

	/// <summary>
	/// Runs the pages of web/ in Mono's ASP.NET runtime, in the app domain that
	/// ApplicationHost makes for an application folder (its bin/ holds the assemblies).
	/// </summary>
	public class PageHost : MarshalByRefObject
	{
		private static readonly string[] assemblies = { "MagSiteExample.exe", "MagSiteLib.dll", "AWebProcedureFramework.dll", "Stubs.dll" };

		/// <summary>Makes the application folder app with web/'s pages and the assemblies beside this one.</summary>
		public static PageHost Create(string app)
		{
			string from = Path.GetDirectoryName(new Uri(typeof(PageHost).Assembly.CodeBase).LocalPath);
			Directory.CreateDirectory(Path.Combine(app, "bin"));
			foreach (string page in Directory.GetFiles(Path.Combine(from, "web"))) {
				File.Copy(page, Path.Combine(app, Path.GetFileName(page)));
			}
			foreach (string name in assemblies) {
				File.Copy(Path.Combine(from, name), Path.Combine(app, "bin", name));
			}
			return (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", app);
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Unloads the application and deletes its folder and the ones ASP.NET made for it
		/// (compiled pages, shadow copies of bin/).
		/// </summary>
		public static void Delete(PageHost host)
		{
			AppDomain domain = host.Domain();
			AppDomainSetup setup = domain.SetupInformation;
			var folders = new List<string> { domain.BaseDirectory, setup.DynamicBase };
			if (!string.IsNullOrEmpty(setup.ApplicationName) && setup.CachePath != null) {
				folders.Add(Path.Combine(setup.CachePath, setup.ApplicationName));
			}
			AppDomain.Unload(domain);
			foreach (string folder in folders) {
				if (folder != null && Directory.Exists(folder)) {
					Directory.Delete(folder, true);
				}
			}
		}

		public AppDomain Domain()
		{
			return AppDomain.CurrentDomain;
		}

		public PageResult Run(string dataDir, string page, string query)
		{
			Site.Setup(dataDir);
			var body = new StringWriter();
			var request = new Request(page, query, body);
			HttpRuntime.ProcessRequest(request);
			request.Ended.WaitOne(TimeSpan.FromSeconds(60));
			DelayedUpdater.Flash();
			request.Result.Body = body.ToString();
			return request.Result;
		}

		private class Request : SimpleWorkerRequest
		{
			public readonly PageResult Result = new PageResult();
			public readonly ManualResetEvent Ended = new ManualResetEvent(false);

			public Request(string page, string query, TextWriter output) : base(page, query, output) { }

			public override void SendStatus(int statusCode, string statusDescription)
			{
				Result.Status = statusCode;
			}

			public override void SendKnownResponseHeader(int index, string value)
			{
				Result.Headers[GetKnownResponseHeaderName(index)] = value;
			}

			public override void SendUnknownResponseHeader(string name, string value)
			{
				Result.Headers[name] = value;
			}

			public override void EndOfRequest()
			{
				base.EndOfRequest();
				Ended.Set();
			}
		}
	}
}
