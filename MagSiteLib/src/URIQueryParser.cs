/*
 * Reads item ID, page number, width, keyword, fn and ret values from a query-style
 * NameValueCollection. Absent values map to defaults: ItemID.NoItem, 0, the root keyword or an
 * empty string.
 */
using System;
using System.Collections.Specialized;
using AWebProcedureFramework;

namespace MagSiteLib {
  //  IDを、URLから保管して取得するクラス
  //  以下のスタイルに対応するメソッドを備えています
  //  /ms_modaango_foobar/dev.aspx?id=modaango_foobar-0001&w=800
  //
  //  URLクエリの内容を処理する
  public class URIQueryParser {
    //  GetIDメソッド用のパラメータのキー
    private const string id = "id"; // 記事のID
    private const string n = "n"; // 続き番号のn(1, 2, 3...)
    private const string s = "s"; // キーワードの最後の要素（短い名前）が入る
    private const string kw = "kw"; // keywordが入る
    private const string w = "w";// 幅（pxまたは%）
    private const string fn = "fn";
    private const string ret = "ret";

    // 'id'の値に「modaango_foobar-0001」のように、キーワードと通し番号のハイフンが付くデータを代入する。
    public static ItemID ParseID ( NameValueCollection request )
    {
      // An empty id counts as absent, so ?id= yields NoItem rather than an ItemID built from an
      // empty string.
      if ( request[ id ] == null || request[ id ].Length == 0 )
        return ItemID.NoItem;
      return new ItemID( request[ id ] );
    }

    // kw.aspxで指定した場合はIDが取れない。
    // そのような場合はキーワードからIDを特定して返す。
    public static ItemID ParseIDIncludingAboutKeywordID ( NameValueCollection request )
    {
      ItemID id = ParseID( request );
      // Without an id, the keyword's about ID is looked up; the keyword falls back to the root
      // keyword when neither kw nor s is given.
      return id.IsNoItem() ? ContentFileAccessLayer.GetAboutKeywordID( ParseKeyword( request ) ) : id;
    }

    // 指定した名前のパラメータから整数を取得する
    private static int parseInteger ( NameValueCollection request , String name )
    {
      // Missing or empty values give 0; non-numeric text makes Int32.Parse throw a
      // FormatException.
      if ( request[ name ] != null && request[ name ].Length > 0 )
        return Int32.Parse( request[ name ] );
      return 0;
    }

    // nを返す
    public static int ParseNumber ( NameValueCollection request )
    {
      return parseInteger( request , n );
    }

    // imagenのw（幅）を返す
    public static int ParseWidth ( NameValueCollection request )
    {
      return parseInteger( request , w );
    }

    // kw（キーワード）もしくはs（キーワードの最後の要素（短い名前判定用））を返す。
    // 指定されていない場合はruledef.aspxのためのキーワード（ルートキーワード）が返る。
    public static FullKeyword ParseKeyword ( NameValueCollection request , FullKeyword defaultKeyword )
    {
      // */kw-ItemHolder-keytutの場所に*/kw.aspxが置かれているものと判断する
      // http://localhost/origin/kw-hardware-statuspc-sds/kw.aspx?id=hardware-statuspc-sds-0001
      if ( request[ kw ] != null )
        return new FullKeyword( request[ kw ] );
      // kw wins over s when both are present; only null counts as missing here, so an empty kw
      // still builds a FullKeyword.
      if ( request[ s ] != null )
        return SectionDefManager.ShortKeywordToKeyword( request[ s ] );
      return defaultKeyword;
    }

    public static FullKeyword ParseKeyword ( NameValueCollection request )
    {
      return ParseKeyword( request , FullKeyword.RootKeyword );
    }
      
    // 関数プロシージャのURL用（管理モードのメニューページで使用）
    public static string ParseFn ( NameValueCollection request )
    {
      // Missing fn and ret values both become "", so callers need no null checks.
      if ( request[ fn ] == null )
        return "";
      return request[ fn ];
    }

    public static string ParseRet ( NameValueCollection request )
    {
      if ( request[ ret ] == null )
        return "";
      return request[ ret ];
    }

  }

}
