/*
 * Turns the site's markup source into a stream of tokens, and defines the node type that a parse
 * of those tokens builds. A MagTokenizer holds the whole source and one position. Each
 * GetNextToken call classifies what starts at that position: an escape, a markup start or end, a
 * raw XHTML block, a newline or plain text. It then moves past it and returns it, and returns EOF
 * once the source is used up. MagNode fixes its children as an array when it is built.
 */
#region using

using System;
using System.Collections;
using System.Text;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;

#endregion

namespace MagSiteLib
{
	/// <summary>
	/// Pairs an item ID with the array of that item's attached files, holding the array exactly as
	/// it was passed.
	/// </summary>
	public class MagAttachedFileInformations
	{
		public readonly ItemID ItemID;
		public readonly Item.AttachedFile[] AttachedFiles;

		public MagAttachedFileInformations(ItemID itemID, Item.AttachedFile[] attachedFiles)
		{
			this.ItemID = itemID;
			this.AttachedFiles = attachedFiles;
		}
	}
	
	/// <summary>
	/// mag markupファイルを解析するパーサーのトークン
	/// </summary>
	public class MagToken
	{
		public MagToken(EMagTokenType type, string val)
		{
			this.Type = type;
			this.Value = val; 
		}

		/// <summary>
		/// MarkupEnd や MagErrorCommentEnd 等、トークンの値が不必要なもの用
		/// </summary>
		public MagToken(EMagTokenType type)
		{
			this.Type = type;
			this.Value = string.Empty; 
		}

		public readonly string Value;
		public readonly EMagTokenType Type;
	}

	/// <summary>
	/// mag markupファイルを解析するトークナイザー
	/// </summary>
	public class MagTokenizer
	{
		public static bool IsSpaceCharacter(char ch)
		{
			// Counts the ASCII space, the ideographic space and tab as spaces; newlines do not
			// count.
			return (ch == ' ' || ch == '　' || ch == '\t');
		}

		private struct pair
		{
			public pair(string markup, char target)
			{
				this.Markup = markup;
				this.Target = target;
			}

			public string Markup;
			public char Target;
		}

		/// <summary>
		/// Escapes returned as plain Text: each three-character markup stands for one character.
		/// </summary>
		private pair[] specialCharacters = new pair[] {
			new pair("$$$", '$'),
			new pair("$$z", '　'),
			new pair("$$h", '\u00A0'),
			new pair("$$y", '¥')
		};

		/// <summary>
		/// Escapes returned as NoCookText instead of Text.
		/// </summary>
		private pair[] exceptCharacters = new pair[] {
			new pair("$$,", ','),
		};

		private const string dollarDollar = "$$";

		/// <summary>
		/// Returns the target of the first markup that src starts with, or '\0' when none match, so
		/// no table entry may map to '\0'.
		/// </summary>
		private char checkCharacter(string src, pair[] tableCharacters)
		{
			foreach (pair p in tableCharacters)
			{
				if (src.StartsWith(p.Markup))
				{			
					return p.Target;			
				}
			}

			return '\0';
		}

