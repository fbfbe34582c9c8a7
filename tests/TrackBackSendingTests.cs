/*
 * Drives the two-step TrackBack sending procedure through AdminFn.aspx, hosted by PageHost,
 * against an in-process receiver. Each test starts with a fresh site, an article and the
 * receiver's URL in the article's waiting list. The notify page only announces the send and
 * refreshes to the result step. The result step sends the ping and moves the URL to alreadySent
 * when it succeeds, or to pending when the receiver reports an error. Assertions read the list
 * name back from the article file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using MagSiteExample;
using Xunit;

namespace MagSiteLib.Tests
{
	/// <summary>
	/// J10: the two-step web procedure that sends an article's TrackBack pings, run as the site
	/// runs it: the example's AdminFn.aspx in Mono's ASP.NET runtime, pinging a small receiver of
	/// this test's own on 127.0.0.1.
	/// </summary>
	public class TrackBackSendingTests : IDisposable
	{
		private const string ok = "<response><error>0</error></response>";
		/// <summary>
		/// xUnit builds a new instance per test, and field initializers run in order, so Fresh has
		/// reset the site before Section adds root_blog.
		/// </summary>
		private readonly string data = TestSite.Fresh();
		private readonly ItemID id = new ItemID("20240301120000");
		private readonly FullKeyword keyword = TestSite.Section("root", "blog");
		private readonly Receiver receiver = new Receiver();
		private readonly PageHost host;

		public TrackBackSendingTests()
		{
			SectionDef def = SectionDefManager.GetSectionDef(keyword);
			def.GetRawSectionDef().Title = "見本ブログ";
			def.Update();
			General.AddItem(id, "春の話", EBodyType.PlaneText, "桜が咲きました。", keyword);
			Item item = new Item(id, keyword);
			// The receiver's URL is put straight into the waiting list, which the notify step
			// reads.
			item.MovePendingTrackBackUrlToWaiting(receiver.Url);
			item.Update();
			host = PageHost.Create(Path.Combine(Path.GetTempPath(), "magsite-web-" + Guid.NewGuid().ToString("N")));
		}

		public void Dispose()
		{
			receiver.Dispose();
			PageHost.Delete(host);
		}

		private PageResult Get(string query)
		{
			// Everything up to the first ? is dropped, so header URLs and bare queries both work:
			// IndexOf gives -1 for a bare query, and -1 + 1 = 0 keeps the whole string.
			return host.Run(data, "AdminFn.aspx", query.Substring(query.IndexOf('?') + 1));
		}

		private string Notify()
		{
			return "fn=proc&id=" + id.ID + "&target=tbsend&state=notify";
		}

		/// <summary>The list the article's file keeps the URL in.</summary>
		private string ListOf(string url)
		{
			var doc = new XmlDocument();
			doc.Load(FileLayout.GetContentFileName(id, keyword));
			// Returns the list attribute of the trackBack element whose text is the URL, or null
			// when none matches.
			foreach (XmlElement e in doc.GetElementsByTagName("trackBack", Item.Xmlns)) {
				if (e.InnerText == url) {
					return e.GetAttribute("list");
				}
			}
			return null;
		}

		[Fact]
		public void PingIsSentOnTheResultPageAndTheProcedureEndsOnTheFinishPage()
		{
			receiver.Replies.Enqueue(ok);
			PageResult notify = Get(Notify());
			Assert.Equal(200, notify.Status);
			Assert.Contains("TrackBack ping送信中", notify.Body);
			Assert.Contains("送信先: " + receiver.Url, notify.Body);
			string refresh = notify.Header("REFRESH");
			Assert.StartsWith("3; URL=AdminFn.aspx?", refresh);
			Assert.Contains("state=result", refresh);
			// The notify step sends nothing and leaves the URL in waiting.
			Assert.Empty(receiver.Bodies);
			Assert.Equal("waiting", ListOf(receiver.Url));

			// The REFRESH target runs the result step, which sends the ping and redirects.
			PageResult result = Get(refresh);
			Assert.Equal(302, result.Status);
			var ping = HttpUtility.ParseQueryString(Assert.Single(receiver.Bodies));
			Assert.Equal("春の話", ping["title"]);
			Assert.Equal("桜が咲きました。", ping["excerpt"]);
			Assert.Equal("見本ブログ", ping["blog_name"]);
			Assert.EndsWith("/Content.modf?id=" + id.ID, ping["url"]);
			Assert.Equal("alreadySent", ListOf(receiver.Url));

			string next = result.Header("Location");
			Assert.Contains("target=tbsend", next);
			Assert.Contains("state=notify", next);
			PageResult finish = Get(next);
			Assert.Contains("TrackBack ping送信の終了", finish.Body);
			// The Location leads back to notify, which now finds nothing waiting and shows the
			// finish page without sending again.
			Assert.Single(receiver.Bodies);
		}

		[Fact]
		public void RefusedPingGoesToPendingAndCanBeSentAgainFromTheErrorPage()
		{
			receiver.Replies.Enqueue("<response><error>1</error><message>ping rejected</message></response>");
			receiver.Replies.Enqueue(ok);
			// The first reply is an error, so the URL goes to pending and the error page shows the
			// receiver's message.
			PageResult failed = Get(Get(Notify()).Header("REFRESH"));
			Assert.Equal(200, failed.Status);
			Assert.Contains("TrackBack ping送信のエラー", failed.Body);
			Assert.Contains("ping rejected", failed.Body);
			Assert.Equal("pending", ListOf(receiver.Url));
			MatchCollection links = Regex.Matches(failed.Body, "<a href=\"([^\"]*)\">");
			// The error page is expected to offer three links: resend this URL, a link without
			// forceToResendUrl, and delete confirmation.
			Assert.Equal(3, links.Count);
			string resend = HttpUtility.HtmlDecode(links[0].Groups[1].Value);
			Assert.Contains("forceToResendUrl=" + HttpUtility.UrlEncode(receiver.Url), resend);
			Assert.DoesNotContain("forceToResendUrl", links[1].Groups[1].Value);
			Assert.Contains("fn=deltbreqconf", links[2].Groups[1].Value);

			// Resending runs notify again for that URL, and the next result step gets the queued
			// ok reply.
			PageResult again = Get(resend);
			Assert.Contains("送信先: " + receiver.Url, again.Body);
			Assert.Equal(302, Get(again.Header("REFRESH")).Status);
			Assert.Equal(2, receiver.Bodies.Count);
			Assert.Equal("alreadySent", ListOf(receiver.Url));
		}

		[Fact]
		public void UnknownStateIsRefusedWithoutSending()
		{
			// done is not a state the procedure accepts, so the page returns 500 and the list is
			// unchanged.
			PageResult page = Get("fn=proc&id=" + id.ID + "&target=tbsend&state=done");
			Assert.Equal(500, page.Status);
			Assert.Contains("未知のstateが指定されました", page.Body);
			Assert.Empty(receiver.Bodies);
			Assert.Equal("waiting", ListOf(receiver.Url));
		}

		[Fact]
		public void AspxPageRedirectsToModf()
		{
			PageResult page = host.Run(data, "Content.aspx", "id=" + id.ID);
			Assert.Equal(302, page.Status);
			Assert.Equal("/Content.modf?id=" + id.ID, page.Header("Location"));
		}

		/// <summary>A TrackBack receiver on a free port of 127.0.0.1 that answers the queued replies.</summary>
		private sealed class Receiver : IDisposable
		{
			public readonly Queue<string> Replies = new Queue<string>();
			public readonly List<string> Bodies = new List<string>();
			public readonly string Url;
			private readonly HttpListener listener = new HttpListener();

			public Receiver()
			{
				// Binding port 0 picks a free port, which is released and then reused for the
				// HttpListener prefix.
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				Url = "http://127.0.0.1:" + port + "/tb/1";
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				listener.BeginGetContext(serve, null);
			}

			private void serve(IAsyncResult ar)
			{
				HttpListenerContext c;
				try {
					c = listener.EndGetContext(ar);
				} catch (Exception) {
					return;
				}
				string reply;
				// The lock guards Replies and Bodies, which the test thread reads while this
				// callback runs on a pool thread.
				lock (this) {
					using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8)) {
						Bodies.Add(reader.ReadToEnd());
					}
					// With no queued reply, an error response is returned, so an unexpected ping
					// shows up as a failed send.
					reply = Replies.Count > 0 ? Replies.Dequeue() : "<response><error>1</error><message>unexpected</message></response>";
				}
				byte[] bytes = Encoding.UTF8.GetBytes(reply);
				c.Response.ContentType = "text/xml; charset=utf-8";
				c.Response.OutputStream.Write(bytes, 0, bytes.Length);
				c.Response.Close();
				// Re-arming after each reply serves requests one at a time. After Close,
				// EndGetContext throws and the catch above ends the loop.
				listener.BeginGetContext(serve, null);
			}

			public void Dispose()
			{
				listener.Close();
			}
		}
	}
}
