/*
 * A path in the keyword hierarchy. Every section keyword starts with the root element; the empty
 * path stands for "no keyword". EncodedKeyword joins the elements, each escaped by
 * KeywordFileNameEncoder, with '_' so that it can name files and split back unambiguously.
 */
using System;
using System.Linq;

namespace MagSiteLib
{
	public class FullKeyword : IComparable
	{
		private const char separator = '_';

		public static readonly FullKeyword NoKeyword = new FullKeyword(new string[0]);
		public static readonly FullKeyword RootKeyword = new FullKeyword(new string[] { "root" });

		public readonly string[] Keywords;

		public FullKeyword(string[] keywords)
		{
			this.Keywords = (string[])keywords.Clone();
		}

		/// <summary>
		/// EncodedKeywordから復元します。
		/// </summary>
		public FullKeyword(string encodedKeyword)
		{
			this.Keywords = encodedKeyword.Length == 0 ? new string[0]
				: encodedKeyword.Split(separator).Select(c => KeywordFileNameEncoder.Decode(c)).ToArray();
		}

		public string EncodedKeyword
		{
			get { return string.Join(separator.ToString(), Keywords.Select(c => KeywordFileNameEncoder.Encode(c))); }
		}

		public bool IsNoKeyword()
		{
			return Keywords.Length == 0;
		}

		public bool IsRootKeyword()
		{
			return this == RootKeyword;
		}

		public FullKeyword GetParentKeyword()
		{
			return new FullKeyword(Keywords.Take(Keywords.Length - 1).ToArray());
		}

		/// <summary>
		/// keywordがこのキーワードより下の階層にあるかを調べます。
		/// </summary>
		public bool IsSubKeyword(FullKeyword keyword)
		{
			return keyword.Keywords.Length > Keywords.Length && Keywords.SequenceEqual(keyword.Keywords.Take(Keywords.Length));
		}

		public int CompareTo(object obj)
		{
			return string.CompareOrdinal(EncodedKeyword, ((FullKeyword)obj).EncodedKeyword);
		}

		public override bool Equals(object obj)
		{
			FullKeyword other = obj as FullKeyword;
			return other != null && Keywords.SequenceEqual(other.Keywords);
		}

		public override int GetHashCode()
		{
			return EncodedKeyword.GetHashCode();
		}

		public static bool operator ==(FullKeyword a, FullKeyword b)
		{
			return object.ReferenceEquals(a, null) ? object.ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(FullKeyword a, FullKeyword b)
		{
			return !(a == b);
		}

		public override string ToString()
		{
			return EncodedKeyword;
		}
	}
}
