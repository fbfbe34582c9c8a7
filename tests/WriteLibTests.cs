/*
 * Checks the HTML that WriteLib writes for previews, plain-text paragraphs, attached-file links,
 * keyword trails, list rows, footers and TrackBack entries. Output is parsed with Pages.Fragment
 * and queried by XPath through Pages.Texts. Some tests also compare raw strings. The write helper
 * renders into an NhDiv and returns the parsed div. Some tests rely on sections and items set up
 * by Pages.Site.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using MagSiteLib;
using NestedHtmlWriter;
using Xunit;

namespace MagSiteLib.Tests
{
	public class WriteLibTests
	{
		/// <summary>
		/// The NhDiv is disposed before parsing, so its closing tag is in the text.
		/// </summary>
		private static XmlElement write(Action<NhDiv> write)
		{
			StringWriter sw = new StringWriter();
			using (NhDiv div = new NhDiv(sw, null)) {
				write(div);
			}
			return (XmlElement)Pages.Fragment(sw.ToString()).FirstChild;
		}

		[Fact]
		public void PreviewOfADraftShowsSubjectBodyAndAttachedFileMenus()
		{
			Pages.Site();
			ItemID draft = ItemID.CreateDraftItemID(7);
			Item.AttachedFile[] files = { new Item.AttachedFile(1, "p.jpg", "Pic", new Size(500, 400), false), new Item.AttachedFile(2, "d.pdf", "Doc", Size.Empty, false) };
			string html = WriteLib.BuildPreviewXhtmlFragment(draft, "Subj", Pages.Day, new FullKeyword("root_a"), "x <y>\n\nz", files, new Item.PeruAsinCollection(new string[0]), false);
			XmlElement w = Pages.Fragment(html);
			Assert.Equal("Subj", Pages.Texts(w, "//h:td[@class='intableContents']")[0]);
			// A blank line between two text lines becomes an empty separator element, and < stays
			// literal text.
			Assert.Equal(new[] { "x <y>", "", "z" }, Pages.Texts(w, "h:div/h:table/h:tr[2]/h:td/h:div/*"));
			// a draft's picture opens in a new window and has no way back
			Assert.Equal(new[] { "Pic.aspx?id=00010101000007&n=1", "Pic.aspx?id=00010101000007&n=1&w=300", "Pic.aspx?id=00010101000007&n=1" },
				Pages.Texts(w, "//h:p[@class='attachMenu']//h:a[@target='_blank']/@href"));
			Assert.Equal("/abc/attach/00010101000007/d.pdf", Pages.Texts(w, "//h:p[@class='attachMenuForNormal']/h:a/@href")[0]);
			html = WriteLib.BuildPreviewXhtmlFragment(draft, "S", Pages.Day, new FullKeyword("root_a"), "<b>x</b>", new Item.AttachedFile[0], new Item.PeruAsinCollection(new string[0]), true);
			// With the last argument true, the body is copied as raw HTML inside a div.
			Assert.Contains("<div><b>x</b></div>", html);
		}

		[Fact]
		public void PlainTextParagraphsLinkHttpUrlsAndEscapeText()
		{
			// The ~ is percent-encoded in the href but kept in the link text. The & is escaped in
			// both.
			Assert.Equal("<p>a&lt;b&gt; <a href='http://x.y/%7Ez?q=1&amp;r'>http://x.y/~z?q=1&amp;r</a> end</p>\r\n", WriteLib.MakeAutoAPara("a<b> http://x.y/~z?q=1&r end"));
			// A line of only whitespace becomes the spacer div instead of a paragraph.
			Assert.Equal("<div class=\"spaceBetweenPara\"></div>\r\n", WriteLib.MakeAutoAPara(" \t"));
			Assert.Equal("<it:whiteSeparatorBetweenParagraphs />\r\n", WriteLib.MakeAutoAParaForMopdulaF(" "));
			StringBuilder sb = new StringBuilder();
			using (XmlWriter xw = XmlWriter.Create(sb, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, NewLineHandling = NewLineHandling.None })) {
				WriteLib.WritePlainText(xw, "a\r\n\r\nb");
			}
			Assert.Equal("<p>a</p>\r\n<div class=\"spaceBetweenPara\"></div>\r\n<p>b</p>\r\n", sb.ToString());
			// The NhDiv overload splits a blank line the same way as the XmlWriter one, where CRLF
			// counts as a line break too.
			Assert.Equal(new[] { "a", "", "b" }, Pages.Texts(write(d => WriteLib.WritePlainText(d, "a\n\nb")), "*"));
		}

		[Fact]
		public void AttachedFileUrisEncodeNamesAndPictureMenusOfferSmallerSizes()
		{
			TestSite.Fresh();
			ItemID id = new ItemID("20200101000000");
			// % is written as %2525: it is first escaped to %25 as KeywordFileNameEncoder does,
			// and that % is then URL-encoded. Width 0 gives the attach path.
			Assert.Equal("/abc/attach/20200101000000/a%20b%2525%E6%97%A5.jpg", WriteLib.CreateAttachedFileURI(id, "a b%日.jpg", 0));
			// A nonzero width gives the resize path, and _ becomes %255F the same way.
			Assert.Equal("/abc/resize/20200101000000/300/a%255F.jpg", WriteLib.CreateAttachedFileURI(id, "a_.jpg", 300));
			XmlElement w = write(d => { using (NhP p = d.CreateP()) { WriteLib.CreatePictureMenuItem(p, id, new Item.AttachedFile(4, "p.jpg", "P", new Size(1000, 500), false)); } });
			string ret = "&ret=" + HttpUtility.UrlEncode("Content.modf?id=20200101000000#F4");
			// The main link opens the 600-wide view and carries ret, which leads back to the F4
			// anchor of the article.
			Assert.Equal("Pic.aspx?id=20200101000000&n=4&w=600" + ret, Pages.Texts(w, "//h:span[@id='F4']/h:a/@href")[0]);
			Assert.Equal("/abc/resize/20200101000000/120/p.jpg", Pages.Texts(w, "//h:a/h:img/@src")[0]);
			// The smaller sizes keep the picture's 2:1 ratio, for example 300x150.
			Assert.Equal(new[] { "300x150", "600x300", "750x375", "1000x500" }, Pages.Texts(w, "//h:span[@class='attachMenuItem']/h:a"));
		}

		[Fact]
		public void KeywordLinksRowsAndFootersPointAtTheSection()
		{
			Pages.Site();
			FullKeyword ab = new FullKeyword("root_a_b");
			XmlElement w = write(d => {
				using (NhP p = d.CreateP()) { WriteLib.WriteKeyword(p, ab, "default.modf", ""); }
				using (NhTable t = d.CreateTable()) { WriteLib.WriteContentListTr(t, 3, Pages.Day, DateTime.MinValue, ab, "List.modf", Pages.Plain, 5, "total", ""); }
				WriteLib.WriteNormalFooter(d, new FullKeyword("root_a"));
				WriteLib.WriteAdminFooter(d, FullKeyword.RootKeyword);
			});
			// The trail links root plainly, root_a by its short keyword, and root_a_b by kw
			// because it has no short keyword. The last link gets its own class.
			Assert.Equal(new[] { "default.modf", "default.modf?s=sa", "default.modf?kw=root_a_b" }, Pages.Texts(w, "h:p[1]/h:span/h:a/@href"));
			Assert.Equal("itemListKWLinkLast", Pages.Texts(w, "h:p[1]/h:span/h:a[3]/@class")[0]);
			Assert.Equal(new[] { "No.3", "5", "Plain" }, Pages.Texts(w, "//h:td[@class='number']|//h:span[@class='countNumber']|//h:a[@class='itemListLink']"));
			Assert.Equal("Content.modf?id=" + Pages.Plain.ID, Pages.Texts(w, "//h:a[@class='itemListLink']/@href")[0]);
			Assert.Equal(new[] { "default.modf?s=sa", "List.modf?s=sa", "default.modf", "rss.aspx?s=sa" }, Pages.Texts(w, "h:p[2]/h:a/@href|h:p[3]/h:a/@href"));
			// the root's admin footer has no links to a keyword of its own
			Assert.Equal(new[] { "Admin.aspx", "AdminFn.aspx?fn=signout", "default.modf" }, Pages.Texts(w, "h:p[5]/h:a/@href|h:p[6]/h:a/@href"));
			// The admin URL uses the short keyword where there is one.
			Assert.Equal("Admin.aspx?s=sa", WriteLib.BuildUrlToAdminMainPage(new FullKeyword("root_a")));

			// The change goes into the cached definition without Update, and the document still
			// picks it up.
			SectionDefManager.GetSectionDef(new FullKeyword("root_a")).GetRawSectionDef().StyleSheetURI = "a.css";
			StringWriter sw = new StringWriter();
			using (MyOutputDocument doc = new MyOutputDocument(sw, "T", new FullKeyword("root_a"))) {
				WriteLib.WriteChildKeywordsList(FullKeyword.RootKeyword, doc, "Children", "default.modf", "");
			}
			Assert.Contains("<link rel=\"stylesheet\" href=\"a.css\" type=\"text/css\" />", sw.ToString());
			// children with newer articles first; d has none
			Assert.InRange(sw.ToString().IndexOf(">c</a>"), 0, sw.ToString().IndexOf(">a</a>") - 1);
			// A child with no articles shows (なし) in place of a date.
			Assert.Matches("\\(なし\\)</span></td>\\s*<td class=\"intable2nd\">.*>d</a>", sw.ToString());
			sw = new StringWriter();
			using (new MyOutputDocument(sw, "T", new FullKeyword("root_zz"))) { }
			// A keyword with no section definition falls back to default.css.
			Assert.Contains("href=\"default.css\"", sw.ToString());
		}

		[Fact]
		public void TrackBackInfoCutsLongBodiesAndLinksOnlyHttpUrls()
		{
			XmlElement w = write(d => {
				WriteLib.WriteTrackBackInfoForUser(d, Pages.Day, "S", "l1\nl2", "site", "http://x.example/");
				WriteLib.WriteTrackBackInfoForUser(d, Pages.Day, "S", new string('z', 300), "site", "javascript:alert(1)");
			});
			// The read-more link is added to the last paragraph. A 300-character body is cut to
			// 252 characters plus "...".
			Assert.Equal(new[] { "l1", "l2 続きを読む", new string('z', 252) + "... 続きを読む" }, Pages.Texts(w, "//h:td[@class='tbbody']/h:div/h:p"));
			// Only the http source becomes a link, and the javascript: URL is left unlinked.
			Assert.Equal(new[] { "http://x.example/" }, Pages.Texts(w, "//h:td[@class='tbbody']//h:a/@href"));
		}

		[Fact]
		public void RedirectorWritesAnErrorPageForUrlsThatAreNotAspx()
		{
			StringWriter sw = new StringWriter();
			// The extension is upper-case .ASPX, which is not treated as .aspx, so an error page
			// showing the escaped path and query is written instead of a redirect.
			ModulaFRedirector.Redirect(new HttpResponse(sw), new HttpRequest("x.ASPX", "http://h.example/dir/x.ASPX", "a=1&b=2"));
			Assert.Contains("<title>Redirect Error</title>", sw.ToString());
			Assert.Contains("<p>指定されたURL: /dir/x.ASPX?a=1&amp;b=2</p>", sw.ToString());
		}
	}
}
