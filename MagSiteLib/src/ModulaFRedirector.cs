/*
 * Redirects a request for an .aspx path to the same path ending in .modf and leaves the query
 * untouched. When no lowercase .aspx occurs in the path, it writes an XHTML error page instead.
 */
using System;
using System.Web;
using NestedHtmlWriter;

namespace MagSiteLib {
  //  *.aspx の場合は *.modaf にリダイレクトする
  public class ModulaFRedirector {

    public static void Redirect (
      HttpResponse response ,
      HttpRequest request
    )
    {
      // *.aspxを*.modfに置き換える (クエリ文字列の中はそのまま)
      int queryStart = request.RawUrl.IndexOf( '?' );
      string rawPath = queryStart < 0 ? request.RawUrl : request.RawUrl.Substring( 0 , queryStart );
      // For example, /a/b.aspx?x=y.aspx becomes /a/b.modf?x=y.aspx; an unchanged result means the
      // path had no .aspx.
      string path = rawPath.Replace( ".aspx" , ".modf" ) + request.RawUrl.Substring( rawPath.Length );
      // aspxをmodfに置き換えられているか判定する
      if ( path == request.RawUrl ) {
        using ( var document = new NhQuickDocument( response.Output , "Redirect Error" , null , null , "ja-JP" , NhDocumentType.XhtmlStrict ) ) {
          document.B.WriteHxText( 1 , "Redirect Error" );
          document.B.WritePText( "拡張子.aspxのリソースのみ拡張子.modfにリダイレクトされます。" );
          document.B.WritePText( ".aspxは小文字で表記されている必要があります。大文字で指定している場合は小文字に直してご使用下さい。" );
          document.B.WritePText( "指定されたURL: " + request.RawUrl );
        }
        return;
      }
      // Passing true ends the response right after the redirect is issued.
      response.Redirect( path , true );
    }
  }
}
