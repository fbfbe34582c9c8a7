/*
 * The id of an article: its date and time as 14 digits, yyyyMMddHHmmss. The year tells the kind:
 * 0001 drafts, 0002 articles about a keyword, 0003 common notices, later years ordinary articles.
 * NoItem has an empty id.
 */
using System;
using System.Globalization;

namespace MagSiteLib
{
	/// <summary>
	/// IDs compare by ordinal string order, which for 14-digit IDs is also time order.
	/// </summary>
	public class ItemID : IComparable
	{
		private const string format = "yyyyMMddHHmmss";
		private const int draftYear = 1;
		private const int aboutKeywordYear = 2;
		private const int commonNoticeYear = 3;

		/// <summary>
		/// An empty ID: IsValidIDFormat returns false for it and GetDateTime throws.
		/// </summary>
		public static readonly ItemID NoItem = new ItemID(string.Empty);

		public readonly string ID;

		public ItemID(string id)
		{
			this.ID = id;
		}

		/// <summary>
		/// The invariant culture keeps Gregorian digits whatever the thread's culture is.
		/// </summary>
		public ItemID(DateTime dateTime) : this(dateTime.ToString(format, CultureInfo.InvariantCulture))
		{
		}

		/// <summary>
		/// ドラフト用のIDを作ります。postfixが異なれば異なるIDになります。
		/// </summary>
		public static ItemID CreateDraftItemID(int postfix)
		{
			// Example: postfix 5 gives "00010101000005"; a negative postfix throws
			// ArgumentOutOfRangeException, and 31536000 (one year of seconds) gives
			// "00020101000000", which counts as an about-keyword ID.
			return new ItemID(new DateTime(draftYear, 1, 1).AddSeconds(postfix));
		}

		public static bool IsValidIDFormat(string id)
		{
			DateTime dateTime;
			// Returns false for an empty string, a wrong length or an impossible date such as
			// month 13.
			return DateTime.TryParseExact(id, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
		}

		public DateTime GetDateTime()
		{
			// Throws FormatException for an ID that IsValidIDFormat rejects.
			return DateTime.ParseExact(ID, format, CultureInfo.InvariantCulture);
		}

		public DateTime GetDateOnly()
		{
			return GetDateTime().Date;
		}

		public bool IsNoItem()
		{
			return ID.Length == 0;
		}

		public bool IsDraftItemID()
		{
			return isYear(draftYear);
		}

		public bool IsAboutKeywordItemID()
		{
			return isYear(aboutKeywordYear);
		}

		public bool IsCommonNoticeItemID()
		{
			return isYear(commonNoticeYear);
		}

		public bool IsNormalItemID()
		{
			// Year 4 or later.
			return IsValidIDFormat(ID) && GetDateTime().Year > commonNoticeYear;
		}

		private bool isYear(int year)
		{
			return IsValidIDFormat(ID) && GetDateTime().Year == year;
		}

		public int CompareTo(object obj)
		{
			// Casting throws InvalidCastException for an argument that is not an ItemID; a null
			// argument throws NullReferenceException.
			return string.CompareOrdinal(ID, ((ItemID)obj).ID);
		}

		public override bool Equals(object obj)
		{
			ItemID other = obj as ItemID;
			return other != null && ID == other.ID;
		}

		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		public static bool operator ==(ItemID a, ItemID b)
		{
			return object.ReferenceEquals(a, null) ? object.ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(ItemID a, ItemID b)
		{
			return !(a == b);
		}

		public override string ToString()
		{
			return ID;
		}
	}
}
