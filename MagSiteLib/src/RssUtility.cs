using System;

namespace MagSiteLib {
  // RSS文字列を取り扱うのユーティリティメソッド
  public class RssUtility {

    public static string FormatRssDate( DateTime datetime )
    {
      // UTCで表示する
      // w3c format(ISO Format)
      // yyyy-MM-ddTHH:mm:ssZ
      // ssにはミリ秒を含めない
      return datetime.ToUniversalTime().ToString( "yyyy-MM-dd'T'HH:mm:ss'Z'" );
    }
  }
}
