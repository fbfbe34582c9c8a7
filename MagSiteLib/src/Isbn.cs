/*
 * Converts a 978-prefixed ISBN-13 to an ISBN-10 by keeping its nine core digits and computing a
 * new modulus-11 check digit. ConvertTo10 wraps this and falls back to the input unchanged.
 */
using System;
using System.Text;

namespace MagSiteLib {
  public static class Isbn {
    public static bool TryConvertTo10 ( string src , out string result )
    {
      result = "";
      StringBuilder digits = new StringBuilder();

      // Surrounding whitespace is trimmed, hyphens are dropped, and any other non-digit rejects
      // the input.
      foreach ( char ch in src.Trim() ) {
        if ( ch >= '0' && ch <= '9' ) {
          digits.Append( ch );
        } else if ( ch != '-' ) {
          return false;
        }
      }

      if ( digits.Length != 13 ) {
        return false;
      }

      if ( !digits.ToString().StartsWith( "978" ) ) {
        return false;
      }

      // 10桁ISBNのチェックデジット
      string withoutCheckDigit = digits.ToString().Substring( 3, 9 );
      int sum = 0;
      int weight = 10;
      foreach ( char ch in withoutCheckDigit ) {
        sum = sum + ( ch - '0' ) * weight--;
      }
      // Weights run from 10 down to 2, so checkDigit ranges from 1 to 11, and the lookup string
      // maps 10 to X and 11 to 0. For example, core 000000000 gives sum 0, checkDigit 11 and a
      // final '0'.
      int checkDigit = 11 - ( sum % 11 );
      result = withoutCheckDigit + "123456789X0".Substring( checkDigit - 1, 1 );
      return true;
    }

    public static string ConvertTo10 ( string src )
    {
      string result;
      // Strings shorter than 13 characters skip the attempt and come back as given.
      if ( src.Length >= 13 && TryConvertTo10( src, out result ) ) {
        return result;
      }
      return src;
    }
  }
}
