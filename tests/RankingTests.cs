/*
 * Checks access counting from count to file and back. Counts land in in-memory rankings,
 * DelayedUpdater saves them in the background or on Flash, and after a Reset they are read back
 * from the files. Other tests cover the file format and order, keyword rankings, daily cleaning of
 * old files, suspending the save thread, and mailing the root administrator when a save fails.
 * Each suspend is undone in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MagSiteLib;
using Xunit;

namespace MagSiteLib.Tests
{
	public class RankingTests
	{
		[Fact]
		public void CountedAccessReachesRankingFilesAndIsReadBackAfterReset()
		{
			TestSite.Fresh();
			FullKeyword kw = TestSite.Section("root", "a");
			DateTime now = DateTime.Now;
			ItemID id = new ItemID(now.AddHours(-1));
			General.AddItem(id, "s", EBodyType.PlaneText, "b", kw);
			ContentAccessRanking.AppendAccessedDate(id, now);
			ContentAccessRanking.AppendAccessedDate(id, now);
			// Flash saves at once instead of waiting for the background thread.
			DelayedUpdater.Flash();
			Assert.True(File.Exists(FileLayout.GetContentAccessRankingFileName(kw, now.Date)));

			ContentAccessRanking.Reset();
			Assert.Equal(2, ContentAccessRanking.GetTotalAccess(id));
			Assert.Equal(2, ContentAccessRanking.GetAccessRanking(kw, now.Date).GetCount(id));
			// The root ranking dated two days later still holds the count, while the one three
			// days on holds none.
			Assert.Equal(2, ContentAccessRanking.GetAccessRanking(FullKeyword.RootKeyword, now.Date.AddDays(2)).GetCount(id));
			Assert.Equal(0, ContentAccessRanking.GetAccessRanking(kw, now.Date.AddDays(3)).GetCount(id));

			// After the article is removed, a reload drops its count.
			General.Remove(id);
			ContentAccessRanking.Reset();
			Assert.Equal(0, ContentAccessRanking.GetAccessRanking(kw, now.Date).GetCount(id));
		}

		[Fact]
		public void ItemOlderThanAYearCountsTotalOnlyAndOldListSeedsTheTotal()
		{
			TestSite.Fresh();
			FullKeyword kw = TestSite.Section("root", "a");
			DateTime now = DateTime.Now;
			ItemID oldId = new ItemID(now.AddYears(-2));
			ItemID listed = new ItemID(now.AddYears(-3));
			General.AddItem(oldId, "s", EBodyType.PlaneText, "b", kw);
			General.AddItem(listed, "s", EBodyType.PlaneText, "b", kw);
			// The old total list gives an ID line and then its count line, which seeds the
			// three-year-old article with 41.
			File.WriteAllText(FileLayout.GetOldTotalConterListFileName(), listed.ID + "\r\n41\r\n");

			ContentAccessRanking.AppendAccessedDate(oldId, now);
			ContentAccessRanking.AppendAccessedDate(listed, now);
			DelayedUpdater.Flash();
			Assert.Equal(1, ContentAccessRanking.GetTotalAccess(oldId));
			// 41 from the list plus one access makes 42, which is also written to the article's
			// counter file.
			Assert.Equal(42, ContentAccessRanking.GetTotalAccess(listed));
			Assert.Equal("42", File.ReadAllText(FileLayout.GetTotalCounterFileName(listed)));
			// Articles older than a year add to their total only, never to the day's ranking.
			Assert.Equal(0, ContentAccessRanking.GetAccessRanking(kw, now.Date).ListCount);
		}

		[Fact]
		public void AccessRankingKeepsAscendingOrderAndRoundTripsThroughItsFile()
		{
			string dir = TestSite.Fresh();
			string path = Path.Combine(dir, "r.acc");
			AccessRanking ar = new AccessRanking(path, s => s);
			ar.CountUp("a", 2);
			ar.CountUp("b", 2);
			ar.CountUp("c", 5);
			ar.CountUp("a");
			// Counts end at a 3, b 2 and c 5, so the top two are c then a, and asking for nine
			// returns all three.
			Assert.Equal(new[] { "c", "a" }, ar.GetTopList(2).Select(p => (string)p.Target));
			Assert.Equal(3, ar.GetTopList(9).Length);
			DelayedUpdater.Flash();
			// Target and count alternate by line, lowest count first.
			Assert.Equal(new[] { "b", "2", "a", "3", "c", "5" }, File.ReadAllLines(path));

			// Targets read from the file pass through the new parser, so a comes back as a!.
			AccessRanking back = new AccessRanking(path, s => s + "!");
			Assert.Equal(3, back.GetCount("a!"));
			Assert.Equal("c!", back.GetTopList(1)[0].Target);
			back.RemoveTarget("c!");
			back.Clear();
			DelayedUpdater.Flash();
			// The cleared ranking's file is gone after the save, and the .bak keeps its last six
			// lines.
			Assert.False(File.Exists(path));
			Assert.Equal(6, File.ReadAllLines(Path.ChangeExtension(path, ".bak")).Length);

			// Another request counts up while GetCount reads the same ranking.
			for (int i = 0; i < 10000; i++) {
				back.Add(new PointTargetPair(1, "t" + i));
			}
			bool done = false;
			Thread counter = new Thread(() => { for (int i = 0; !Volatile.Read(ref done); i++) { back.CountUp("n" + i); Thread.Sleep(1); } });
			counter.Start();
			try {
				for (int i = 0; i < 200; i++) {
					// An absent target must read 0 every time while the other thread changes the
					// list.
					Assert.Equal(0, back.GetCount("none"));
				}
			} finally {
				Volatile.Write(ref done, true);
				counter.Join();
			}
		}

		[Fact]
		public void KeywordTopListSkipsKeywordsWithChildren()
		{
			string dir = TestSite.Fresh();
			TestSite.Section("root", "a", "x");
			TestSite.Section("root", "b");
			AccessRanking ar = new AccessRanking(Path.Combine(dir, "k.acc"), s => new FullKeyword(s));
			// root_a has the top count but also a child x, so it is skipped.
			ar.CountUp(new FullKeyword(new[] { "root", "a" }), 9);
			ar.CountUp(new FullKeyword(new[] { "root", "b" }), 2);
			ar.CountUp(new FullKeyword(new[] { "root", "a", "x" }), 1);
			Assert.Equal(new[] { "root_b", "root_a_x" }, ar.GetTopListForKeywordRanking(5).Select(p => p.Target.ToString()));
		}

		[Fact]
		public void CleaningBacksUpRankingsThreeDaysOldOnceADay()
		{
			TestSite.Fresh();
			// The first file below is named exactly three days before this time, which is the
			// cleaning boundary.
			DateTime now = new DateTime(2030, 5, 10, 12, 0, 0);
			string dir = Path.GetDirectoryName(FileLayout.GetContentAccessRankingWildCard());
			string kwdir = Path.GetDirectoryName(FileLayout.GetKeywordAccessRankingWildCard());
			string old = Path.Combine(dir, "20300507120000_root.acc");
			// One second younger than that boundary, so it stays.
			string young = Path.Combine(dir, "20300507120001_root.acc");
			string oldBak = Path.Combine(kwdir, "20300501000000_root.bak");
			string total = Path.Combine(dir, "total_root.acc");
			string later = Path.Combine(dir, "20300508000000_root.acc");
			foreach (string f in new[] { old, young, oldBak, total }) {
				File.WriteAllText(f, "");
			}
			// Holding the thread leaves cleaning to the calls below, and Reset to MinValue makes
			// the first of them due.
			DelayedUpdater.SuspendThread();
			try {
				DelayedUpdater.Reset(DateTime.MinValue);
				DelayedUpdater.Cleaning(now);
				Assert.True(File.Exists(Path.ChangeExtension(old, ".bak")));
				Assert.False(File.Exists(old));
				Assert.True(File.Exists(young));
				Assert.True(File.Exists(total));
				Assert.False(File.Exists(oldBak));

				File.WriteAllText(later, "");
				// Twenty-three hours on, cleaning is not due again, so this file stays although it
				// is already past the boundary.
				DelayedUpdater.Cleaning(now.AddHours(23));
				Assert.True(File.Exists(later));
				// A full day after the last run, cleaning is due again and the file, now more than
				// three days old, is moved away.
				DelayedUpdater.Cleaning(now.AddDays(1));
				Assert.False(File.Exists(later));
			} finally {
				DelayedUpdater.Reset(DateTime.Now);
				DelayedUpdater.ResumeThread();
			}
		}

		[Fact]
		public void SuspendedThreadSavesNothingUntilResumed()
		{
			string dir = TestSite.Fresh();
			string path = Path.Combine(dir, "t.acc");
			AccessRanking ar = new AccessRanking(path, s => s);
			DelayedUpdater.SuspendThread();
			try {
				ar.CountUp("x");
				Thread.Sleep(2500);
				Assert.False(File.Exists(path));
			} finally {
				DelayedUpdater.ResumeThread();
			}
			for (int i = 0; i < 50 && !File.Exists(path); i++) {
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(path));

			// A count the thread has taken up but not yet saved survives a suspend and resume.
			DelayedUpdater.SuspendThread();
			Thread.Sleep(1200);
			ar.CountUp("x");
			DelayedUpdater.ResumeThread();
			Thread.Sleep(200);
			DelayedUpdater.SuspendThread();
			DelayedUpdater.ResumeThread();
			DelayedUpdater.Flash();
			Assert.Equal(new[] { "x", "2" }, File.ReadAllLines(path));

			// A suspend that waits for the type lock while the thread holds the semaphore and waits
			// for that lock too: a Flash holds the type lock, stuck on the ranking held here.
			Thread suspender;
			lock (ar) {
				ar.CountUp("x");
				new Thread(DelayedUpdater.Flash).Start();
				Thread.Sleep(100);
				// A background thread, so a hang here cannot keep the test process alive.
				suspender = new Thread(DelayedUpdater.SuspendThread) { IsBackground = true };
				suspender.Start();
				Thread.Sleep(1500);
			}
			// The suspend must finish once the lock on the ranking is released.
			Assert.True(suspender.Join(5000));
			DelayedUpdater.ResumeThread();
		}

		[Fact]
		public void FailedBackgroundSaveIsMailedToTheRootAdministrator()
		{
			string dir = TestSite.Fresh();
			RawSectionDef root = SectionDefManager.GetSectionDef(FullKeyword.RootKeyword).GetRawSectionDef();
			// Failure reports go to the root section's administrator through this mail server.
			root.AdminstratorMailAddress = "admin@example.com";
			root.SmtpServerHostName = "127.0.0.1";
			string sub = Path.Combine(dir, "sub");
			Directory.CreateDirectory(sub);
			AccessRanking ar = new AccessRanking(Path.Combine(sub, "r.acc"), s => s);
			// The folder is gone before the first save, so the background save fails.
			Directory.Delete(sub);
			TcpListener listener;
			Task<string> session = SiteUtilityTests.SmtpReceiver(out listener);
			try {
				ar.CountUp("x");
				Assert.True(session.Wait(10000));
			} finally {
				listener.Stop();
				Directory.CreateDirectory(sub);
				DelayedUpdater.Flash();
			}
			Assert.Contains("RCPT TO:<admin@example.com>", session.Result);
			Assert.Contains("MAIL FROM:<admin@example.com>", session.Result);

			// With no mail server listening, the report fails too and the thread goes on saving.
			string gone = Directory.CreateDirectory(Path.Combine(dir, "gone")).FullName;
			AccessRanking second = new AccessRanking(Path.Combine(gone, "s.acc"), s => s);
			Directory.Delete(gone);
			second.CountUp("y");
			// Both the save and its report fail while the folder is missing.
			Thread.Sleep(2500);
			Directory.CreateDirectory(gone);
			// A new count made after the folder returns must still reach the file.
			second.CountUp("y");
			for (int i = 0; i < 50 && !File.Exists(second.FullPath); i++) {
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(second.FullPath));
		}
	}
}