		public MagToken GetNextToken()
		{
			// Once the position passes the end, every further call returns EOF.
			if (p >= src.Length)
			{
				return new MagToken(EMagTokenType.EOF);
			}

			string rest = src.Substring(p);
			int size = rest.Length;

			MagToken token;

			// A block opens only when $$xhtml is followed directly by CR or LF; $$xhtml followed
			// by anything else falls through to the MarkupStart branch.
			if (size >= 8 
				&& rest.StartsWith("$$xhtml") && (rest[7] == '\r' || rest[7] == '\n') )
			{
				StringBuilder sb = new StringBuilder();					
				
				// Skips the marker and one line-end character, and also the LF of a CRLF.
				p += 8;

				if (size >= 9 && rest[7] == '\r' && rest[8] == '\n')
				{
					p++;
				}
				
				int lineEnd = p;

				while(true)
				{
					if (p >= src.Length)
					{
						break;
					}

					StringBuilder sbLine = new StringBuilder();					
					while (true)
					{
						// lineEnd records where the current line end starts, so after the closing
						// line the position can be moved back to before its line end.
						lineEnd = p;
						if (p >= src.Length)
						{
							break;
						}
						// 改行の処理はいわくつきの部分
						else if (src.Length > p+1 && src[p] == '\r' && src[p+1] == '\n')
						{
							p += 2;
							break;
						}
						else if (src[p] == '\r' || src[p] == '\n')
						{							
							p++;
							break;
						}
						else
						{
							sbLine.Append(src[p++]);
						}
					}

					// A line that is exactly $$xhtml closes the block. Every other line is kept
					// and ends in Environment.NewLine, whatever its original line end was.
					if (sbLine.ToString() == "$$xhtml")
					{
						break;
					}
					else
					{
						sb.AppendLine(sbLine.ToString());
					}
				}

				// Moves back, so the line end after the closing marker is returned by the next
				// call as a Newline token.
				p = lineEnd;
				return new MagToken(EMagTokenType.XhtmlFragment, sb.ToString());
			}

			// Escapes are checked before generic $$ markup, so $$$ gives a Text token "$" instead
			// of markup.
			char specialCharacter = this.checkCharacter(rest, this.specialCharacters);
			char exceptCharacter = this.checkCharacter(rest, this.exceptCharacters);
			
			if (specialCharacter != '\0')
			{
				size = 3;
				token = new MagToken(EMagTokenType.Text, specialCharacter.ToString());
			}
			else if (exceptCharacter != '\0')
			{
				size = 3;
				token = new MagToken(EMagTokenType.NoCookText, exceptCharacter.ToString());
			}
			else if (rest.StartsWith("$$!"))
			{
				size = 3;
				token = new MagToken(EMagTokenType.MarkupEnd);				
			}					
			else if (rest.StartsWith(dollarDollar))
			{
				// The markup name runs from after $$ to the first space, line end, next $$ or end
				// of input, and the spaces after it are consumed. For example, "$$b text" gives
				// MarkupStart "b" with size 4, leaving "text". A lone $$ gives an empty name.
				int i = 2;
				while (true)
				{
					if (i >= rest.Length
						|| rest[i] == '\r'
						|| rest[i] == '\n'
						|| rest.Substring(i).StartsWith(dollarDollar)
						|| IsSpaceCharacter(rest[i]))
					{
						break;
					}

					i++;
				}

				token = new MagToken(EMagTokenType.MarkupStart, rest.Substring(2, i-2));

				while (true)
				{				
					if (i >= rest.Length || !IsSpaceCharacter(rest[i]))
					{
						break;
					}

					i++;
				}

				size = i;
			}
			else if (rest.StartsWith("\r") || rest.StartsWith("\n") )
			{
				size = 1;
				token = new MagToken(EMagTokenType.Newline);
				
				// A CRLF counts as one Newline token two characters long.
				if (rest.Length >= 2 && rest[0] == '\r' && rest[1] == '\n')
				{
					size++;
				}
			}
			else
			{
				// Plain text runs to the next line end or $$; a single $ stays part of the text.
				int i = 0;
								
				while (true)
				{
					if (i >= rest.Length)
					{
						break;
					}
					else if (rest[i] == '\r' || rest[i] == '\n')
					{
						break;
					}
					else if (rest.Substring(i).StartsWith(dollarDollar))
					{
						break;
					}

					i++;
				}

				size = i;
				token = new MagToken(EMagTokenType.Text, rest.Substring(0, size));
			}

			p += size;

			return token;
		}

		public MagTokenizer(string src)
		{
			this.src = src;
		}

		private string src;
		private int p;
	}

	/// <summary>
	/// markup解析の結果、生成されるノードを表すクラス
	/// </summary>
	public class MagNode
	{
		public MagNode(EMagNodeType type, ArrayList children, string nodeValue)
		{
			this.Type = type;
			// Copies the list into an array, so later changes to the ArrayList are not seen; an
			// element that is not a MagNode makes ToArray throw InvalidCastException.
			this.Children = (MagNode[])(children.ToArray(typeof(MagNode)));
			this.Value = nodeValue;
		}

		public MagNode(EMagNodeType type, ArrayList children) : this(type, children, string.Empty)
		{
		}

		public readonly EMagNodeType Type;
		public readonly MagNode[] Children;
		
		public readonly string Value;
	}
}
