/*
 * Writes the MagML tree as one XHTML fragment. A line with content becomes a paragraph, an empty
 * line the separator WriteLib writes between paragraphs, and an $$xhtml block is written as it
 * stands. The markups are $$category, $$amazonEmbeddedAsin and $$amazonRepresentAsin, which are
 * collected and write nothing, and $$pic and $$file, which place an attached file in the body and
 * take it out of the menu written after the body. Anything else is an error: shown as a note in a
 * preview, otherwise written back as its escaped source text.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NestedHtmlWriter;

namespace MagSiteLib
{
	/// <summary>
	/// mag markupの木からXHTMLを生成するクラス
	/// </summary>
	public class MagXHTMLGenerator
	{
		public readonly string XhtmlFragmentString;
		public bool EncountedError;
		public readonly ArrayList Categories = new ArrayList();
		public readonly List<string> EmbeddedAsins = new List<string>();
		public readonly List<string> RepresentAsins = new List<string>();

		private readonly MagAttachedFileInformations files;
		private readonly bool preview;

		public MagXHTMLGenerator(MagNode tree, MagAttachedFileInformations files, bool modulafMode, bool preview)
		{
			this.files = files;
			this.preview = preview;
			StringWriter sw = new StringWriter();
			foreach (MagNode node in tree.Children) {
				if (node.Type == EMagNodeType.XhtmlFragment) {
					sw.Write(node.Value);
				} else if (node.Children.Length == 0) {
					sw.Write(modulafMode ? WriteLib.MakeAutoAParaForMopdulaF("") : WriteLib.MakeAutoAPara(""));
				} else if (System.Array.TrueForAll(node.Children, isCollectedOnly)) {
					// A line of nothing but collected markups writes no paragraph.
					foreach (MagNode markup in node.Children) {
						writeMarkup(null, markup);
					}
				} else {
					using (NhP p = new NhP(sw, null)) {
						writeInline(p, node.Children);
					}
					sw.Write("\r\n");
				}
			}
			XhtmlFragmentString = sw.ToString();
		}

		private void writeInline(NhInline parent, MagNode[] nodes)
		{
			foreach (MagNode node in nodes) {
				switch (node.Type) {
					case EMagNodeType.Text:
					case EMagNodeType.NoCookText:
						parent.WriteText(node.Value);
						break;
					case EMagNodeType.InlineMarkup:
						writeMarkup(parent, node);
						break;
					default:
						writeError(parent, "マークアップの始まりと$$!が対応していません", node.Value);
						break;
				}
			}
		}

		private static bool isCollectedOnly(MagNode node)
		{
			return node.Type == EMagNodeType.InlineMarkup && (node.Value == "category"
				|| node.Value == SpecialResource.PeruEmbeddedAsin || node.Value == SpecialResource.PeruRepresentAsin);
		}

		private static string argumentOf(MagNode markup)
		{
			StringBuilder sb = new StringBuilder();
			foreach (MagNode child in markup.Children) {
				if (child.Type == EMagNodeType.Text || child.Type == EMagNodeType.NoCookText) {
					sb.Append(child.Value);
				}
			}
			return sb.ToString().Trim();
		}

		/// <summary>
		/// The markup's text with the markups nested in it, as written in the source.
		/// </summary>
		private static string sourceOf(MagNode node)
		{
			if (node.Type != EMagNodeType.InlineMarkup) {
				return node.Value;
			}
			StringBuilder sb = new StringBuilder("$$" + node.Value + " ");
			foreach (MagNode child in node.Children) {
				sb.Append(sourceOf(child));
			}
			return sb.Append("$$!").ToString();
		}

		private void writeMarkup(NhInline parent, MagNode markup)
		{
			string argument = argumentOf(markup);
			switch (markup.Value) {
				case "category":
					Categories.Add(argument);
					return;
				case SpecialResource.PeruEmbeddedAsin:
					EmbeddedAsins.Add(argument);
					return;
				case SpecialResource.PeruRepresentAsin:
					RepresentAsins.Add(argument);
					return;
				case "pic":
				case "file":
					int number;
					if (int.TryParse(argument, out number)) {
						foreach (Item.AttachedFile file in files.AttachedFiles) {
							if (file.Number == number) {
								if (markup.Value == "pic") {
									WriteLib.CreatePictureMenuItem(parent, files.ItemID, file);
								} else {
									WriteLib.CreateNormalMenuItem(parent, files.ItemID, file);
								}
								file.DisabledInMenu = true;
								return;
							}
						}
					}
					writeError(parent, "添付ファイル" + argument + "がありません", sourceOf(markup));
					return;
				default:
					writeError(parent, "不明なマークアップ" + markup.Value, sourceOf(markup));
					return;
			}
		}

		private void writeError(NhInline parent, string note, string source)
		{
			EncountedError = true;
			if (preview) {
				using (NhSpan span = parent.CreateSpan()) {
					span.WriteClassAttr("magError");
					span.WriteText("[MagMLエラー: " + note + "]");
				}
			} else {
				parent.WriteText(source);
			}
		}
	}
}
