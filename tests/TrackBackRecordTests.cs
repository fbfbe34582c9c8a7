/*
 * Tests how received TrackBack pings are stored per article. Records are added, read back sorted
 * by arrival time, reloaded from their files after Reset, and removed one by one or for the whole
 * article. Loading must skip files that are broken, badly named or hold an invalid address. A
 * separate test checks the RDF auto-discovery block written for a page.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using MagSiteLib;
using Xunit;

namespace MagSiteLib.Tests
{
	public class TrackBackRecordTests
	{
		private static readonly ItemID id = new ItemID("20240102030405");

		/// <summary>
		/// Builds a ping for the shared article id from loopback, with the title also forming the
		/// source URL.
		/// </summary>
		private static TrackBackRecord Ping(string title, DateTime at)
		{
			return new TrackBackRecord(id, title, "ex", "http://s.example/" + title, "site", IPAddress.Parse("127.0.0.1"), at);
		}

		[Fact]
		public void ReceivedPingsAreStoredSortedReloadedAndRemoved()
		{
			TestSite.Fresh();
			DateTime t1 = new DateTime(2024, 2, 1, 10, 0, 0), t2 = t1.AddMinutes(5);
			TrackBackRecordManager.AddRecord(id, Ping("late", t2));
			TrackBackRecordManager.AddRecord(id, Ping("early", t1));
			// Pings added out of order come back ordered by received time.
			Assert.Equal(new[] { "early", "late" }, TrackBackRecordManager.GetRecords(id).Select(r => r.Title));

			// Reset forces the records to be reloaded from their files.
			TrackBackRecordManager.Reset();
			TrackBackRecord[] back = TrackBackRecordManager.GetRecords(id);
			Assert.Equal(new[] { t1, t2 }, back.Select(r => r.RecievedDateTime));
			Assert.Equal("http://s.example/late", back[1].Url);
			Assert.Equal(IPAddress.Parse("127.0.0.1"), back[1].IpAddress);

			// Removal needs the exact received time: one second later removes nothing, and t2
			// removes the late ping.
			TrackBackRecordManager.RemoveRecord(id, t2.AddSeconds(1));
			TrackBackRecordManager.RemoveRecord(id, t2);
			TrackBackRecordManager.Reset();
			Assert.Equal(new[] { "early" }, TrackBackRecordManager.GetRecords(id).Select(r => r.Title));

			TrackBackRecordManager.RemoveContent(id);
			Assert.Empty(TrackBackRecordManager.GetRecords(id));
			// RemoveContent also deletes the article's TrackBack directory.
			Assert.False(Directory.Exists(FileLayout.GetTrackBackDirectoryNameWithoutMkDir(id)));

			// Two pings within one second are both kept.
			TrackBackRecordManager.AddRecord(id, Ping("a", t1));
			TrackBackRecordManager.AddRecord(id, Ping("b", t1));
			TrackBackRecordManager.Reset();
			Assert.Equal(new[] { "a", "b" }, TrackBackRecordManager.GetRecords(id).Select(r => r.Title));
		}

		[Fact]
		public void LoadingSkipsBrokenAndBadlyNamedFiles()
		{
			TestSite.Fresh();
			DateTime t = new DateTime(2024, 2, 1, 10, 0, 0);
			TrackBackRecordManager.AddRecord(id, Ping("good", t));
			string dir = FileLayout.GetTrackBackDirectoryNameWithoutMkDir(id);
			// One file is truncated XML, one is a valid copy whose name contains a letter, and one
			// has an address that does not parse. Only the original should load.
			File.WriteAllText(Path.Combine(dir, "20240201100001.xml"), "<trackBack");
			File.Copy(FileLayout.GetRecievedTrackBackFileName(id, t), Path.Combine(dir, "2024020110000x.xml"));
			string badIp = File.ReadAllText(FileLayout.GetRecievedTrackBackFileName(id, t)).Replace("127.0.0.1", "nope");
			File.WriteAllText(Path.Combine(dir, "20240201100002.xml"), badIp);
			TrackBackRecordManager.Reset();
			Assert.Equal(new[] { "good" }, TrackBackRecordManager.GetRecords(id).Select(r => r.Title));
		}

		[Fact]
		public void AutoDiscoveryWritesRdfWithUtcDateAndUriPlaceholders()
		{
			StringBuilder sb = new StringBuilder();
			using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true })) {
				TrackBackAutoDiscovery.CreateAutoDiscoveryInfo(w, "T", "D", new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc));
			}
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(sb.ToString());
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("r", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
			ns.AddNamespace("i", "http://www.sellavio.co.jp/xmlns/modulaf/interim");
			XmlElement d = (XmlElement)doc.SelectSingleNode("/r:RDF/r:Description", ns);
			Assert.Equal("T", d.GetAttribute("title", "http://purl.org/dc/elements/1.1/"));
			// The date is written in UTC with a Z suffix.
			Assert.Equal("2024-01-02T03:04:05Z", d.GetAttribute("date", "http://purl.org/dc/elements/1.1/"));
			Assert.Equal(new[] { "rdf:about", "dc:identifier", "trackback:ping" },
				d.SelectNodes("i:attribute/i:name", ns).Cast<XmlNode>().Select(n => n.InnerText));
			// The third placeholder, trackback:ping, holds a trackBackURI element as its value.
			Assert.Equal("trackBackURI", d.SelectSingleNode("i:attribute[3]/i:value/*", ns).LocalName);
		}
	}
}
