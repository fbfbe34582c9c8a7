/*
 * Builds the MagML tree from MagTokenizer's tokens: a Root node holding one LogicalLine node per
 * source line and an XhtmlFragment node for each $$xhtml block. Inside a line, markups nest up to
 * their matching $$!; a $$! with nothing open, or a markup still open at the end of its line,
 * becomes an ErrorText node holding its source text.
 */
using System.Collections;

namespace MagSiteLib
{
	/// <summary>
	/// mag markupのトークン列から木を作るパーサー
	/// </summary>
	public class MagParser
	{
		public readonly MagNode MagTree;

		private class openMarkup
		{
			public string Name;
			public ArrayList Children = new ArrayList();
		}

		public MagParser(MagTokenizer tokenizer)
		{
			ArrayList lines = new ArrayList();
			Stack open = new Stack();
			openMarkup line = new openMarkup();
			bool afterFragment = false;
			while (true) {
				MagToken token = tokenizer.GetNextToken();
				ArrayList current = open.Count > 0 ? ((openMarkup)open.Peek()).Children : line.Children;
				switch (token.Type) {
					case EMagTokenType.Text:
						current.Add(new MagNode(EMagNodeType.Text, new ArrayList(), token.Value));
						break;
					case EMagTokenType.NoCookText:
						current.Add(new MagNode(EMagNodeType.NoCookText, new ArrayList(), token.Value));
						break;
					case EMagTokenType.MarkupStart:
						openMarkup markup = new openMarkup();
						markup.Name = token.Value;
						open.Push(markup);
						break;
					case EMagTokenType.MarkupEnd:
						if (open.Count == 0) {
							current.Add(new MagNode(EMagNodeType.ErrorText, new ArrayList(), "$$!"));
						} else {
							openMarkup closed = (openMarkup)open.Pop();
							ArrayList parent = open.Count > 0 ? ((openMarkup)open.Peek()).Children : line.Children;
							parent.Add(new MagNode(EMagNodeType.InlineMarkup, closed.Children, closed.Name));
						}
						break;
					case EMagTokenType.XhtmlFragment:
						endLine(lines, open, line, false);
						line = new openMarkup();
						lines.Add(new MagNode(EMagNodeType.XhtmlFragment, new ArrayList(), token.Value));
						afterFragment = true;
						continue;
					case EMagTokenType.Newline:
						// The line end after a closing $$xhtml does not start an empty line.
						if (!(afterFragment && line.Children.Count == 0 && open.Count == 0)) {
							endLine(lines, open, line, true);
						}
						line = new openMarkup();
						break;
					case EMagTokenType.EOF:
						endLine(lines, open, line, false);
						MagTree = new MagNode(EMagNodeType.Root, lines);
						return;
				}
				afterFragment = false;
			}
		}

		/// <summary>
		/// Markups still open become ErrorText followed by their contents; the line is added when
		/// it has content or always is true.
		/// </summary>
		private static void endLine(ArrayList lines, Stack open, openMarkup line, bool always)
		{
			while (open.Count > 0) {
				openMarkup unclosed = (openMarkup)open.Pop();
				ArrayList parent = open.Count > 0 ? ((openMarkup)open.Peek()).Children : line.Children;
				parent.Add(new MagNode(EMagNodeType.ErrorText, new ArrayList(), "$$" + unclosed.Name + " "));
				parent.AddRange(unclosed.Children);
			}
			if (always || line.Children.Count > 0) {
				lines.Add(new MagNode(EMagNodeType.LogicalLine, line.Children));
			}
		}
	}
}
