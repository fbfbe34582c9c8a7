using System.Linq;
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
		}
	}
}
