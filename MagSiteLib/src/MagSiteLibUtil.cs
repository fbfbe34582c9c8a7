/*
 * Static helpers. They rebuild the requested URL from a request or from server variables, list the
 * keywords of all section definitions and their direct children, and write a date as an element
 * split by XHTML line breaks.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text; // StringBuilderクラスを使用するのに必要
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using AWebProcedureFramework;
using NestedHtmlWriter;

namespace MagSiteLib {
  // 静的メソッド群
  public static class MagSiteLibUtil {

    // System.Web.HttpRequestの求められたURLを返すメソッド
    public static string MyGetUrl ( this HttpRequest request )
    {
      // The scheme is always http; the host comes from the Host header and the path and query from
      // RawUrl.
      return "http://" + request.Headers[ "Host" ]+ request.RawUrl;
    }

    public static string MyGetUrl ( NameValueCollection request )
    {
      // The ? is appended even when QUERY_STRING is empty or missing.
      string path = request[ "PATH_INFO" ] + "?" + request[ "QUERY_STRING" ];
      return "http://" + request[ "SERVER_NAME" ] + path;
    }

    // 総合インデクスに存在する、すべてのキーワードを取得する
    public static FullKeyword[] GetKeywordList ()
    {
      return
        SectionDefManager.GetSectionDefs().Select( c => c.keyword ).ToArray();
    }

    // 渡したキーワードの、一つ下の階層にある、サブキーワードのみを返します
    // ~/kw-ItemHolder-workocean/~/kw-ItemHolder-workocean-aaa/
    public static FullKeyword[] GetOneLevelSubKeywordList ( FullKeyword keyword )
    {
      // A child has exactly one more keyword element and must also pass IsSubKeyword, so
      // grandchildren and unrelated keywords of the same depth are left out.
      return GetKeywordList().Where( c => c.Keywords.Length == keyword.Keywords.Length+ 1 && keyword.IsSubKeyword( c ) ).ToArray();
    }

    //日付型から、日付要素に出力します
    public static void WriteDateString ( XmlWriter writer , DateTime date )
    {
      // Year, month and day texts are written in that order, with an XHTML br between each pair.
      writer.WriteStartElement( "date" , XhtmlSynthesizer.Namespace.Interim );
      writer.WriteString( date.ToString( "yyyy年" ) );
      writer.WriteStartElement( "br" , "http://www.w3.org/1999/xhtml" );
      writer.WriteEndElement();
      writer.WriteString( date.ToString( "MM月" ) );
      writer.WriteStartElement( "br" , "http://www.w3.org/1999/xhtml" );
      writer.WriteEndElement();
      writer.WriteString( date.ToString( "dd日" ) );
      writer.WriteEndElement();
    }

  }
}
