/*
 * Stand-in for the NestedHtmlWriter library (an outside XHTML-writing library that is not part of
 * this repository). It was written from its callers in MagSiteLib and has only the members they
 * call; it is not the original library.
 *
 * Each element writes itself straight to a TextWriter. Creating an element writes "<tag" and
 * leaves the start tag open, so attributes can be written right after creation. The start tag is
 * closed ("...>") when the first content or child element is written, and Dispose writes the end
 * tag ("<img ... />" for img). Text and attribute values are escaped; WriteRawString is not.
 */
using System;
using System.IO;
using System.Text;

namespace NestedHtmlWriter
{
	public enum NhDocumentType { XhtmlStrict, XHTML10Transitional }

	public static class NhUtil
	{
		/// <summary>Escapes &amp; &lt; &gt; &quot; and ' (callers put the result in '...' attributes too).</summary>
		public static string QuoteText( string text )
		{
			if (text == null) { return string.Empty; }
			StringBuilder sb = new StringBuilder(text.Length);
			foreach (char c in text) {
				switch (c) {
				case '&': sb.Append("&amp;"); break;
				case '<': sb.Append("&lt;"); break;
				case '>': sb.Append("&gt;"); break;
				case '"': sb.Append("&quot;"); break;
				case '\'': sb.Append("&#39;"); break;
				default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}
	}

	/// <summary>Writes the DOCTYPE, html and head, then opens the body (B); Dispose closes body and html.</summary>
	public class NhQuickDocument : IDisposable
	{
		private readonly TextWriter writer;
		private readonly NhBody body;
		private bool disposed;

		public NhQuickDocument( TextWriter writer, string title, string styleSheetUri, string styleSheetType, string lang, NhDocumentType type )
		{
			if (writer == null) { throw new ArgumentNullException("writer"); }
			this.writer = writer;
			if (type == NhDocumentType.XhtmlStrict) {
				writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">");
			} else {
				writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
			}
			writer.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\"");
			if (lang != null) {
				writer.Write(" xml:lang=\"" + NhUtil.QuoteText(lang) + "\" lang=\"" + NhUtil.QuoteText(lang) + "\"");
			}
			writer.WriteLine(">");
			writer.WriteLine("<head>");
			writer.WriteLine("<title>" + NhUtil.QuoteText(title) + "</title>");
			if (styleSheetUri != null) {
				writer.Write("<link rel=\"stylesheet\" href=\"" + NhUtil.QuoteText(styleSheetUri) + "\"");
				if (styleSheetType != null) {
					writer.Write(" type=\"" + NhUtil.QuoteText(styleSheetType) + "\"");
				}
				writer.WriteLine(" />");
			}
			writer.WriteLine("</head>");
			body = new NhBody(writer);
		}

		/// <summary>The body element.</summary>
		public NhBody B { get { return body; } }

		public void Dispose()
		{
			if (disposed) { return; }
			disposed = true;
			body.Dispose();
			writer.WriteLine();
			writer.WriteLine("</html>");
		}
	}

	/// <summary>Base of all elements: start tag left open for attributes, closed lazily.</summary>
	public abstract class NhElement : IDisposable
	{
		private readonly TextWriter writer;
		private readonly NhElement parent;
		private readonly string tagName;
		private readonly bool lineBreakAfter;
		private NhElement openChild;
		private bool startTagClosed;
		private bool disposed;

		internal NhElement( TextWriter writer, NhElement parent, string tagName, bool lineBreakAfter )
		{
			if (parent != null) {
				parent.PrepareContent();
				parent.openChild = this;
				writer = parent.writer;
			}
			if (writer == null) { throw new ArgumentNullException("writer"); }
			this.writer = writer;
			this.parent = parent;
			this.tagName = tagName;
			this.lineBreakAfter = lineBreakAfter;
			writer.Write("<" + tagName);
		}

		public void WriteAttribute( string name, string value )
		{
			if (disposed || startTagClosed) {
				throw new InvalidOperationException("Attributes of <" + tagName + "> must be written before its content.");
			}
			writer.Write(" " + name + "=\"" + NhUtil.QuoteText(value) + "\"");
		}

		public void WriteClassAttr( string className ) { WriteAttribute("class", className); }

		public void WriteIDAttr( string id ) { WriteAttribute("id", id); }

		/// <summary>Closes the start tag (once) before content or a child element is written.</summary>
		protected void PrepareContent()
		{
			if (disposed) { throw new ObjectDisposedException("<" + tagName + ">"); }
			if (openChild != null) {
				throw new InvalidOperationException("<" + tagName + "> still has an open child <" + openChild.tagName + ">.");
			}
			if (!startTagClosed) {
				writer.Write(">");
				startTagClosed = true;
			}
		}

		protected void WriteContent( string s )
		{
			PrepareContent();
			writer.Write(s);
		}

