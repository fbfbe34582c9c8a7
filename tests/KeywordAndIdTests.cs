/*
 * Checks the keyword and article ID rules that sections and pages rely on: how FullKeyword encodes
 * its parts and reads them back, how ItemID values divide into drafts, about-keyword articles,
 * common notices and normal articles, and how registered keywords form a tree. The last two tests
 * change section settings and short keywords. They then reset the managers' caches, so the values
 * must come back from storage.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using MagSiteLib;
using Xunit;

namespace MagSiteLib.Tests
{
	public class KeywordAndIdTests
	{
		[Fact]
		public void EncodedKeywordRoundTripsEscapedCharacters()
		{
			FullKeyword keyword = new FullKeyword(new[] { "root", "a_b", "c%d/e" });
			string encoded = keyword.EncodedKeyword;
			// The underscore inside "a_b" is escaped, so only the two separators split the
			// encoding into three pieces.
			Assert.Equal(3, encoded.Split('_').Length);
			Assert.Equal(keyword, new FullKeyword(encoded));
			Assert.True(new FullKeyword("").IsNoKeyword());
		}

		[Fact]
		public void ItemIdKindFollowsTheYearAndIdsOrderByTime()
		{
			ItemID d0 = ItemID.CreateDraftItemID(0), n = new ItemID(new DateTime(2020, 1, 2, 3, 4, 5));
			Assert.True(d0.IsDraftItemID() && !d0.IsNormalItemID() && d0 != ItemID.CreateDraftItemID(1));
			// The year in the yyyyMMddHHmmss string decides the kind: year 2 marks an
			// about-keyword article, year 3 a common notice.
			Assert.True(new ItemID("00020101000000").IsAboutKeywordItemID());
			Assert.True(new ItemID("00030101000000").IsCommonNoticeItemID());
			Assert.True(n.IsNormalItemID() && !n.IsDraftItemID() && !n.IsCommonNoticeItemID());
			Assert.False(ItemID.NoItem.IsDraftItemID() || ItemID.NoItem.IsNormalItemID());
			Assert.True(n.CompareTo(new ItemID("20191231235959")) > 0 && d0.CompareTo(n) < 0);
		}

		[Fact]
		public void KeywordHierarchyListsChildrenDescendantsAndTerminals()
		{
			TestSite.Fresh();
			FullKeyword root = FullKeyword.RootKeyword, a = TestSite.Section("root", "a"), ab = TestSite.Section("root", "a", "b");
			TestSite.Section("root", "c");
			Assert.True(General.IsKeyword(FullKeyword.NoKeyword) && General.IsKeyword(ab));
			Assert.False(General.IsKeyword(new FullKeyword(new[] { "root", "x" })));
			// Only direct children are listed here: root_a_b shows up in the full descendant list
			// below, and root itself in neither. Enumeration order is not fixed, so the results
			// are sorted before comparing.
			Assert.Equal(new[] { "root_a", "root_c" }, General.EnumerateOneLevelSubKeywordList(root).Select(k => k.EncodedKeyword).OrderBy(s => s));
			Assert.Equal(new[] { "root_a", "root_c" }, MagSiteLibUtil.GetOneLevelSubKeywordList(root).Select(k => k.EncodedKeyword).OrderBy(s => s));
			Assert.Equal(new[] { "root_a", "root_a_b", "root_c" }, General.EnumrateSubKeywordList(root).Select(k => k.EncodedKeyword).OrderBy(s => s));
			Assert.Contains(ab, MagSiteLibUtil.GetKeywordList());
			Assert.False(General.IsTerminalKeyword(a));
			Assert.True(General.IsTerminalKeyword(ab));
			Assert.Throws<ApplicationException>(() => SectionDefManager.AddKeyword(a));
			Assert.Throws<ApplicationException>(() => SectionDefManager.GetSectionDef(new FullKeyword(new[] { "root", "x" })));
		}

		[Fact]
		public void SectionSettingsSurviveRestartAndChildrenInheritUnsetOnes()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a");
			RawSectionDef raw = SectionDefManager.GetSectionDef(a).GetRawSectionDef();
			// ArrayList fields are left out of the field-by-field comparison, and the ID list is
			// checked item by item below instead.
			FieldInfo[] fields = typeof(RawSectionDef).GetFields().Where(f => f.FieldType != typeof(ArrayList)).ToArray();
			foreach (FieldInfo f in fields.Where(f => f.FieldType == typeof(string))) {
				// Each string field gets a value built from its name, Title becoming "vTitle", so
				// inherited values are easy to recognise in the child.
				f.SetValue(raw, "v" + f.Name);
			}
			raw.HeadTextType = raw.FootTextType = EBodyType.MagML;
			raw.HideHyosi = true;
			raw.GeneralAuthrizationIDs.Add("u1");
			raw.GeneralAuthrizationIDs.Add("u2");
			raw.Update();
			// Resetting both caches makes the reads below come from what Update stored.
			ShortKeywordFinder.Reset();
			SectionDefManager.Reset();
			RawSectionDef back = SectionDefManager.GetSectionDef(a).GetRawSectionDef();
			foreach (FieldInfo f in fields) {
				Assert.Equal(f.GetValue(raw), f.GetValue(back));
			}
			Assert.Equal(new[] { "u1", "u2" }, back.GeneralAuthrizationIDs.Cast<string>());
			Assert.Equal(a, ShortKeywordFinder.GetFullKeyword("vShortKeyword"));
			SectionDef b = SectionDefManager.GetSectionDef(TestSite.Section("root", "a", "b"));
			// b inherits a's title, head text type, gamer tag and maps key but not its short
			// keyword, and the root keeps its default style sheet.
			Assert.Equal(new object[] { "vTitle", EBodyType.MagML, "vGamerTag", "vGoogleMapsKey", "" },
				new object[] { b.Title, b.HeadTextType, b.GamerTag, b.GoogleMapsKey, b.ShortKeyword });
			Assert.Equal("default.css", SectionDefManager.GetSectionDef(FullKeyword.RootKeyword).StyleSheetURI);
		}

		[Fact]
		public void ShortKeywordReplaceMovesRefusesTakenAndEmptyRemoves()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a"), b = TestSite.Section("root", "b");
			Assert.True(ShortKeywordFinder.Replace("s1", a));
			Assert.Equal("s2", ShortKeywordFinder.GetNewShortKeyword());
			Assert.True(ShortKeywordFinder.Replace("x", a));
			Assert.False(ShortKeywordFinder.IsShortKeyword("s1"));
			// x already belongs to a, so b is refused and the mapping stays as it was.
			Assert.False(ShortKeywordFinder.Replace("x", b));
			Assert.Equal(a, ShortKeywordFinder.GetFullKeyword("x"));
			Assert.True(ShortKeywordFinder.Replace("", a));
			// With x removed, the lookup falls back to the root keyword.
			Assert.Equal(FullKeyword.RootKeyword, ShortKeywordFinder.GetFullKeyword("x"));
		}
	}
}
