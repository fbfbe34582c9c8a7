/*
 * Escapes characters reserved in file names, plus % and _, as % followed by the character's
 * two-digit hex code. Decode reverses this by reading each %XX back into one character.
 */
using System;
using System.Globalization;
using System.Text; // StringBuilderクラスを使用するのに必要

namespace MagSiteLib {
  public class KeywordFileNameEncoder {

    // エンコード対象の文字のリスト
    const string reserved = "<>:\"/\\|?*%_";

    // 文字列のエンコード
    public static string Encode ( string s )
    {
      StringBuilder ret = new StringBuilder();
      foreach ( char c in s ) {
        if ( reserved.IndexOf( c ) >= 0 ) {
          ret.Append( '%' );
          // X2 gives uppercase hex, so '/' becomes %2F and '%' itself becomes %25, which lets
          // Decode round-trip the result.
          ret.Append( $"{ (int) c:X2}" );
        } else {
          ret.Append( c );
        }
      }
      return ret.ToString();
    }

    // 文字列のデコード
    // C#ではa%46とした場合、%に続く数値が%2FのUnicode文字コード、すなわち2Fであると解釈するらしくて正しくデコードできないので自前デコードする
    public static string Decode ( string s )
    {
      StringBuilder ret = new StringBuilder();
      int i = 0;
      while ( i < s.Length ) {
        if ( s[ i ] == '%' ) {
          // Each % must be followed by two hex digits; a short or non-hex sequence makes Substring
          // or Parse throw.
          int ch = Int32.Parse( s.Substring( i + 1 , 2 ) ,
                                    NumberStyles.HexNumber );
          ret.Append( (char) ch );
          i += 3;
        } else {
          ret.Append( s[ i ] );
          i++;
        }
      }
      return ret.ToString();
    }

  }
}