		/// <summary>Empty elements with no end tag (img) write "/>"; all others write an end tag.</summary>
		protected virtual bool IsVoid { get { return false; } }

		public void Dispose()
		{
			if (disposed) { return; }
			if (openChild != null) { openChild.Dispose(); }
			if (IsVoid) {
				writer.Write(" />");
			} else {
				PrepareContent();
				writer.Write("</" + tagName + ">");
			}
			if (lineBreakAfter && parent != null) { writer.WriteLine(); }
			disposed = true;
			if (parent != null && parent.openChild == this) { parent.openChild = null; }
		}
	}

	/// <summary>Container of block content: the body, div and block-content td.</summary>
	public abstract class NhBlock : NhElement
	{
		internal NhBlock( TextWriter writer, NhElement parent, string tagName ) : base(writer, parent, tagName, true) { }

		public NhP CreateP() { return new NhP(null, this); }

		public NhDiv CreateDiv() { return new NhDiv(null, this); }

		public NhTable CreateTable() { return new NhTable(this); }

		public NhHx CreateHx( int level ) { return new NhHx(this, level); }

		public void WriteHxText( int level, string text )
		{
			using (NhHx hx = CreateHx(level)) {
				hx.WriteText(text);
			}
		}

		public void WritePText( string text )
		{
			using (NhP p = CreateP()) {
				p.WriteText(text);
			}
		}

		/// <summary>Writes markup as is (not escaped).</summary>
		public void WriteRawString( string markup ) { WriteContent(markup); }
	}

	/// <summary>Container of inline content: p, span, a, hN and inline-content td.</summary>
	public abstract class NhInline : NhElement
	{
		internal NhInline( NhElement parent, string tagName, bool lineBreakAfter ) : base(null, parent, tagName, lineBreakAfter) { }

		internal NhInline( TextWriter writer, NhElement parent, string tagName, bool lineBreakAfter ) : base(writer, parent, tagName, lineBreakAfter) { }

		public void WriteText( string text ) { WriteContent(NhUtil.QuoteText(text)); }

		public NhA CreateA() { return new NhA(this); }

		public NhSpan CreateSpan() { return new NhSpan(this); }

		public NhImg CreateImg() { return new NhImg(this); }

		public void WriteImg( string src, string alt )
		{
			using (NhImg img = CreateImg()) {
				img.WriteAttribute("src", src);
				img.WriteAttribute("alt", alt);
			}
		}

		public void WriteAText( string href, string text )
		{
			using (NhA a = CreateA()) {
				a.WriteAttribute("href", href);
				a.WriteText(text);
			}
		}
	}

	public sealed class NhBody : NhBlock
	{
		internal NhBody( TextWriter writer ) : base(writer, null, "body") { }
	}

	public sealed class NhDiv : NhBlock
	{
		/// <summary>parent is the enclosing element, or null for a root div written to writer.</summary>
		public NhDiv( TextWriter writer, NhBlock parent ) : base(writer, parent, "div") { }
	}

	public sealed class NhTdBlock : NhBlock
	{
		internal NhTdBlock( NhTr parent ) : base(null, parent, "td") { }
	}

	public sealed class NhP : NhInline
	{
		/// <summary>parent is the enclosing element, or null for a root paragraph written to writer.</summary>
		public NhP( TextWriter writer, NhBlock parent ) : base(writer, parent, "p", true) { }
	}

	public sealed class NhHx : NhInline
	{
		internal NhHx( NhBlock parent, int level ) : base(parent, checkLevel(level), true) { }

		private static string checkLevel( int level )
		{
			if (level < 1 || 6 < level) { throw new ArgumentOutOfRangeException("level"); }
			return "h" + level.ToString();
		}
	}

	public sealed class NhSpan : NhInline
	{
		internal NhSpan( NhInline parent ) : base(parent, "span", false) { }
	}

	public sealed class NhA : NhInline
	{
		internal NhA( NhInline parent ) : base(parent, "a", false) { }
	}

	public sealed class NhTdInline : NhInline
	{
		internal NhTdInline( NhTr parent ) : base(parent, "td", true) { }
	}

	public sealed class NhImg : NhElement
	{
		internal NhImg( NhInline parent ) : base(null, parent, "img", false) { }

		protected override bool IsVoid { get { return true; } }
	}

	public sealed class NhTable : NhElement
	{
		internal NhTable( NhBlock parent ) : base(null, parent, "table", true) { }

		public NhTr CreateTr() { return new NhTr(this); }
	}

	public sealed class NhTr : NhElement
	{
		internal NhTr( NhTable parent ) : base(null, parent, "tr", true) { }

		public NhTdBlock CreateTdBlock() { return new NhTdBlock(this); }

		public NhTdInline CreateTdInline() { return new NhTdInline(this); }
	}
}
