using System;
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
			Assert.Equal(3, encoded.Split('_').Length);
			Assert.Equal(keyword, new FullKeyword(encoded));
			Assert.True(new FullKeyword("").IsNoKeyword());
		}
	}
}
