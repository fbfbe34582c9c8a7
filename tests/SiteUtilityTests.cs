/*
 * Tests the library's site utilities on a fresh temporary data folder: the master-id file and
 * access checks, per-keyword link lists, mail sending to a loopback SMTP responder, robots.txt
 * upkeep, ISBN conversion, keyword file-name escaping, query parsing and reading customize.xml in
 * a separate AppDomain. Every test that touches site state calls TestSite.Fresh first, so caches
 * and files start empty. The ISBN and encoder tests use no site state.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MagSiteLib;
using Xunit;

namespace MagSiteLib.Tests
{
	public class SiteUtilityTests
	{
		[Fact]
		public void MasterIdIsSavedReloadedAndGrantsEverySection()
		{
			TestSite.Fresh();
			// Reading ID on an empty data folder gives the default and, as the next assert shows,
			// leaves the master file on disk.
			Assert.Equal("Administrator", AuthMasterFile.ID);
			Assert.True(File.Exists(FileLayout.GetAuthMasterFileName()));
			AuthMasterFile.ID = "Boss";
			// Update saves the new id and keeps the previous file as a .bak copy. Reset drops the
			// cached value, so the next read comes from disk.
			AuthMasterFile.Update();
			AuthMasterFile.Reset();
			Assert.Equal("Boss", AuthMasterFile.ID);
			Assert.Contains("Administrator", File.ReadAllText(Path.ChangeExtension(FileLayout.GetAuthMasterFileName(), ".bak")));
			// Domain prefix and letter case are both ignored: DOM\boss and BOSS match the stored
			// Boss, and the master id is granted any section.
			Assert.True(Authorization.HasMasterAccessPermission(@"DOM\boss"));
			Assert.True(Authorization.HasAccessPermission("BOSS", TestSite.Section("root", "c")));
		}

		[Fact]
		public void GeneralIdsAreInheritedBySubSectionsAndOthersAreRefused()
		{
			TestSite.Fresh();
			SectionDef a = SectionDefManager.GetSectionDef(TestSite.Section("root", "a"));
			// The id is added to root_a's raw definition and saved. Reset makes the checks below
			// read it back from the file.
			a.GetRawSectionDef().GeneralAuthrizationIDs.Add("writer");
			a.Update();
			SectionDefManager.Reset();
			FullKeyword ab = TestSite.Section("root", "a", "b");
			// A general id on root_a reaches its child root_a_b, again ignoring the PC\ prefix and
			// case, but it does not reach the sibling root_c.
			Assert.True(Authorization.HasAccessPermission(@"PC\Writer", ab));
			Assert.False(Authorization.HasAccessPermission("writer", TestSite.Section("root", "c")));
			Assert.False(Authorization.TestAccessPermission("writer", @"PC\writer"));
			// Where the Has forms would return false, the Confirm forms throw
			// NotPermittedException: an unknown id on root_a_b, and a general id asking for master
			// access.
			Assert.Throws<NotPermittedException>(() => Authorization.ConfirmAccessPermission("other", ab));
			Assert.Throws<NotPermittedException>(() => Authorization.ConfirmMasterAccessPermission("writer"));
		}

		[Fact]
		public void MasterFileKeepsLastIdAndDefaultWithoutOne()
		{
			TestSite.Fresh();
			string ns = "http://www.vendor.example/ns/magsite1/auth";
			// Two id elements with an unknown element between them: the last id is expected to
			// win. Nothing has read ID since Fresh, so the next read loads this file.
			File.WriteAllText(FileLayout.GetAuthMasterFileName(), "<authInfo xmlns='" + ns + "'><id>one</id><x/><id>two</id></authInfo>");
			Assert.Equal("two", AuthMasterFile.ID);
			File.WriteAllText(FileLayout.GetAuthMasterFileName(), "<authInfo xmlns='" + ns + "'/>");
			// Without Reset the cached "two" would come back. A file with no id element falls back
			// to the default.
			AuthMasterFile.Reset();
			Assert.Equal("Administrator", AuthMasterFile.ID);
		}

		[Fact]
		public void LinksAreSharedPerKeywordAndRoundTripThroughTheirFile()
		{
			TestSite.Fresh();
			// The keyword is unique because Fresh does not clear LinkManager, so a shared keyword
			// could return a Links object left by another test.
			FullKeyword kw = new FullKeyword(new[] { "root", "links" + Guid.NewGuid().ToString("N") });
			Links links = LinkManager.GetLinks(kw);
			Assert.Same(links, LinkManager.GetLinks(kw));
			// Both the URL and the title contain & or <, so the saved file must escape them for
			// the reload to return them unchanged.
			links.Add("http://a.example/?x=1&y=2", "A & <b>");
			links.Add("http://b.example/", "B");
			LinkEnumerator e = links.GetEnumerator();
			links.Add("http://c.example/", "C");
			// The enumerator was taken when there were two entries and yields only those two, so a
			// later Add does not reach it.
			Assert.True(e.MoveNext() && e.MoveNext() && !e.MoveNext());
			links.Update();

			// A new Links object reads the file that Update wrote, bypassing the shared instance.
			Links back = new Links(kw);
			Assert.Equal(3, back.Length);
			Assert.Equal("A & <b>", back["http://a.example/?x=1&y=2"]);
			Assert.Null(back["http://d.example/"]);
			Assert.Throws<ApplicationException>(() => LinkManager.GetLinks(FullKeyword.NoKeyword));
		}

		/// <summary>Answers one SMTP session on 127.0.0.1:25 and returns what it was sent.</summary>
		internal static Task<string> SmtpReceiver(out TcpListener listener)
		{
			// Binds the fixed SMTP port on loopback. The listener is returned through out so the
			// caller can Stop it in finally even if no session ends.
			TcpListener l = listener = new TcpListener(IPAddress.Loopback, 25);
			l.Start();
			return Task.Run(() => {
				StringBuilder got = new StringBuilder();
				using (TcpClient c = l.AcceptTcpClient())
				using (NetworkStream s = c.GetStream())
				using (StreamReader r = new StreamReader(s, Encoding.ASCII))
				using (StreamWriter w = new StreamWriter(s, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" }) {
					// The receive timeout stops ReadLine from blocking forever if the client
					// stalls.
					c.ReceiveTimeout = 5000;
					w.WriteLine("220 test");
					bool data = false;
					// Every line is recorded, including message data and the closing dot. Inside
					// DATA only a lone dot is answered. Outside it, QUIT gets 221 and ends the
					// loop, and any other command gets 250.
					for (string line; (line = r.ReadLine()) != null;) {
						got.AppendLine(line);
						if (data) {
							if (line == ".") { data = false; w.WriteLine("250 ok"); }
						} else if (line.StartsWith("DATA")) {
							data = true; w.WriteLine("354 go");
						} else if (line.StartsWith("QUIT")) {
							w.WriteLine("221 bye"); break;
						} else {
							w.WriteLine("250 ok");
						}
					}
				}
				return got.ToString();
			});
		}

		[Fact]
		public void MailIsRefusedForDisabledValuesAndOtherwiseSentWithAttachment()
		{
			string dir = TestSite.Fresh();
			// Each disabled value is tried as recipient, sender and server in turn. No listener
			// exists yet, so the test needs these calls to return without throwing.
			foreach (string off in new[] { "*", " ", "nobody@nowhere", null }) {
				MailSender.Send(off, "f@example.com", "s", "b", "127.0.0.1", new string[0]);
				MailSender.Send("t@example.com", off, "s", "b", "127.0.0.1", new string[0]);
				MailSender.Send("t@example.com", "f@example.com", "s", "b", off, new string[0]);
			}
			string attach = Path.Combine(dir, "a.bin");
			File.WriteAllBytes(attach, new byte[] { 1, 2, 3 });
			TcpListener listener;
			Task<string> session = SmtpReceiver(out listener);
			try {
				MailSender.Send("t@example.com", "f@example.com", "件名", "本文", "127.0.0.1", new[] { attach });
				// The task ends only after QUIT, so a true Wait means the whole exchange finished
				// within ten seconds. Stop frees the port either way.
				Assert.True(session.Wait(10000));
			} finally {
				listener.Stop();
			}
			string got = session.Result;
			Assert.Contains("RCPT TO:<t@example.com>", got);
			Assert.Contains("MAIL FROM:<f@example.com>", got);
			string subject = got.Split('\n').First(l => l.StartsWith("Subject:"));
			// The non-ASCII subject must arrive as encoded UTF-8, and either quoted-printable or
			// base64 is accepted.
			Assert.True(subject.Contains("=E4=BB=B6=E5=90=8D") || subject.Contains("5Lu25ZCN"), subject);
			Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("本文")), got);
			Assert.Contains("name=a.bin", got);
			// AQID is the base64 form of the attachment bytes 1, 2, 3.
			Assert.Contains("AQID", got);
		}

		[Fact]
		public void RobotsTxtGetsOnlyTheGivenSitemapLine()
		{
			string dir = TestSite.Fresh();
			Directory.CreateDirectory(Path.Combine(dir, "doc"));
			string robots = FileLayout.GetRobotsTxtFileName();
			SiteMapLib.ConfirmRobotsTxtFile("http://s.example/map.xml");
			// Newlines are normalised to CRLF so the comparison holds on any platform.
			Assert.Equal("Sitemap: http://s.example/map.xml\r\n", File.ReadAllText(robots).Replace(Environment.NewLine, "\r\n"));

			File.WriteAllText(robots, "User-agent: *\nSITEMAP: http://old.example/m.xml\nDisallow: /x\n");
			SiteMapLib.ConfirmRobotsTxtFile("http://s.example/map.xml");
			// The old Sitemap line, matched despite its upper-case spelling, is dropped. The other
			// lines keep their order, and the new line goes last.
			Assert.Equal(new[] { "User-agent: *", "Disallow: /x", "Sitemap: http://s.example/map.xml" }, File.ReadAllLines(robots));

			File.WriteAllText(robots, "sitemap: HTTP://S.example/map.xml\nSitemap: http://old.example/m.xml\n");
			SiteMapLib.ConfirmRobotsTxtFile("http://s.example/map.xml");
			Assert.Equal(2, File.ReadAllLines(robots).Length);
		}

		[Fact]
		public void IsbnThirteenWith978BecomesTenDigitsWithCheckDigit()
		{
			// The check digit comes from the nine digits after 978, weighted 10 down to 2. Here
			// 4·10+3·7+1·6+1·4+1·2 = 73 and 73 mod 11 = 7, so 11−7 = 4. The next sums are 199
			// (remainder 1, giving 10, written X) and 165 (remainder 0, giving 11, written 0).
			Assert.Equal("4003101014", Isbn.ConvertTo10("978-4-00-310101-8"));
			Assert.Equal("080442957X", Isbn.ConvertTo10("9780804429576"));
			Assert.Equal("4061234560", Isbn.ConvertTo10("9784061234567"));
			// A 979 prefix, only twelve digits, a letter, or a ten-digit input all come back
			// unchanged.
			foreach (string same in new[] { "9794003101010", "978-4-00-31010", "978400310101a", "4003101014" }) {
				Assert.Equal(same, Isbn.ConvertTo10(same));
			}
		}

		[Fact]
		public void KeywordFileNameEncoderEscapesReservedCharactersReversibly()
		{
			string s = "a<b>c:d\"e/f\\g|h?i*j%k_l例";
			string e = KeywordFileNameEncoder.Encode(s);
			// Reserved characters, % and _ become %XX in upper-case hex, and everything else
			// stays, so Decode can reverse it exactly.
			Assert.Equal("a%3Cb%3Ec%3Ad%22e%2Ff%5Cg%7Ch%3Fi%2Aj%25k%5Fl例", e);
			Assert.Equal(s, KeywordFileNameEncoder.Decode(e));
		}

		[Fact]
		public void QueryParserReadsIdKeywordShortKeywordAndNumbers()
		{
			TestSite.Fresh();
			FullKeyword kw = TestSite.Section("root", "a");
			SectionDef def = SectionDefManager.GetSectionDef(kw);
			def.GetRawSectionDef().ShortKeyword = "sa";
			def.Update();
			ItemID about = new ItemID(new DateTime(2, 1, 1, 0, 0, 7));
			General.AddItem(about, "about", EBodyType.PlaneText, "b", kw);
			NameValueCollection q = new NameValueCollection { { "s", "sa" }, { "n", "3" }, { "w", "" }, { "id", "" } };
			Assert.Equal(kw, URIQueryParser.ParseKeyword(q));
			// An empty id falls back to the item added as the keyword's about item.
			Assert.Equal(about, URIQueryParser.ParseIDIncludingAboutKeywordID(q));
			Assert.Equal(3, URIQueryParser.ParseNumber(q));
			Assert.Equal(0, URIQueryParser.ParseWidth(q));
			Assert.Equal("", URIQueryParser.ParseFn(q));
			q["kw"] = "root";
			q["id"] = "20240101000000";
			// With both kw and s present, kw wins: root is returned, not root_a.
			Assert.Equal(FullKeyword.RootKeyword, URIQueryParser.ParseKeyword(q));
			Assert.Equal(new ItemID("20240101000000"), URIQueryParser.ParseIDIncludingAboutKeywordID(q));
			Assert.Equal(FullKeyword.NoKeyword, URIQueryParser.ParseKeyword(new NameValueCollection(), FullKeyword.NoKeyword));
		}

		/// <summary>
		/// Runs inside the other AppDomain. The three values are joined with | and stored as domain
		/// data, because the caller can read them only through GetData.
		/// </summary>
		public static void ReadLayoutInDomain()
		{
			AppDomain.CurrentDomain.SetData("got", FileLayout.DataRootDirectory + "|" + FileLayout.ExternalDocumentRootDirectory + "|" + FileLayout.ExternalDocumentRootURLHeader);
		}

		[Fact]
		public void CustomizeXmlAboveTheAppPathSetsDataDirectoryAndUrlHeader()
		{
			string dir = TestSite.Fresh();
			string app = Path.Combine(dir, "site") + "/";
			Directory.CreateDirectory(app);
			File.WriteAllText(Path.Combine(dir, "customize.xml"),
				"<c xmlns='http://www.sellavio.co.jp/ns/magsite1/customize'><dataDirectory>" + dir + "/data</dataDirectory>"
				+ "<externalDocumentRootURLHeader>/h/</externalDocumentRootURLHeader></c>");
			// The new domain has its own FileLayout statics, so it works out the layout from
			// .appPath and customize.xml instead of using the folder Fresh set here.
			AppDomain d = AppDomain.CreateDomain("layout", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
			try {
				d.SetData(".appPath", app);
				d.DoCallBack(ReadLayoutInDomain);
				// The external document root is the app path itself.
				Assert.Equal(dir + "/data|" + app + "|/h/", d.GetData("got"));
			} finally {
				AppDomain.Unload(d);
			}
		}
	}
}
