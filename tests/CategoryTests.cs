/*
 * Checks that a category's item list survives saving and reloading through a new Category, that
 * removals are written back, that clearing the shared cache empties it, and that saving while
 * another thread keeps adding loses no additions.
 */
using System.Linq;
using System.Threading;
using MagSiteLib;
using Xunit;

namespace MagSiteLib.Tests
{
	public class CategoryTests
	{
		[Fact]
		public void CategoryListIsSavedReloadedRewrittenAndCleared()
		{
			TestSite.Fresh();
			Category c = CategoryManager.OnlyOneCache.GetCategory("本/x");
			Assert.Same(c, CategoryManager.OnlyOneCache.GetCategory("本/x"));
			c.Add("1");
			c.Add("2");
			c.Add("3");
			c.Update();
			Category again = new Category("本/x");
			Assert.Equal(new[] { "1", "2", "3" }, again.GetCategoryItems().Cast<string>());
			again.Remove("2");
			again.Update();
			Assert.Equal(new[] { "1", "3" }, new Category("本/x").GetCategoryItems().Cast<string>());
			CategoryManager.OnlyOneCache.Clear();
			Assert.Empty(CategoryManager.OnlyOneCache.GetCategory("本/x").GetCategoryItems());

			// Another request adds to the shared category while it is being saved.
			Category shared = CategoryManager.OnlyOneCache.GetCategory("y");
			for (int i = 0; i < 10000; i++) {
				shared.Add(i.ToString());
			}
			bool done = false;
			int added = 10000;
			// The adder counts its own additions so the saved total can be compared with them, and
			// done is read volatilely so the loop sees the stop flag.
			Thread adder = new Thread(() => { while (!Volatile.Read(ref done)) { shared.Add("n"); added++; Thread.Sleep(1); } });
			adder.Start();
			for (int i = 0; i < 5; i++) {
				shared.Update();
			}
			Volatile.Write(ref done, true);
			adder.Join();
			shared.Update();
			Assert.Equal(added, new Category("y").GetCategoryItems().Count);
		}
	}
}
