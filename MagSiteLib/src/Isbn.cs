using System;
using System.Text;

namespace MagSiteLib {
  public static class Isbn {
    public static bool TryConvertTo10 ( string src , out string result )
    {
      result = "";
      StringBuilder sb1 = new StringBuilder();

      foreach ( char ch in src.Trim() ) {
        if ( ch >= '0' && ch <= '9' ) {
          sb1.Append( ch );
        } else if ( ch != '-' ) {
          return false;
        }
      }

      if ( sb1.Length != 13 ) {
        return false;
      }

      if ( !sb1.ToString().StartsWith( "978" ) ) {
        return false;
      }

      // 10桁ISBNのチェックデジット
      string s2 = sb1.ToString().Substring( 3, 9 );
      int w = 0;
      int q = 10;
      foreach ( char ch in s2 ) {
        w = w + ( ch - '0' ) * q--;
      }
      int x2 = 11 - ( w % 11 );
      result = s2 + "123456789X0".Substring( x2 - 1, 1 );
      return true;
    }

    public static string ConvertTo10 ( string src )
    {
      string result;
      if ( src.Length >= 13 && TryConvertTo10( src, out result ) ) {
        return result;
      }
      return src;
    }
  }
}
