using System;
using System.IO;
using MagSiteLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagSiteLib.Tests
{
	/// <summary>
	/// Points FileLayout at a fresh temporary data folder and drops the library's caches, as a
	/// site starting on an empty data folder.
	/// </summary>
	public static class TestSite
	{
		public static string Fresh()
		{
			string dir = Path.Combine(Path.GetTempPath(), "magsite-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			FileLayout.SetDataDirectory(dir);
			ShortKeywordFinder.Reset();
			SectionDefManager.Reset();
			ContentFileAccessLayer.ClearCache();
			ContentAccessRanking.Reset();
			TrackBackRecordManager.Reset();
			AuthMasterFile.Reset();
			BitmapText.Reset();
			CategoryManager.OnlyOneCache = new CategoryManager();
			return dir;
		}

		/// <summary>Adds a section definition for keyword (and its missing parents).</summary>
		public static FullKeyword Section(params string[] keywords)
		{
			for (int i = 1; i <= keywords.Length; i++) {
				string[] part = new string[i];
				Array.Copy(keywords, part, i);
				FullKeyword k = new FullKeyword(part);
				if (!SectionDefManager.IsSectionDef(k)) {
					SectionDefManager.AddKeyword(k).Update();
				}
			}
			return new FullKeyword(keywords);
		}
	}
}
