/*
 * Checks how product details from the shop are fetched, cached, signed and written. The tests
 * cover rows in product tables, the one-hour cache kept per associate, the signed request URL,
 * article subjects, the side product list and the book lists. PeruShop answers the lookups, and
 * countingShop wraps it in a new cache that counts fetches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using MagSiteLib;
using NestedHtmlWriter;
using PeruShopStandIn;
using Xunit;

namespace MagSiteLib.Tests
{
	public class ShopTests
	{
		private static int calls;

		private static void countingShop()
		{
			calls = 0;
			WriteLib.peruAsinItemCache = new PeruAsinItemCache((c, t) => { calls++; return PeruShop.GetDocument(c, t); });
		}

		/// <summary>
		/// Arguments pair a product code with an associate ID, and the using blocks close the table
		/// and the div before the text is parsed.
		/// </summary>
		private static XmlElement productRows(params string[] asinAndAssociate)
		{
			StringWriter sw = new StringWriter();
			using (NhDiv div = new NhDiv(sw, null)) {
				using (NhTable table = div.CreateTable()) {
					for (int i = 0; i < asinAndAssociate.Length; i += 2) {
						WriteLib.WritePeruAsinInformation(table, asinAndAssociate[i], asinAndAssociate[i + 1]);
					}
				}
			}
			return Pages.Fragment(sw.ToString());
		}

		[Fact]
		public void ProductRowsShowTheShopsDetailsOrderLinkOrTheError()
		{
			WriteLib.peruAsinItemCache = new PeruAsinItemCache(PeruShop.GetDocument);
			// The associate "*" gives an order link with no associate part.
			XmlElement w = productRows("4000000011", "tag-22", "B000000022", "*", "9999999999", "tag-22");
			Assert.Equal(new[] { "はじめての庭づくり", "四季の歌", "Amazon.co.jpよりの情報の取得に失敗しました (9999999999)" }, Pages.Texts(w, "//h:h2"));
			Assert.Contains("9999999999 is not a valid value for ItemId.", Pages.Texts(w, "//h:p"));
			Assert.Equal("山田 太郎", Pages.Texts(w, "//h:table[@class='peruList']/h:tr[h:td='p:Author']/h:td[2]")[0]);
			Assert.Equal(new[] { "http://www.amazon.co.jp/exec/obidos/ASIN/4000000011/tag-22", "http://www.amazon.co.jp/exec/obidos/ASIN/B000000022" },
				Pages.Texts(w, "//h:span[@class='peruOrder']/h:a/@href"));
			Assert.Contains("Books", PeruSearchUtil.GetPeruSearchIndexes().Split('\n').Select(s => s.Trim()));

			// A shop that throws still yields output that carries the exception's message.
			WriteLib.peruAsinItemCache = new PeruAsinItemCache((c, t) => { throw new InvalidOperationException("shop down"); });
			Assert.Contains("shop down", productRows("4000000011", "t").InnerText);
		}

		[Fact]
		public void CacheKeepsAnswersAnHourPerAssociateButNeverErrors()
		{
			countingShop();
			PeruAsinItemCache cache = WriteLib.peruAsinItemCache;
			DateTime t0 = new DateTime(2020, 1, 1, 10, 0, 0);
			PeruAsinItem first = cache.GetAsinItem("4000000011", t0, "x");
			// Fifty-nine minutes on, the same associate gets the same object without a new fetch.
			Assert.Same(first, cache.GetAsinItem("4000000011", t0.AddMinutes(59), "x"));
			Assert.Equal(1, calls);
			// Another associate has its own entry and costs a second fetch.
			Assert.NotSame(first, cache.GetAsinItem("4000000011", t0, "y"));
			// At exactly one hour the entry expires: a third fetch, stamped with the request time.
			PeruAsinItem later = cache.GetAsinItem("4000000011", t0.AddHours(1), "x");
			Assert.Equal(t0.AddHours(1), later.RecievedDateTime);
			Assert.Same(later, cache.GetAsinItem("4000000011", t0.AddHours(1), "x"));
			Assert.Equal(3, calls);
			for (int i = 0; i < 2; i++) {
				// Errors are not kept, so each of the two requests fetches again: 3 + 2 = 5 calls.
				PeruAsinItem error = cache.GetAsinItem("0", t0, "x");
				Assert.True(error.IsError);
				Assert.Equal("0 is not a valid value for ItemId.", error.ErrorMessage);
			}
			Assert.Equal(5, calls);
			Assert.False(cache.IsItemInCache("0", "x"));
		}

		[Fact]
		public void SignedRequestSignsTheOrdinallySortedPercentEncodedQuery()
		{
			Type t = typeof(WriteLib).Assembly.GetType("AmazonProductAdvtApi.SignedRequestHelper");
			object helper = Activator.CreateInstance(t, "KEY", "se cret", "ECS.amazonaws.JP");
			var parameters = new Dictionary<string, string> { { "Keywords", "a b*~日" }, { "AssociateTag", "t" }, { "Operation", "ItemSearch" } };
			string url = (string)t.GetMethod("Sign").Invoke(helper, new object[] { parameters });
			// Ordinal order puts AWSAccessKeyId before AssociateTag, since uppercase W sorts
			// before lowercase s. A space becomes %20, * becomes %2A, ~ stays, the kanji becomes
			// its UTF-8 bytes, the timestamp's colons become %3A, and the host is lower-cased.
			Match m = Regex.Match(url, @"^http://ecs\.amazonaws\.jp/onca/xml\?(AWSAccessKeyId=KEY&AssociateTag=t&Keywords=a%20b%2A~%E6%97%A5"
				+ @"&Operation=ItemSearch&Timestamp=\d{4}-\d\d-\d\dT\d\d%3A\d\d%3A\d\dZ)&Signature=([A-Za-z0-9%]+)$");
			Assert.True(m.Success, url);
			// The signature is HMAC-SHA256 with the secret over GET, host, path and query on
			// separate lines, Base64-encoded and then percent-encoded in the URL.
			byte[] hash = new HMACSHA256(Encoding.UTF8.GetBytes("se cret")).ComputeHash(Encoding.UTF8.GetBytes("GET\necs.amazonaws.jp\n/onca/xml\n" + m.Groups[1].Value));
			Assert.Equal(Convert.ToBase64String(hash), Uri.UnescapeDataString(m.Groups[2].Value));
		}

		[Fact]
		public void SubjectGetsTheRepresentedProductsTitleAuthorAndPublisher()
		{
			TestSite.Fresh();
			WriteLib.peruAsinItemCache = new PeruAsinItemCache(PeruShop.GetDocument);
			FullKeyword a = TestSite.Section("root", "a");
			string[] bodies = { "$$amazonRepresentAsin 4000000011$$!", "x $$amazonRepresentAsin B000000022$$!", "$$amazonRepresentAsin 9999999999$$!" };
			// The second product adds two parts, and the failing code adds nothing to the subject.
			string[] subjects = { "S, はじめての庭づくり, 山田 太郎, サンプル書房", "S, 四季の歌, サンプルレコード", "S" };
			for (int i = 0; i < bodies.Length; i++) {
				ItemID id = new ItemID(Pages.Day.AddMinutes(i));
				General.AddItem(id, "S", EBodyType.MagML, bodies[i], a);
				Assert.Equal(subjects[i], GeneralContentsHandler.GetItem(id).SubjectFull);
			}
		}

		[Fact]
		public void SideListShowsArticleAndNoticeProductsOnceAndRetriesErrors()
		{
			Pages.Site();
			// A new cache, so counting starts at zero with nothing cached from Site.
			countingShop();
			for (int run = 1; run <= 2; run++) {
				XmlElement r = Pages.Run("SidePeruListHandler", "id=" + Pages.Mag.ID);
				// Codes from Mag and from section a's common notice appear once each, with
				// 4000000011 found in both, and the failing code has no purchase link.
				Assert.Equal(new[] { "http://www.amazon.co.jp/dp/4000000011?tag=tag-22", "", "http://www.amazon.co.jp/dp/B000000022?tag=tag-22" },
					r.SelectNodes("it:shortPeruList/it:item", Pages.Nm).Cast<XmlNode>().Select(n => Pages.Texts(n, "it:peruPurchaseLink").FirstOrDefault() ?? ""));
				Assert.Equal("Amazon.co.jpよりの情報の取得に失敗しました (9999999999)", Pages.Texts(r, "it:shortPeruList/it:item/it:error/it:title")[0]);
				// The first run fetches all three codes, and the second fetches only the failing
				// one again.
				Assert.Equal(2 + run, calls);
			}
		}

		[Fact]
		public void BookListsShowProductsNewestFirstWhenTheSectionHasAnAssociate()
		{
			Pages.Site();
			FullKeyword a = new FullKeyword("root_a");
			DateTime now = DateTime.Now;
			new BookInfo("B000000022", "").Save(a, now.AddSeconds(1));
			new BookInfo("4000000011", "old").Save(a, now.AddYears(-1));
			new BookInfo("4000000011", "").Save(TestSite.Section("root", "d"), now);
			// Newest first: the book saved a second ahead, then Site's book, then last year's.
			// Notes follow in brackets, and d's book is left out.
			Assert.Equal(new[] { "四季の歌", "はじめての庭づくり (good)", "はじめての庭づくり (old)" },
				Pages.Texts(Pages.Run("RecentyBooksListHandler", "s=sa"), "it:body/h:ul/h:li"));
			XmlElement r = Pages.Run("GetPeruListMainHandler", "s=sa");
			Assert.Equal(now.Year + "年度の入手一覧", Pages.Texts(r, "it:title")[0]);
			// Links back to the previous year's list.
			Assert.Equal("GetList.modf?s=sa&year=" + (now.Year - 1), Pages.Texts(r, "it:body/h:p/h:a/@href")[0]);
			Assert.Equal(new[] { "http://www.amazon.co.jp/dp/B000000022?tag=tag-22", "http://www.amazon.co.jp/dp/4000000011?tag=tag-22" },
				Pages.Texts(r, "it:body/h:ul/h:li/h:a/@href"));
			Assert.Equal(new[] { "はじめての庭づくり (old)" }, Pages.Texts(Pages.Run("GetPeruListMainHandler", "s=sa&year=" + (now.Year - 1)), "it:body/h:ul/h:li"));
			// A year that is not a number falls back to the current year.
			Assert.Equal(now.Year + "年度の入手一覧", Pages.Texts(Pages.Run("GetPeruListMainHandler", "s=sa&year=abc"), "it:title")[0]);
			// d has no associate ID, so its book list writes nothing.
			Assert.Empty(Pages.Run("RecentyBooksListHandler", "kw=root_d").ChildNodes);

			// A product the shop doesn't know is listed by its ASIN.
			new BookInfo("9999999999", "x").Save(new FullKeyword("root_a_b"), now);
			Assert.Equal(new[] { "9999999999 (x)" }, Pages.Texts(Pages.Run("RecentyBooksListHandler", "kw=root_a_b"), "it:body/h:ul/h:li"));
			Assert.Equal(new[] { "9999999999 (x)" }, Pages.Texts(Pages.Run("GetPeruListMainHandler", "kw=root_a_b"), "it:body/h:ul/h:li"));
		}
	}
}
