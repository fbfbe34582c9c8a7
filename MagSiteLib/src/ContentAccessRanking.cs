/*
 * Counts article accesses into rankings per keyword, one AccessRanking per day plus a total, and
 * keeps a separate total counter file per item. A static table maps each keyword to a
 * ContentAccessRankingByKeyword, which creates its day rankings lazily. The table is filled on
 * first use by scanning the ranking files. Static methods lock on the ContentAccessRanking type,
 * and Reset drops the table so that the next call rescans.
 */
using System;
using System.IO;
using System.Collections;

namespace MagSiteLib
{
	public class ContentAccessRankingByKeyword
	{
		private FullKeyword keyword;
		private AccessRanking totalAccessRanking;

		/// <summary>
		/// Each AccessRanking gets this as its FromString delegate, which turns stored strings back
		/// into item IDs.
		/// </summary>
		private object fromString(string s)
		{
			return new ItemID(s);
		}

		public AccessRanking GetTotalAccessRanking()
		{
			return totalAccessRanking;
		}

		/// <summary>
		/// The day's ranking is created on first request, backed by the file named for this keyword
		/// and day. The key is the exact DateTime, so a value with a time part gets its own entry.
		/// </summary>
		public AccessRanking GetAccessRanking(DateTime day)
		{
			lock(this) {
				if (rankingTable[day] == null) {
					rankingTable[day] = new AccessRanking(FileLayout.GetContentAccessRankingFileName(keyword,day),new FromString(fromString));
				}
				return (AccessRanking)rankingTable[day];
			}
		}

		public void AppendAccessedDate(ItemID id, DateTime day)
		{
			lock(this) {
				if (rankingTable[day]== null) {
					rankingTable[day] = new AccessRanking(FileLayout.GetContentAccessRankingFileName(keyword,day),new FromString(fromString));
				}
				((AccessRanking)rankingTable[day]).CountUp(id,1);
				ContentAccessRanking.CountUpTotalAccess(id,1);
			}
		}

		public void RemoveItem(ItemID id)
		{
			lock(this) {
				foreach(AccessRanking ar in rankingTable.Values) {
					ar.RemoveTarget(id);
				}
				totalAccessRanking.RemoveTarget(id);
			}
		}

		private Hashtable rankingTable = new Hashtable();

		public ContentAccessRankingByKeyword(FullKeyword keyword)
		{
			this.keyword = keyword;
			totalAccessRanking = new AccessRanking(FileLayout.GetContentAccessTotalRankingFileName(keyword),new FromString(fromString));
		}
	}

	public class ContentAccessRanking
	{
		private static Hashtable rankingsByKeyword = null;

		public static void Reset()
		{
			lock (typeof(ContentAccessRanking)) {
				DelayedUpdater.Flash();
				rankingsByKeyword = null;
			}
		}
				
		/// <summary>
		/// Builds the table from ranking file names. A name starting with total_ loads that
		/// keyword's total ranking. Any other name must start with a yyyyMMddHHmmss stamp, then one
		/// separator character, then the keyword; names whose stamp does not parse are skipped.
		/// </summary>
		private static void initialize()
		{
			// The table is assigned before the scan, so the getRankings calls below find it and do not
			// start initialize again.
			rankingsByKeyword = new Hashtable();

			string wildcard = FileLayout.GetContentAccessRankingWildCard();
			string[] files = Directory.GetFiles(Path.GetDirectoryName(wildcard),Path.GetFileName(wildcard));
			foreach(string file in files) {
				string bodyName = Path.GetFileNameWithoutExtension(file);
				if (bodyName.StartsWith("total_")) {
					FullKeyword keyword = new FullKeyword(bodyName.Substring(6));
					getRankings(keyword).GetTotalAccessRanking();
				}
				else {
					string datestring = bodyName.Substring(0,"YYYYMMDDHHmmss".Length);
					try {
						
						DateTime day = DateTime.ParseExact(datestring,"yyyyMMddHHmmss",null);
						FullKeyword keyword = new FullKeyword(bodyName.Substring("YYYYMMDDHHmmss".Length+1));
						getRankings(keyword).GetAccessRanking(day);
					}
					catch (FormatException) {
					}
				}
			}

		}

		private static ContentAccessRankingByKeyword getRankings(FullKeyword keyword)
		{
			if (rankingsByKeyword == null) {
				initialize();
			}
			if (rankingsByKeyword[keyword] == null) {
				rankingsByKeyword[keyword] = new ContentAccessRankingByKeyword(keyword);
			}
			return (ContentAccessRankingByKeyword)rankingsByKeyword[keyword];
		}

		public static AccessRanking GetAccessRanking(FullKeyword keyword,DateTime day)
		{
			lock(typeof(ContentAccessRanking)) {
				return getRankings(keyword).GetAccessRanking(day);
			}
		}


