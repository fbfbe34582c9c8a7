/*
 * Exercises the content store on a fresh test site: adding items under sections, navigating within
 * a section, moving and removing items, moving old content files into place, round-tripping an
 * item file, digest text, import from the web service, and the draft life cycle of reserving,
 * publishing and replacing. Each test starts from TestSite.Fresh so files and caches from earlier
 * tests don't leak in. Item IDs are built from dates, so the order the tests rely on comes from
 * the year and second chosen.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using MagSiteLib;
using Xunit;

namespace MagSiteLib.Tests
{
	public class ContentTests
	{
		/// <summary>
		/// All IDs fall on the same day and hour; only the year and second vary, so Id(2020, 1) and
		/// Id(2020, 2) are one second apart.
		/// </summary>
		private static ItemID Id(int year, int second)
		{
			return new ItemID(new DateTime(year, 5, 6, 12, 0, second));
		}

		/// <summary>
		/// Reads a category through the shared cache and returns its IDs as a string array for
		/// direct comparison.
		/// </summary>
		private static string[] Cat(string name)
		{
			return CategoryManager.OnlyOneCache.GetCategory(name).GetCategoryItems().Cast<string>().ToArray();
		}

		[Fact]
		public void ItemsAreAddedListedNavigatedRekeyedAndRemoved()
		{
			TestSite.Fresh();
			// a and c are siblings and ab lies under a; the asserts below expect the item in ab to
			// count when navigating a, while the item in c never shows up there.
			FullKeyword a = TestSite.Section("root", "a"), ab = TestSite.Section("root", "a", "b"), c = TestSite.Section("root", "c");
			ItemID i1 = Id(2019, 1), i2 = Id(2020, 1), i3 = Id(2020, 2);
			General.AddItem(i1, "one", EBodyType.PlaneText, "x", a);
			General.AddItem(i2, "two", EBodyType.PlaneText, "x", ab);
			// i3 declares category K in its MagML body; K is filled by hand so that General.Remove
			// can later be seen to take i3 out of it.
			General.AddItem(i3, "three", EBodyType.MagML, "$$category K$$!x", a);
			Category k = CategoryManager.OnlyOneCache.GetCategory("K");
			k.Add(i3.ID);
			k.Update();
			General.AddItem(Id(2020, 3), "other", EBodyType.PlaneText, "x", c);
			Assert.Equal(i3, General.GetLatestItemID(a));
			Assert.Equal(i3, General.GetNextItemIDByKeyword(i2, a));
			Assert.Equal(i1, General.GetPrevItemIDByKeyword(i2, a));
			Assert.Equal(ItemID.NoItem, General.GetNextItemIDByKeyword(i3, a));
			Assert.Equal(ItemID.NoItem, General.GetPrevItemIDByKeyword(i1, a));
			Assert.Equal("two", GeneralContentsHandler.GetItem(i2).Subject);
			// Once i3 moves to c, the listing of a is expected to hold only i1, since i2 sits in
			// ab rather than in a itself.
			General.ReplaceKeywordItem(ContentFileAccessLayer.GetItem(i3), c);
			Assert.Equal(new[] { i1 }, ContentFileAccessLayer.EnumerateContentEntries(a).Select(e => e.ID));
			Assert.Equal("three", ContentFileAccessLayer.GetItem(i3).Subject);
			Assert.Equal(c, ContentFileAccessLayer.GetFullKeywordFromItemId(i3));
			General.Remove(i3);
			Assert.False(ContentFileAccessLayer.IsExist(i3));
			Assert.Empty(new Category("K").GetCategoryItems());
			// A removed ID still yields an item from GeneralContentsHandler, a dummy one, rather
			// than failing.
			Assert.True(GeneralContentsHandler.GetItem(i3).IsDummyItem());
			Assert.Equal(Id(2020, 3), General.GetLatestItemID(c));
		}

		[Fact]
		public void OldContentFilesAreMovedIntoYearFolders()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a");
			ItemID id = Id(2015, 0);
			string name = Path.GetFileName(FileLayout.GetContentFileName(id, a));
			// The file is put in the old content directory under the name the current layout would
			// use, so the item is expected to be missing until SetupCompatibleContDir moves it and
			// readable afterwards.
			File.WriteAllText(Path.Combine(FileLayout.GetOldContentDirectory(), name), "<item xmlns='" + Item.Xmlns + "'><subject>old</subject></item>");
			Assert.False(ContentFileAccessLayer.IsExist(id));
			CompatibleContDir.SetupCompatibleContDir();
			Assert.Equal("old", ContentFileAccessLayer.GetItem(id).Subject);
		}

		[Fact]
		public void ItemFileKeepsEveryStoredPart()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a");
			XmlDocument doc = new XmlDocument();
			// The document holds every stored part, with escaped markup in subject and body and
			// each trackBack list value, so losing any part breaks the final comparison.
			doc.LoadXml("<item xmlns='" + Item.Xmlns + "'><subject>S &amp; T</subject><bodyType>XhtmlFragment</bodyType>"
				+ "<body>&lt;p&gt;b&lt;/p&gt;</body><renderedBody>r</renderedBody>"
				+ "<attachedFile number='2' fileName='p.png' width='20' height='10' disabledInMenu='True'>Pic</attachedFile>"
				+ "<amazonAsin>4000000001</amazonAsin><amazonAsin>B0000002</amazonAsin>"
				+ "<trackBack list='pending'>http://p/</trackBack><trackBack list='waiting'>http://w/</trackBack>"
				+ "<trackBack list='processing'>http://q/</trackBack><trackBack list='alreadySent'>http://s/</trackBack></item>");
			// The first Item is saved from the document; the second copies an item read back from
			// that file under a new ID, so both reading and writing of the format are covered.
			new Item(a, Id(2020, 1), doc, FileLayout.GetContentFileName).Update();
			new Item(Id(2020, 2), new Item(Id(2020, 1), a), FileLayout.GetContentFileName).Update();
			XmlDocument back = new XmlDocument();
			back.Load(FileLayout.GetContentFileName(Id(2020, 2), a));
			Assert.Equal(doc.DocumentElement.OuterXml, back.DocumentElement.OuterXml);
		}

		[Fact]
		public void DigestCutsTextOf255CharactersTo252AndEllipsis()
		{
			TestSite.Fresh();
			Item item = new Item(Id(2020, 1), FullKeyword.RootKeyword);
			item.BodyType = EBodyType.PlaneText;
			// A 254-character plain body is expected back whole, while 255 characters of text are
			// cut to 252 plus three dots, 255 in all; the p tags and the MagML category directive
			// don't count as text.
			item.Body = new string('x', 254);
			Assert.Equal(item.Body, item.GetDigestText());
			item.BodyType = EBodyType.XhtmlFragment;
			item.Body = "<p>" + new string('x', 255) + "</p>";
			Assert.Equal(new string('x', 252) + "...", item.GetDigestText());
			item.BodyType = EBodyType.MagML;
			item.Body = "$$category c$$!" + new string('y', 255);
			Assert.Equal(new string('y', 252) + "...", item.GetDigestText());
		}

		[Fact]
		public void ImportCreatesMissingSectionsShiftsTakenIdAndFilesCategories()
		{
			TestSite.Fresh();
			FullKeyword news = TestSite.Section("root", "news");
			RawSectionDef raw = SectionDefManager.GetSectionDef(news).GetRawSectionDef();
			// Gives news the short keyword n so the import can address it by that name, while x
			// names no section and must be refused with a message.
			raw.ShortKeyword = "n";
			raw.Update();
			ItemID id = Id(2020, 0), shifted = Id(2020, 2);
			// IDs at seconds 0 and 1 are taken, so importing at second 0 is expected to land on
			// second 2, the first free one.
			General.AddItem(id, "taken", EBodyType.PlaneText, "", news);
			General.AddItem(Id(2020, 1), "taken", EBodyType.PlaneText, "", news);
			string xml = "<item xmlns='" + Item.Xmlns + "'><subject>imp</subject><bodyType>MagML</bodyType><body>$$category cat1$$!text</body></item>";
			Assert.Equal("xは短いキーワードではありません。", General.AddItemFromWebService(news, id, "x", xml, 0));
			// The test expects the first level of old/sub/deep replaced by the section of n,
			// giving root/news/sub/deep, with sub and deep created and the access count 5 carried
			// over.
			Assert.Null(General.AddItemFromWebService(new FullKeyword(new[] { "old", "sub", "deep" }), id, "n", xml, 5));
			FullKeyword k = new FullKeyword(new[] { "root", "news", "sub", "deep" });
			Assert.Equal(k, ContentFileAccessLayer.GetFullKeywordFromItemId(shifted));
			Assert.Equal("imp", ContentFileAccessLayer.GetItem(shifted).Subject);
			Assert.Equal(new[] { shifted.ID }, Cat("cat1"));
			Assert.Equal(5, ContentAccessRanking.GetTotalAccess(shifted));
			// Both caches are reset so the new sections are read again; they are expected to carry
			// generated short keywords s1 and s2, parent first.
			ShortKeywordFinder.Reset();
			SectionDefManager.Reset();
			Assert.Equal(k.GetParentKeyword(), ShortKeywordFinder.GetFullKeyword("s1"));
			Assert.Equal(k, ShortKeywordFinder.GetFullKeyword("s2"));
		}

		[Fact]
		public void DraftIsReservedEditedAndPublished()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a");
			// An empty section reports no items until a draft is reserved in it.
			Assert.True(GeneralContentsHandler.IsNoItemKeyword(a));
			ItemID d = DraftManager.ReserveDraftID(a);
			// Draft numbers run across all sections: the reservation in b, made right after the
			// one in a, gets number 1.
			Assert.Equal(ItemID.CreateDraftItemID(1), DraftManager.ReserveDraftID(TestSite.Section("root", "b")));
			Assert.Equal(new[] { d }, DraftManager.GetList(a));
			Assert.False(GeneralContentsHandler.IsNoItemKeyword(a));
			Item draft = GeneralContentsHandler.GetItem(d);
			draft.Subject = "s";
			draft.Body = "$$category c1$$!body";
			draft.Update();
			// The attached file beside the draft lets the test see publishing carry it over to the
			// new ID.
			File.WriteAllText(FileLayout.GetAttachedFileName(d, "f.txt"), "1");
			ItemID n = Id(2020, 1);
			General.AddItemFromUnderConstructionDraftItem(d, n);
			Assert.Equal("s", ContentFileAccessLayer.GetItem(n).Subject);
			Assert.True(File.Exists(FileLayout.GetAttachedFileName(n, "f.txt")));
			Assert.Equal(new[] { n.ID }, Cat("c1"));
			Assert.False(DraftManager.IsExist(d));
			// After publishing, only the draft reserved in b is left.
			Assert.Equal(new[] { ItemID.CreateDraftItemID(1) }, DraftManager.GetList());
		}

		[Fact]
		public void PublishingIsRefusedForTakenIdDraftIdOrPassedDateLimit()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a");
			ItemID d = DraftManager.ReserveDraftID(a), n = Id(2020, 1);
			General.AddItem(n, "n", EBodyType.PlaneText, "", a);
			// Three refusals are checked: the target ID is taken, the target is itself a draft ID,
			// and the date limit in Customize.DateTimeToUse has passed, the last for both
			// publishing and replacing.
			Assert.Throws<IdAlreadyExistException>(() => General.AddItemFromUnderConstructionDraftItem(d, n));
			Assert.Throws<ApplicationException>(() => General.AddItemFromUnderConstructionDraftItem(d, ItemID.CreateDraftItemID(5)));
			DateTime saved = Customize.DateTimeToUse;
			// The limit is set a minute in the past and restored in finally, because it is static
			// and shared with other tests.
			Customize.DateTimeToUse = DateTime.Now.AddMinutes(-1);
			try {
				Assert.Throws<ApplicationException>(() => General.AddItemFromUnderConstructionDraftItem(d, Id(2020, 2)));
				Assert.Throws<ApplicationException>(() => General.ReplaceItemWithDuplicatedDraftItem(d, n));
			} finally {
				Customize.DateTimeToUse = saved;
			}
			// Each refusal must leave everything as it was: the draft stays, nothing appears at
			// the new ID and the live item keeps its subject.
			Assert.True(DraftManager.IsExist(d));
			Assert.False(ContentFileAccessLayer.IsExist(Id(2020, 2)));
			Assert.Equal("n", ContentFileAccessLayer.GetItem(n).Subject);
		}

		[Fact]
		public void ReplacingWithDuplicatedDraftAppliesCategoryDifferencesBothWays()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a");
			ItemID n = Id(2020, 1);
			// The live item is in B and C and the edited draft declares A and B, so replacing
			// should add it to A, keep it in B and take it out of C.
			General.AddItem(n, "old", EBodyType.MagML, "$$category B$$!$$category C$$!x", a);
			foreach (string name in new[] { "B", "C" }) {
				Category cat = CategoryManager.OnlyOneCache.GetCategory(name);
				cat.Add(n.ID);
				cat.Update();
			}
			File.WriteAllText(FileLayout.GetAttachedFileName(n, "f.txt"), "1");
			ItemID d = DraftManager.ReserveDraftID(a);
			DraftManager.AddDumplicatedDraftItem(ContentFileAccessLayer.GetItem(n), d);
			// Duplicating the live item into the draft is expected to copy its attached files too.
			Assert.True(File.Exists(FileLayout.GetAttachedFileName(d, "f.txt")));
			Item draft = DraftManager.GetItem(d);
			Assert.Equal("old", draft.Subject);
			draft.Subject = "new";
			draft.Body = "$$category A$$!$$category B$$!x";
			draft.Update();
			General.ReplaceItemWithDuplicatedDraftItem(d, n);
			Assert.Equal("new", ContentFileAccessLayer.GetItem(n).Subject);
			Assert.Equal(new[] { n.ID }, Cat("A"));
			Assert.Equal(new[] { n.ID }, Cat("B"));
			Assert.Empty(Cat("C"));
			Assert.False(DraftManager.IsExist(d));
		}

		[Fact]
		public void DraftTimeStampRefusesOtherIdsAndHouseKeepDropsOnlyOrphanBackups()
		{
			TestSite.Fresh();
			FullKeyword a = TestSite.Section("root", "a");
			ItemID d = DraftManager.ReserveDraftID(a);
			// Only a reserved draft has a time stamp; a normal ID and an unreserved draft ID both
			// throw.
			Assert.Throws<InvalidOperationException>(() => DraftManager.GetItemTimeStamp(Id(2020, 1)));
			Assert.Throws<InvalidOperationException>(() => DraftManager.GetItemTimeStamp(ItemID.CreateDraftItemID(3)));
			DraftManager.GetItem(d).Update();
			// The .bak beside the draft file must survive HouseKeep while the draft exists and be
			// gone once the draft is removed.
			string file = FileLayout.GetContentFileName(d, a), bak = Path.ChangeExtension(file, ".bak");
			Assert.Equal(File.GetLastWriteTime(file), DraftManager.GetItemTimeStamp(d));
			DraftManager.HouseKeep();
			Assert.True(File.Exists(bak));
			DraftManager.Remove(d);
			DraftManager.HouseKeep();
			Assert.False(File.Exists(bak));
			Assert.True(DraftManager.GetItem(d).IsDummyItem());
		}
	}
}
