/*
 * Turns the site's markup into an XHTML fragment by chaining a tokenizer, a parser and an XHTML
 * generator, then exposes what the generator produced as public fields.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;
using NestedHtmlWriter;

namespace MagSiteLib {
	public class MagML {
		public const string RendererName = "MagML Renderer 0.01 (MagSite1 0.21)";

		public string RenderedBody;
		public bool EncountedError;
		public ArrayList Categories;
		public List<string> EmbeddedAsins;
		public List<string> RepresentAsins;

		/// <summary>
		/// Each call overwrites all five result fields from a single generator run, so read them
		/// before compiling another source with the same instance.
		/// </summary>
		public void Compile(string src, MagAttachedFileInformations attahedFileInfomations, bool modulafMode, bool preview) {
			MagTokenizer tokenizer = new MagTokenizer(src);
			MagParser parser = new MagParser(tokenizer);
			MagXHTMLGenerator generator = new MagXHTMLGenerator(parser.MagTree, attahedFileInfomations, modulafMode, preview);
			RenderedBody = generator.XhtmlFragmentString;
			EncountedError = generator.EncountedError;
			Categories = generator.Categories;
			EmbeddedAsins = generator.EmbeddedAsins;
			RepresentAsins = generator.RepresentAsins;
		}

		public void Compile(string src, MagAttachedFileInformations attahedFileInfomations, bool modulafMode) {
			Compile( src, attahedFileInfomations, modulafMode, false );
		}
	}

} //MagSiteLib
