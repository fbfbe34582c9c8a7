/*
 * Compiles MagML source against two attached files and checks what the engine receives: paragraphs
 * and separators, collected categories and product codes, files placed in the text, escapes, raw
 * XHTML blocks and error output. Every compile begins a fresh site and parses its own output once,
 * so malformed markup fails any test.
 */
using System.Drawing;
using System.Linq;
using System.Xml;
using MagSiteLib;
using Xunit;

namespace MagSiteLib.Tests
{
	public class MagMLTests
	{
		/// <summary>
		/// Kept after each compile so tests can check which files were taken out of the menu.
		/// </summary>
		private static Item.AttachedFile[] files;

		private static MagML compile(string src, bool modulafMode, bool preview)
		{
			TestSite.Fresh();
			files = new[] {
				new Item.AttachedFile(1, "p.jpg", "Pic", new Size(800, 600), false),
				new Item.AttachedFile(2, "d.pdf", "Doc", Size.Empty, false) };
			MagML m = new MagML();
			m.Compile(src, new MagAttachedFileInformations(new ItemID("20200101000000"), files), modulafMode, preview);
			// well-formed where the engine puts it
			Pages.Fragment(m.RenderedBody);
			return m;
		}

		[Fact]
		public void CompileWritesParagraphsAndSeparatorsForTheEngine()
		{
			MagML m = compile("one <&>\r\n\r\ntwo $$category c$$!", true, false);
			XmlElement w = Pages.Fragment(m.RenderedBody);
			Assert.Equal(new[] { "one <&>", "", "two " }, Pages.Texts(w, "*"));
			Assert.Equal("whiteSeparatorBetweenParagraphs", w.ChildNodes[1].LocalName);
			Assert.Equal(new object[] { "c" }, m.Categories.ToArray());
			Assert.False(m.EncountedError);
		}

		[Fact]
		public void MarkupsAreCollectedOrPlaceTheirFileAndTakeItOutOfTheMenu()
		{
			// "$$," writes a comma, so the category is "a,b", and the spaces around the second
			// product code are trimmed.
			MagML m = compile("$$category a$$,b$$!\n$$amazonEmbeddedAsin 4000000011$$!$$amazonRepresentAsin  B000000022 $$!\n"
				+ "x $$pic $$z1$$! y $$file 2$$!", true, false);
			Assert.Equal(new object[] { "a,b" }, m.Categories.ToArray());
			Assert.Equal(new[] { "4000000011" }, m.EmbeddedAsins);
			Assert.Equal(new[] { "B000000022" }, m.RepresentAsins);
			XmlElement w = Pages.Fragment(m.RenderedBody);
			// lines of collected markups only write nothing
			Assert.Single(w.ChildNodes.OfType<XmlElement>());
			// "$$z1" still names file 1, so the placed picture's span gets the id F1.
			Assert.Equal("F1", w.SelectSingleNode("h:p/h:span/@id", Pages.Nm).Value);
			Assert.Equal("/abc/attach/20200101000000/d.pdf", w.SelectSingleNode("h:p/h:a/@href", Pages.Nm).Value);
			Assert.True(files[0].DisabledInMenu && files[1].DisabledInMenu);
			Assert.False(m.EncountedError);
		}

		[Fact]
		public void ErrorsShowANoteInPreviewAndTheEscapedSourceOtherwise()
		{
			// Unknown markup, a missing file, a file with no number, a stray end mark, a markup
			// left open at the line end, and one markup inside another.
			string[] sources = { "$$foo <b>$$!", "$$pic 9$$!", "$$file$$!", "x $$! y", "x $$category y\nz", "$$bad $$pic 1$$! in$$!" };
			// Outside preview the source is written back as text: the bare file markup gains a
			// space, and only the first line of the open category appears.
			string[] written = { "$$foo <b>$$!", "$$pic 9$$!", "$$file $$!", "x $$! y", "x $$category y", "$$bad $$pic 1$$! in$$!" };
			for (int i = 0; i < sources.Length; i++) {
				foreach (bool modulaf in new[] { true, false }) {
					MagML m = compile(sources[i], modulaf, false);
					Assert.True(m.EncountedError, sources[i]);
					Assert.Equal(written[i], Pages.Fragment(m.RenderedBody).FirstChild.InnerText);
					// An error drops everything collected, so no category is kept and no file
					// leaves the menu.
					Assert.Empty(m.Categories);
					Assert.False(files[0].DisabledInMenu || files[1].DisabledInMenu, sources[i]);
					m = compile(sources[i], modulaf, true);
					Assert.True(m.EncountedError);
					XmlNode note = Pages.Fragment(m.RenderedBody).SelectSingleNode("h:p/h:span[@class='magError']", Pages.Nm);
					Assert.StartsWith("[MagMLエラー: ", note.InnerText);
				}
			}
		}

		[Fact]
		public void EscapesAndXhtmlBlocksInBothModes()
		{
			string src = "$$$ $$z $$h $$y $$, $\n$$xhtml\n<b>raw</b>\r\n$$xhtml\n\n$$xhtml\r\n<i/>\r\n$$xhtml\nend";
			MagML m = compile(src, false, false);
			// "$$$", "$$z", "$$h", "$$y" and "$$," give $, a full-width space, a no-break space, a
			// yen sign and a comma, and a lone $ stays. The blank line between the XHTML blocks
			// becomes a spaceBetweenPara div.
			Assert.Equal("<p>$ \u3000 \u00A0 \u00A5 , $</p>\n<b>raw</b>\n<div class=\"spaceBetweenPara\"></div>\n<i/>\n<p>end</p>\n",
				m.RenderedBody.Replace("\r\n", "\n"));
			m = compile(src, true, false);
			XmlElement w = Pages.Fragment(m.RenderedBody);
			Assert.Equal(new[] { "p", "b", "whiteSeparatorBetweenParagraphs", "i", "p" },
				w.ChildNodes.OfType<XmlElement>().Select(e => e.LocalName));
			Assert.Equal("end", w.LastChild.InnerText);
			Assert.False(m.EncountedError);
		}
	}
}
