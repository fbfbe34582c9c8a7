/*
 * Runs the ModulaF page handlers against one shared test site and checks the XML they write.
 * Pages.Site builds sections, articles of each kind, a category, a trackback and a saved book. Run
 * calls a handler by name through reflection inside an it:root element, then parses what it wrote.
 * Texts reads values by XPath, using the it and h prefixes from Nm. Most tests call Pages.Site or
 * TestSite.Fresh first.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml;
using MagSiteLib;
using Xunit;
using NS = XhtmlSynthesizer.Namespace;

namespace MagSiteLib.Tests
{
	/// <summary>A small site, and page parts run as the ModulaF engine runs them.</summary>
	internal static class Pages
	{
		public static readonly XmlNamespaceManager Nm = new XmlNamespaceManager(new NameTable());
		public static readonly DateTime Day = DateTime.Today.AddDays(-1);
		/// <summary>
		/// The three articles are an hour apart on the same day, so Mag, Plain and Other sort in
		/// that order for the neighbour and ranking checks.
		/// </summary>
		public static readonly ItemID Mag = new ItemID(Day.AddHours(9)), Plain = new ItemID(Day.AddHours(10)), Other = new ItemID(Day.AddHours(11));

		static Pages()
		{
			Nm.AddNamespace("it", NS.Interim);
			Nm.AddNamespace("h", NS.XHTML);
		}

		public static void Site()
		{
			TestSite.Fresh();
			// Handlers fetch product details through this cache, which PeruShop answers here.
			WriteLib.peruAsinItemCache = new PeruAsinItemCache(PeruShopStandIn.PeruShop.GetDocument);
			FullKeyword a = TestSite.Section("root", "a");
			TestSite.Section("root", "d");
			RawSectionDef raw = SectionDefManager.GetSectionDef(a).GetRawSectionDef();
			// The short keyword lets queries reach section a as s=sa, and the associate ID goes
			// into its order links.
			raw.ShortKeyword = "sa";
			raw.PeruAssociateID = "tag-22";
			SectionDefManager.GetSectionDef(a).Update();
			// The body places picture 2, names category cat, and both represents and embeds
			// product codes, so files 1 and 3 stay in the menus.
			General.AddItem(Mag, "Mag", EBodyType.MagML, "$$category cat$$!\nsee $$pic 2$$!\n\n$$amazonRepresentAsin 4000000011$$!$$amazonEmbeddedAsin 9999999999$$!", a, new[] {
				new Item.AttachedFile(1, "p.jpg", "Pic", new Size(800, 600), false),
				new Item.AttachedFile(2, "q.png", "Q", new Size(100, 50), false),
				new Item.AttachedFile(3, "d.pdf", "Doc", Size.Empty, false) });
			// Plain sits in a's child b and Other in c, which gives the articles different keyword
			// paths.
			General.AddItem(Plain, "Plain", EBodyType.PlaneText, "line1\n\nline2", TestSite.Section("root", "a", "b"));
			General.AddItem(Other, "Other", EBodyType.PlaneText, "other", TestSite.Section("root", "c"));
			// Years 2 and 3 make these section a's about-keyword article and common notice.
			General.AddItem(new ItemID(new DateTime(2, 1, 1)), "About", EBodyType.PlaneText, "about", a);
			General.AddItem(new ItemID(new DateTime(3, 1, 1)), "Notice", EBodyType.MagML, "n $$amazonEmbeddedAsin B000000022$$!$$amazonEmbeddedAsin 4000000011$$!", a);
			Category cat = CategoryManager.OnlyOneCache.GetCategory("cat");
			cat.Add(Mag.ID);
			cat.Add(Other.ID);
			cat.Update();
			TrackBackRecordManager.AddRecord(Mag, new TrackBackRecord(Mag, "tb", "ex", "http://t.example/", "site", IPAddress.Loopback, DateTime.Now));
			new BookInfo("4000000011", "good").Save(a, DateTime.Now);
		}

		/// <summary>Loads an XHTML fragment inside an element binding it: and XHTML, as the engine does.</summary>
		public static XmlElement Fragment(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<w xmlns='" + NS.XHTML + "' xmlns:it='" + NS.Interim + "'>" + xml + "</w>");
			return doc.DocumentElement;
		}

		public static XmlElement Run(string handler, string query)
		{
			StringBuilder sb = new StringBuilder();
			using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true })) {
				w.WriteStartElement("it", "root", NS.Interim);
				// Declaring the a prefix and the default XHTML namespace on the root lets handler
				// output use them without declarations of its own.
				w.WriteAttributeString("xmlns", "a", null, NS.WordReference);
				w.WriteAttributeString("xmlns", NS.XHTML);
				try {
					// Each handler takes the writer, the parsed query and a part name, and must
					// return true.
					Assert.True((bool)typeof(ModualFModule).GetMethod(handler).Invoke(null, new object[] { w, HttpUtility.ParseQueryString(query), "part" }));
				} catch (TargetInvocationException e) {
					// Reflection wraps failures, so the inner exception is rethrown with the
					// handler and query in its message.
					throw new Exception(handler + "?" + query, e.InnerException);
				}
				w.WriteEndElement();
			}
			// The using block has already closed and flushed the writer, and malformed output
			// throws when loaded here.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(sb.ToString());
			return doc.DocumentElement;
		}

		public static string[] Texts(XmlNode node, string xpath)
		{
			return node.SelectNodes(xpath, Nm).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
		}
	}

	public class ModulaFHandlerTests
	{
		[Fact]
		public void EveryPublicHandlerReturnsAndWritesWellFormedXml()
		{
			Pages.Site();
			// Handlers are picked by shape: public, static, three parameters, the first of them an
			// XmlWriter.
			MethodInfo[] handlers = typeof(ModualFModule).GetMethods(BindingFlags.Public | BindingFlags.Static)
				.Where(m => m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(XmlWriter)).ToArray();
			Assert.Equal(31, handlers.Length);
			foreach (MethodInfo m in handlers) {
				// Each handler meets both articles, a short keyword and the root keyword, with the
				// server names carried in the same query collection.
				foreach (string q in new[] { "id=" + Pages.Mag.ID, "id=" + Pages.Plain.ID, "s=sa", "kw=root" }) {
					Pages.Run(m.Name, q + "&SERVER_NAME=h&HTTP_HOST=h");
				}
			}
		}

		[Fact]
		public void ContentMainWritesBodyAndMenusAndCountsReaderVisitsOnly()
		{
			Pages.Site();
			string q = "id=" + Pages.Mag.ID;
			XmlElement r = Pages.Run("ContentMainHandler", q);
			// The article's subject is followed by the represented product's title, author and
			// publisher.
			Assert.Equal("Mag, はじめての庭づくり, 山田 太郎, サンプル書房", Pages.Texts(r, "it:title")[0]);
			Assert.Equal(new[] { "root", "a" }, Pages.Texts(r, "it:keyword/it:item/it:title"));
			XmlNode body = r.SelectSingleNode("it:body", Pages.Nm);
			// picture 2 is placed in the text and left out of the menus
			Assert.Equal("F2", body.SelectSingleNode("h:p/h:span/@id", Pages.Nm).Value);
			Assert.NotNull(body.SelectSingleNode("it:whiteSeparatorBetweenParagraphs", Pages.Nm));
			Assert.Equal(new[] { "1" }, Pages.Texts(body, "it:pictureFileMenu/@fileNumber"));
			Assert.Equal("/abc/resize/" + Pages.Mag.ID + "/120/p.jpg", Pages.Texts(body, "it:pictureFileMenu/it:thumbNailUri")[0]);
			// Widths stop at the picture's own 800, and 600 is the one marked suggested.
			Assert.Equal(new[] { "120", "300", "600", "750", "800" }, Pages.Texts(body, "it:pictureFileMenu/it:sizes/it:size/@width"));
			Assert.Equal(new[] { "600" }, Pages.Texts(body, "it:pictureFileMenu/it:sizes/it:size[@suggestedSize='true']/@width"));
			Assert.Equal(new[] { "/abc/attach/" + Pages.Mag.ID + "/d.pdf" }, Pages.Texts(body, "it:attachedFileMenu/it:uri"));
			Assert.Equal("1", Pages.Texts(r, "it:recentlyAccessCount")[0]);
			// visits back from the picture page or with mf_d other than 1 are not counted
			Pages.Run("ContentMainHandler", q + "&HTTP_REFERER=http://h/Pic.aspx%3Fid%3D1");
			Pages.Run("ContentMainHandler", q + "&mf_d=0");
			// Only this third visit counts, which makes the recent count 2.
			Assert.Equal("2", Pages.Texts(Pages.Run("ContentMainHandler", q + "&mf_d=1"), "it:recentlyAccessCount")[0]);
			// plain text body; the about-keyword article has no date, author or counts
			Assert.Equal(new[] { "line1", "", "line2" }, Pages.Texts(Pages.Run("ContentMainHandler", "id=" + Pages.Plain.ID), "it:body/*"));
			// The short keyword alone opens section a's about-keyword article.
			r = Pages.Run("ContentMainHandler", "s=sa");
			Assert.Equal("About", Pages.Texts(r, "it:title")[0]);
			Assert.Empty(r.SelectNodes("it:date|it:author|it:totalAccessCount", Pages.Nm));
		}

		[Fact]
		public void ContentListsAreNewestFirstAndNewContentsKeepNineOlderItems()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a");
			for (int i = 0; i < 12; i++) {
				// Twelve articles a day apart, from 30 down to 19 days old, so none of them is
				// recent.
				General.AddItem(new ItemID(DateTime.Today.AddDays(-30 + i)), "S" + i, EBodyType.PlaneText, "b", a);
			}
			string[] titles = Enumerable.Range(0, 12).Select(i => "S" + (11 - i)).ToArray();
			Assert.Equal(titles, Pages.Texts(Pages.Run("ListMainHandler", "kw=root_a"), "it:referList/it:item/it:title"));
			// With nothing recent, the new-contents list keeps the nine newest.
			Assert.Equal(titles.Take(9), Pages.Texts(Pages.Run("NewContentsListHandler", ""), "it:referList/it:item/it:title"));
			for (int i = 0; i < 10; i++) {
				// Ten articles one to ten hours old. The list below holds exactly these, R0 first,
				// and none of the twelve older ones.
				General.AddItem(new ItemID(DateTime.Today.AddHours(-i - 1)), "R" + i, EBodyType.PlaneText, "b", a);
			}
			// all items of the last two days, however many
			Assert.Equal(Enumerable.Range(0, 10).Select(i => "R" + i), Pages.Texts(Pages.Run("NewContentsListHandler", "kw=root_a"), "it:referList/it:item/it:title"));
		}

		[Fact]
		public void MostReadRanksByCountAndNavigationGivesNeighboursPerKeywordLevel()
		{
			Pages.Site();
			ContentAccessRanking.AppendAccessedDate(Pages.Other, DateTime.Now, 3);
			ContentAccessRanking.AppendAccessedDate(Pages.Mag, DateTime.Now, 1);
			XmlElement r = Pages.Run("MostReadContentsListHandler", "");
			// Titles are cut at the first comma because Mag's title carries product details.
			Assert.Equal(new[] { "Other", "Mag" }, Pages.Texts(r, "it:referList/it:item/it:title").Select(t => t.Split(',')[0]));
			Assert.Equal(new[] { "1", "2" }, Pages.Texts(r, "it:referList/it:item/it:rank"));
			Assert.Equal(new[] { "3", "1" }, Pages.Texts(r, "it:referList/it:item/it:recentlyAccessCount"));

			// Plain is in root_a_b. At each level of its path, prev and next are its neighbours in
			// time among that level's articles.
			r = Pages.Run("ContentNavigationHandler", "id=" + Pages.Plain.ID);
			string level = "it:contentNavigation/it:keyword/it:item[it:title='{0}']/it:{1}/it:contentID";
			// Across root, Mag at 9:00 comes before Plain at 10:00, and Other at 11:00 comes after
			// it.
			Assert.Equal(new[] { Pages.Mag.ID }, Pages.Texts(r, string.Format(level, "root", "prev")));
			Assert.Equal(new[] { Pages.Other.ID }, Pages.Texts(r, string.Format(level, "root", "next")));
			// Under a, Mag still comes before, but Other is in c, so nothing follows. Under b,
			// Plain is alone.
			Assert.Equal(new[] { Pages.Mag.ID }, Pages.Texts(r, string.Format(level, "a", "prev")));
			Assert.Empty(Pages.Texts(r, string.Format(level, "a", "next")));
			Assert.Empty(Pages.Texts(r, string.Format(level, "b", "prev") + "|" + string.Format(level, "b", "next")));
		}

		[Fact]
		public void KeywordListsPutKeywordsWithNewerItemsFirst()
		{
			Pages.Site();
			// The last keyword item of each entry is the listed keyword's own name.
			string last = "it:referList/it:item/it:keyword/it:item[last()]/it:title";
			string[] children = Pages.Texts(Pages.Run("ChildKeywordsListHandler", ""), last);
			// c holds the newest article, Other, so it comes before a. d has no articles, so only
			// its presence is checked.
			Assert.Equal(new[] { "c", "a" }, children.Where(k => k != "d"));
			Assert.Contains("d", children);
			Assert.Equal(new[] { "b" }, Pages.Texts(Pages.Run("SubKeywordListHandler", "s=sa"), last));
			Assert.Equal(new[] { "root", "c", "a", "b", "d" }, Pages.Texts(Pages.Run("AllKeywordListHandler", ""), last));
			// Tree order, with six dots per level below root.
			Assert.Equal(new[] { " root", "...... a", "............ b", "...... c", "...... d" },
				Pages.Texts(Pages.Run("SimpleAllKeywordListHandler", ""), "it:body/h:ul/h:li"));
			// Root's children a, c and d.
			Assert.Equal(new[] { "a", "c", "d" }, Pages.Texts(Pages.Run("JqmAllKeywordListHandler", ""), "it:body/h:div/h:div/h:div/h:h3"));
		}

		[Fact]
		public void PartsFollowTheArticlesKeywordAndTheSectionsSettings()
		{
			Pages.Site();
			RawSectionDef raw = SectionDefManager.GetSectionDef(new FullKeyword("root_a")).GetRawSectionDef();
			// The raw settings are changed without calling Update, and the handlers below already
			// see them.
			raw.HeadTextType = EBodyType.XhtmlByText;
			raw.HeadText = "<b>h</b>";
			raw.FootTextType = EBodyType.MagML;
			raw.FootText = "f";
			Assert.Equal("h", Pages.Texts(Pages.Run("UserDefinedHeaderHandler", "s=sa"), "it:body/h:b")[0]);
			Assert.StartsWith("MagMLは", Pages.Texts(Pages.Run("UserDefinedFooterHandler", "s=sa"), "it:body/h:p")[0]);
			// the nearest common notice up the keyword path
			Assert.Equal("Notice", Pages.Texts(Pages.Run("CommonNotifyHandler", "id=" + Pages.Plain.ID), "it:title")[0]);
			Assert.Equal("About", Pages.Texts(Pages.Run("AboutKeywordContentHandler", "s=sa"), "it:title")[0]);
			// Mag itself is left out, which leaves Other as its only category companion.
			Assert.Equal(new[] { Pages.Other.ID }, Pages.Texts(Pages.Run("SameCategoryContentsListHandler", "id=" + Pages.Mag.ID), "it:referList/it:item/it:contentID"));
			Assert.Equal(new[] { "tb" }, Pages.Texts(Pages.Run("TrackbackListHandler", "id=" + Pages.Mag.ID), "it:trackBackList/it:item/it:title"));
		}

		[Fact]
		public void SendMessageToAuthorWritesThreeParagraphsWithTheLinkInBrackets()
		{
			Pages.Site();
			XmlElement r = Pages.Run("SendMessageToAuthorHandler", "id=" + Pages.Mag.ID);
			Assert.Equal(3, r.SelectNodes("it:body/h:p", Pages.Nm).Count);
			// The first paragraph is the whole link text, in brackets.
			Assert.Equal("[メッセージ送信フォームを利用する]", Pages.Texts(r, "it:body/h:p")[0]);
			Assert.Equal("メッセージ送信フォームを利用する", Pages.Texts(r, "it:body/h:p/h:a[@href='toauthor.aspx?id=" + Pages.Mag.ID + "']")[0]);
		}

		[Fact]
		public void CheckConditionHidesTheCoverOfSectionsThatAskForIt()
		{
			TestSite.Fresh();
			SectionDef sd = SectionDefManager.GetSectionDef(TestSite.Section("root", "a"));
			// Set on the raw settings only, without calling Update.
			sd.GetRawSectionDef().HideHyosi = true;
			Assert.False(ModualFModule.CheckCondition("hyosi", HttpUtility.ParseQueryString("kw=root_a"), "x"));
			// Without kw the cover shows, and conditions other than hyosi pass.
			Assert.True(ModualFModule.CheckCondition("hyosi", HttpUtility.ParseQueryString(""), "x"));
			Assert.True(ModualFModule.CheckCondition("other", HttpUtility.ParseQueryString("kw=root_a"), "x"));
		}
	}
}
