/*
 * Counts hits per target in rankings stored as text files and leaves the file writes to one
 * background thread. CountUp re-sorts a ranking in memory and queues it through AddRequest with a
 * due time one second ahead. Each second the thread moves queued requests into the working table,
 * saves rankings that are past due and, at most once a day, renames dated ranking files older than
 * three days to .bak and deletes old backups. Callers pause and resume the thread through a
 * semaphore, and the thread mails its failures to the administrator.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Threading;
using System.IO;

namespace MagSiteLib {
	public class PointTargetPair : IComparable {
		public long Count;
		public readonly object Target;
		public bool IsNonTaregt() {
			return Count < 0;
		}
		public PointTargetPair(long count, object target) {
			Count = count;
			Target = target;
		}
		public int CompareTo(object obj) {
			long l = Count - ((PointTargetPair)obj).Count;
			if (l < 0) {
				return -1;
			} else if (l == 0) {
				return 0;
			} else {
				return 1;
			}
		}
	}

	public class DelayedUpdater {
		private const string myDateTimeFormatString = "yyyyMMddHHmmss";
		private const int lastReportedExceptionLimit = 3600;

		private static DateTime lastCleaningAt = DateTime.MinValue;
		private static Hashtable wishTable = new Hashtable();
		private static Hashtable wishQueueTable = new Hashtable();

		private static readonly Thread houseKeeperThread;
		/// <summary>
		/// The loop runs a pass only while it holds this one-slot semaphore; stopTimer keeps the
		/// semaphore taken, so the loop blocks until startTimer releases it.
		/// </summary>
		private static readonly Semaphore houseKeeperLocker = new Semaphore(1, 1);

		/// <summary>
		/// Starts true because the thread starts with the semaphore free; checking it keeps
		/// repeated stop or start calls from taking the semaphore twice or releasing it past one.
		/// </summary>
		private static bool isTimerActive = true;
		private static string lastReportedExceptionString = "";
		private static int lastReportedExceptionCount = 0;

		private static void initializeWishTable() {
			lock (typeof(DelayedUpdater)) {
				wishTable = new Hashtable();
			}
		}

		private static void startTimer() {
			lock (houseKeeperLocker) {
				lock (typeof(DelayedUpdater)) {
					if (isTimerActive) {
						return;
					}
					isTimerActive = true;
					houseKeeperLocker.Release();
				}
			}
		}

		/// <summary>
		/// Waits for the semaphore outside the type lock, which a pass already holding the
		/// semaphore needs before it can end; locking houseKeeperLocker keeps startTimer out until
		/// the wait is over.
		/// </summary>
		private static void stopTimer() {
			lock (houseKeeperLocker) {
				lock (typeof(DelayedUpdater)) {
					if (!isTimerActive) {
						return;
					}
					isTimerActive = false;
				}
				houseKeeperLocker.WaitOne();
			}
		}

		public static void Reset(DateTime date) {
			lastCleaningAt = date;
		}

		public static void SuspendThread() {
			stopTimer();
		}
		public static void ResumeThread() {
			// Entries already moved into the working table but not yet saved stay there, so the
			// next pass or Flash saves them, as it does the requests still in the queue table.
			startTimer();
		}

		public static void SetTestingMode() {
			stopTimer();
			initializeWishTable();
		}

		public static bool MayStartsWithDateTime(string filename) {
			if (filename.Length < myDateTimeFormatString.Length) {
				return false;
			}
			for (int i = 0; i < myDateTimeFormatString.Length; i++) {
				if (filename[i] < '0' || filename[i] > '9') {
					return false;
				}
			}
			return true;
		}

		private static void cleanSub(string wildcardPath, DateTime now, bool makeBak) {
			// Only files stamped at or before now minus three days qualify; with now at noon, a
			// file stamped at noon three days earlier does.
			DateTime limit = now.AddDays(-3);
			string[] filenames;
			try {
				filenames = Directory.GetFiles(Path.GetDirectoryName(wildcardPath), Path.GetFileName(wildcardPath));
			} catch (IOException) {
				return;
			}
			foreach (string filename in filenames) {
				string name = Path.GetFileNameWithoutExtension(filename);
				if (MayStartsWithDateTime(name)) {
					string dayCandidate = name.Substring(0, myDateTimeFormatString.Length);
					try {
						DateTime day = DateTime.ParseExact(dayCandidate, myDateTimeFormatString, null);
						if (DateTime.Compare(day, limit) <= 0) {
							try {
								if (makeBak) {
									string bakName = Path.ChangeExtension(filename, ".bak");
									File.Delete(bakName);
									File.Move(filename, bakName);
								} else {
									File.Delete(filename);
								}
							} catch (IOException) {
							}
						}
					} catch (FormatException) {
					}
				}
			}
		}
		public static void Cleaning(DateTime now) {
			// Returns unless a full day has passed since lastCleaningAt; the initial
			// DateTime.MinValue lets the first call through.
			if (DateTime.Compare(now.AddDays(-1), lastCleaningAt) < 0) {
				return;
			}
			lock (typeof(DelayedUpdater)) {
				// Old backups are deleted before old rankings are renamed to .bak; in the other
				// order the backups just made would pass the same date test and be deleted in the
				// same pass.
				cleanSub(Path.ChangeExtension(FileLayout.GetKeywordAccessRankingWildCard(), ".bak"), now, false);
				cleanSub(Path.ChangeExtension(FileLayout.GetContentAccessRankingWildCard(), ".bak"), now, false);
				cleanSub(FileLayout.GetKeywordAccessRankingWildCard(), now, true);
				cleanSub(FileLayout.GetContentAccessRankingWildCard(), now, true);
			}
			lastCleaningAt = now;
		}

		private static void flash(bool forceAll) {
			lock (typeof(DelayedUpdater)) {
				DateTime now = DateTime.Now;
				// Keys are copied first because removing Hashtable entries while enumerating its
				// keys invalidates the enumerator.
				AccessRanking[] accessRankings = new AccessRanking[wishTable.Keys.Count];
				wishTable.Keys.CopyTo(accessRankings, 0);
				foreach (AccessRanking ar in accessRankings) {
					if (forceAll || DateTime.Compare(now, (DateTime)wishTable[ar]) > 0) {
						ar.DelayedUpdate();
						wishTable.Remove(ar);
					}
				}
			}
		}

		private static void queueTransfer() {
			lock (typeof(DelayedUpdater)) {
				// AddRequest locks only this table, so it never waits on the type lock held while
				// rankings are saved; a newer request for a ranking overwrites the older due time.
				lock (wishQueueTable) {
					foreach (AccessRanking ar in wishQueueTable.Keys) {
						wishTable[ar] = wishQueueTable[ar];
					}
					wishQueueTable.Clear();
				}
			}
		}

		/// <summary>
		/// An exception text is mailed once and then only counted while it repeats. It is mailed
		/// again, with a line saying it recurred, once the count exceeds
		/// lastReportedExceptionLimit. At one pass per second, failures 1 to 3601 after a mail
		/// raise the count to 3601, and the 3602nd mails again and resets the count to zero. A
		/// different text is mailed at once.
		/// </summary>
		private static void timerHandler(object dummy) {
			lock (typeof(DelayedUpdater)) {
				if (!isTimerActive) {
					return;
				}

				try {
					queueTransfer();
					flash(false);
					Cleaning(DateTime.Now);
				} catch (Exception ex) {
					if ((lastReportedExceptionString != ex.ToString())
					|| (lastReportedExceptionCount > lastReportedExceptionLimit)) {
						SectionDef sectionDef = SectionDefManager.GetSectionDef(FullKeyword.RootKeyword);
						StringBuilder sb = new StringBuilder();
						sb.Append(sectionDef.Title);
						sb.Append("の遅延書き込みスレッドで例外が発生しました。\r\n");
						if ((lastReportedExceptionString == ex.ToString())
						|| (lastReportedExceptionCount > lastReportedExceptionLimit)) {
							sb.Append("同じ例外が" + lastReportedExceptionLimit.ToString() + "回繰り返されました。\r\n");
						}
						sb.Append("繰り返し、同じ例外が発生する場合は問題を除去する必要があります。\r\n\r\n");
						sb.Append("例外情報:\r\n");
						sb.Append(ex.ToString());
						MailSender.Send(
							sectionDef.AdminstratorMailAddress,
							sectionDef.AdminstratorMailAddress,
							sectionDef.Title + " 例外情報",
							sb.ToString(),
							sectionDef.SmtpServerHostName,
							new string[0]);
						lastReportedExceptionString = ex.ToString();
						lastReportedExceptionCount = 0;
					} else if (lastReportedExceptionString == ex.ToString()) {
						lastReportedExceptionCount++;
					}
				}
			}
		}

		private static void internalCallBack() {
			while (true) {
				Thread.Sleep(new TimeSpan(0, 0, 1));
				// The semaphore is released in finally, so a pass that throws still lets stopTimer
				// acquire it.
				houseKeeperLocker.WaitOne();
				try {
					timerHandler(null);
				} catch (Exception) {
					// Only a failure report that could not be made (the mail server unreachable,
					// say) gets here; it is tried again on the next failing pass, and the thread,
					// which would otherwise end the process, goes on.
				} finally {
					houseKeeperLocker.Release();
				}
			}
		}
		public static void AddRequest(AccessRanking target) {
			lock (wishQueueTable) {
				wishQueueTable[target] = DateTime.Now.AddSeconds(1);
			}
		}
		/// <summary>
		/// Saves every pending ranking at once, whatever its due time, and records now as the
		/// cleaning time, which postpones the daily cleaning by a day.
		/// </summary>
		public static void Flash() {
			queueTransfer();
			flash(true);
			Reset(DateTime.Now);
		}

		static DelayedUpdater() {
			houseKeeperThread = new Thread(new ThreadStart(internalCallBack));
			houseKeeperThread.IsBackground = true;
			houseKeeperThread.Start();
		}
	}

	/// <summary>
	/// Keeps its pairs in ascending Count order and stores them as two lines per target: its
	/// ToString text, then its count.
	/// </summary>
	public class AccessRanking {
		public string FullPath {
			get {
				return fullpath;
			}
		}
		public int ListCount {
			get {
				return list.Count;
			}
		}
		/// <summary>
		/// Reads from the end of the ascending list, so the highest count comes first: with counts
		/// 1, 3, 5 and numberOfTops 2 it returns 5 then 3, and fewer pairs when the list is
		/// shorter.
		/// </summary>
		public PointTargetPair[] GetTopList(int numberOfTops) {
			lock (this){
				ArrayList alist = new ArrayList();
				for (int i = 0; i < numberOfTops; i++) {
					int j = list.Count - i - 1;
					if (j < 0) {
						break;
					}
					alist.Add(list[j]);
				}
				return (PointTargetPair[])alist.ToArray(typeof(PointTargetPair));
			}
		}

		private FromString fromString;

		/// <summary>
		/// Casts every Target to FullKeyword; non-terminal keywords are skipped without using up a
		/// slot.
		/// </summary>
		public PointTargetPair[] GetTopListForKeywordRanking(int numberOfTops) {
			lock (this) {
				ArrayList alist = new ArrayList();
				for (int i = list.Count - 1; 0 <= i && alist.Count < numberOfTops; --i) {
					FullKeyword kwd = (FullKeyword)((PointTargetPair)list[i]).Target;
					if (General.IsTerminalKeyword(kwd)) {
						alist.Add(list[i]);
					}
				}
				return (PointTargetPair[])alist.ToArray(typeof(PointTargetPair));
			}
		}
		public long GetCount(object target) {
			lock (this) {
				foreach (PointTargetPair pair in list) {
					if (pair.Target.ToString() == target.ToString()) {
						return pair.Count;
					}
				}
				return 0;
			}
		}
		public void Add(PointTargetPair pair) {
			lock (this) {
				list.Add(pair);
			}
		}
		/// <summary>
		/// Targets match by ToString text. The matching pair is raised by one and bubbled to its
		/// sorted place, with ties left in their order: counts 2, 2, 5 with the first raised become
		/// 2, 3, 5. An unknown target is appended at 0, and the recursive call raises it to 1.
		/// </summary>
		private void countUp(object countUpTarget) {
			for (int i = 0; i < list.Count; i++) {
				object target = ((PointTargetPair)list[i]).Target;
				if (target.ToString() == countUpTarget.ToString()) {
					((PointTargetPair)list[i]).Count += 1;
					int j = i;
					while (j - 1 >= 0
					&& ((PointTargetPair)list[j]).Count < ((PointTargetPair)list[j - 1]).Count) {
						object temp = list[j];
						list[j] = list[j - 1];
						list[j - 1] = temp;
						j--;
					}
					while (j + 1 < list.Count
					&& ((PointTargetPair)list[j]).Count > ((PointTargetPair)list[j + 1]).Count) {
						object temp = list[j];
						list[j] = list[j + 1];
						list[j + 1] = temp;
						j++;
					}
					return;
				}
			}
			list.Add(new PointTargetPair(0, countUpTarget));
			countUp(countUpTarget);
		}
		private void updateRequest() {
			DelayedUpdater.AddRequest(this);
		}
		/// <summary>
		/// The save is queued after the lock is released; an increase of zero or less changes
		/// nothing but still queues a save.
		/// </summary>
		public void CountUp(object countUpTarget, int increase = 1) {
			lock (this) {
				for (int i = 0; i < increase; i++) {
					countUp(countUpTarget);
				}
			}
			updateRequest();
		}
		public void DelayedUpdate() {
			lock (this) {
				save();
			}
		}
		private void load() {
			list = new ArrayList();
			try {
				using (StreamReader sr = File.OpenText(fullpath)) {
					while (true) {
						string targetString = sr.ReadLine();
						string countString = sr.ReadLine();
						// Stops at the first missing line, so a trailing target without a count is
						// ignored; a non-numeric count makes long.Parse throw out of the
						// constructor.
						if (targetString == null || countString == null) {
							break;
						}
						// Pairs keep file order, which is sorted because save writes the list in
						// order.
						Add(new PointTargetPair(long.Parse(countString), fromString(targetString)));
					}
				}
			} catch (FileNotFoundException) {
			}
		}
		private void save() {
			string bakpath = Path.ChangeExtension(fullpath, ".bak");
			// An empty ranking writes no file: the old file becomes .bak, so the next load starts
			// empty.
			if (list.Count == 0) {
				if (File.Exists(fullpath)) {
					File.Delete(bakpath);
					File.Move(fullpath, bakpath);
				}
				return;
			}
			string tmppath = Path.ChangeExtension(fullpath, ".$$$");
			using (StreamWriter sw = File.CreateText(tmppath)) {
				foreach (PointTargetPair pair in list) {
					sw.WriteLine(pair.Target.ToString());
					sw.WriteLine(pair.Count.ToString());
				}
			}
			if (File.Exists(fullpath)) {
				File.Delete(bakpath);
				File.Move(fullpath, bakpath);
			}
			File.Move(tmppath, fullpath);
		}
		public void Clear() {
			lock (this) {
				list.Clear();
			}
			updateRequest();
		}
		public void RemoveTarget(object target) {
			bool found = false;
			lock (this) {
				for (int i = 0; i < list.Count; i++) {
					if (((PointTargetPair)list[i]).Target.ToString() == target.ToString()) {
						list.RemoveAt(i);
						found = true;
						break;
					}
				}
			}
			if (found) {
				updateRequest();
			}
		}
		public AccessRanking(string filename, FromString fromString) {
			this.fromString = fromString;
			fullpath = Path.GetFullPath(filename);
			load();
		}
		private string fullpath;
		private ArrayList list;
	}
}