		/// <summary>
		/// Reads the item's own counter file when it exists. Otherwise it scans an older list file
		/// of alternating lines, an ID line followed by its count line, and returns the count for
		/// the first matching ID. A missing list file, end of file, a missing count line or an
		/// unparsable number all give 0.
		/// </summary>
		private static long getTotalAccessRanking(ItemID itemID)
		{
			string simpleCounterFileName = FileLayout.GetTotalCounterFileName(itemID);
			if (!File.Exists(simpleCounterFileName)) {
				if (!File.Exists(FileLayout.GetOldTotalConterListFileName())) {
					return 0;
				}
				string lineID;
				using (StreamReader sr = File.OpenText(FileLayout.GetOldTotalConterListFileName())) {
					while(true) {
						lineID = sr.ReadLine();
						if (lineID == null) {
							return 0;
						}
						string lineValue = sr.ReadLine();
						if (lineValue == null) {
							return 0;
						}
						if (lineID == itemID.ID) {
							long val = 0;
							long.TryParse(lineValue,out val);
							return val;
						}
					}
				}
			}
			else {
				long v = 0;
				long.TryParse(File.ReadAllText(simpleCounterFileName),out v);
				return v;
			}
		}

		public static long GetTotalAccess(ItemID itemID)
		{
			lock(typeof(ContentAccessRanking)) {
				try {
					return getTotalAccessRanking(itemID);
				}
				catch(IOException) {
					return 0;
				}
			}
		}

		/// <summary>
		/// The current count may still come from the old list file, and the sum goes to the
		/// per-item file. For example, an item listed with 41 and no counter file gets a file
		/// holding 42. On an I/O error the increase is lost.
		/// </summary>
		public static void CountUpTotalAccess(ItemID itemID,long increase = 1)
		{
			lock(typeof(ContentAccessRanking)) {
				try {
					long newTotal = getTotalAccessRanking(itemID)+increase;
					string fileName = FileLayout.GetTotalCounterFileName(itemID);
					File.WriteAllText(fileName,newTotal.ToString());
				}
				catch(IOException) {
				}
			}
		}

		/// <summary>
		/// isRecent is true when the item's date is on or after optimizeLimit, and only then are
		/// day rankings counted; countTotal adds to the per-item total either way. Day rankings are
		/// keyed by midnight of day. The loop counts the item under every keyword prefix down to
		/// the empty one, so keywords a, b give the prefixes (a, b), (a) and ().
		/// </summary>
		private static void appendAccessedDateOneDay(ItemID id,DateTime day,DateTime optimizeLimit,bool countTotal,int increase)
		{
			bool isRecent = id.GetDateTime() >= optimizeLimit;
			if ((!isRecent)&&(!countTotal))
				return;

			lock(typeof(ContentAccessRanking)) {
				if (countTotal) {
					CountUpTotalAccess(id,increase);
				}
				DateTime dt = new DateTime(day.Year,day.Month,day.Day);
				if (rankingsByKeyword == null) {
					initialize();
				}

				FullKeyword keyword = ContentFileAccessLayer.GetFullKeywordFromItemId(id);
				int n = keyword.Keywords.Length;
				do {
					string[] partKeywordArray = new string[n];
					for(int i=0;i<n;i++) {
						partKeywordArray[i] = keyword.Keywords[i];
					}
					FullKeyword partKeyword = new FullKeyword(partKeywordArray);
					
					if (isRecent) {
						getRankings(partKeyword).GetAccessRanking(dt).CountUp(id,increase);
					}
					--n;
				} 
				while(n >= 0);
			}
		}

		public static void AppendAccessedDate(ItemID id,DateTime day,int increase = 1 )
		{
			if (id.IsNoItem()) {	// access history not record in "No Content Page".
				return;
			}
			// Items dated before this get only their total counted, with no entries in any day
			// ranking.
			DateTime OneYearAgo = DateTime.Now.AddYears(-1);

			lock(typeof(ContentAccessRanking)) {
				// if countTotal parameter is false, miss count when
				// day day's 11:59:59.999 and day+1 0:0:0.000966
				// I said 966usec want avoid it.
				appendAccessedDateOneDay(id,day,OneYearAgo,true,increase);
				// The same access also goes into the next two days' rankings, so the ranking for a
				// day D holds accesses from D-2 through D. Only the first call counts the total,
				// so the total rises once per access.
				appendAccessedDateOneDay(id,day.AddDays(1),OneYearAgo,false,increase);
				appendAccessedDateOneDay(id,day.AddDays(2),OneYearAgo,false,increase);
			}
		}

		public static void RemoveItem(ItemID id)
		{
			lock(typeof(ContentAccessRanking)) {
				if (rankingsByKeyword == null) {
					initialize();
				}
				foreach(ContentAccessRankingByKeyword car in rankingsByKeyword.Values) {
					car.RemoveItem(id);
				}
			}
		}
	}
}
