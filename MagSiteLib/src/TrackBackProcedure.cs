/*
 * Drives TrackBack ping sending for one article as a two-page admin procedure under the name
 * tbsend. Each URL moves through the item's lists: waiting, then processing while it is sent, then
 * already-sent on success or pending otherwise. Each change is saved by Update under a lock on the
 * item. The notify page only peeks at the next URL. The result page claims it, transmits, and on
 * success redirects back to the procedure for the following URL, so the loop stops once the
 * waiting list is empty.
 */
using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using AWebProcedureFramework;
using NestedHtmlWriter;

namespace MagSiteLib {
  public class TrackBackProcedure {

    /// <summary>
    /// Pairs the name tbsend and AdminFn.aspx with the notify and result writers; the result page
    /// builds its resend and continue links from this entry.
    /// </summary>
    public static WebProcedureItem TrackBackSendWebProcItem = new WebProcedureItem( "tbsend" , "AdminFn.aspx" , writeSendingNotifyPage , writeSendingResultPage );

    public static void writeSendingNotifyPage ( TextWriter writer , object optionalParameter )
    {
      // トラックバックを送信する記事のInit
      Page page = (Page) optionalParameter;
      var id = URIQueryParser.ParseID( page.Request.Params ); // 記事のID
      var item = GeneralContentsHandler.GetItem( id );// IDから記事を特定

      string url = null;
      // Reads the lists under the same lock the result page uses but changes nothing, so reloading
      // this page sends no ping.
      lock ( item ) {// ドラフトのときはItemDraft [MT]

        // 何度も同じトラックバック送信先に送ってしまうと気まずいので、
        // 表示と結果返してよろしいかどうかの確認は別ページに分ける、 
        //   本当は管理モードの時に{body}に出したいが、何度も送信することになってさらに間が悪いのだ。

        if ( page.Request[ "forceToResendUrl" ] != null ) { // 再送信する場合（forceToResendUrlというパラメータが存在する場合）
          // A forceToResendUrl parameter overrides the queue and is shown even when that URL sits
          // in no list.
          url = page.Request[ "forceToResendUrl" ]; // URLはそのパラメータ
        } else if ( item.GetWaitingTrackBackUrls().Count > 0 ) { // 送信先リスト[ping_packing3_url]の残り件数が0じゃなければ：
          url = (string) item.GetWaitingTrackBackUrls()[ 0 ]; // 最初のURLを選ぶ
        }
      } //[MT]この行で排他ロック解除 [MT]

      // With no forced URL and an empty waiting list there is nothing left, so the finish page
      // with the admin footer is shown.
      if ( url == null ) {
        // もし送信先urlがnullだったら：
        using (var document = new MyOutputDocument(page.Response.Output,"TrackBack ping送信の終了", item.Keyword)) {
          document.B.WriteHxText( 1 , "TrackBack ping送信の終了" );
          document.B.WritePText( "送信対象リストの全てのTrackBack URLへの送信を完了しました。" );
          WriteLib.WriteHorizontalLine( document.B );
          WriteLib.WriteAdminFooter( document.B , item.Keyword );
        }
      } else {
        using (var document = new MyOutputDocument(page.Response.Output, "TrackBack ping送信中", item.Keyword)) {
          document.B.WriteHxText( 1 , "TrackBack ping送信中" );
          document.B.WritePText( "TrackBack ping送信中……" );
          document.B.WritePText( "送信先: " + url );
          using ( var p = document.B.CreateP() ) {
            p.WriteClassAttr( "error" );
            p.WriteText( "送信終了までWebブラウザを操作しないでお待ち下さい。Webブラウザの進む、戻るなどのボタンや、お気に入りを操作しないようにお願いいたします。" );
          }
          WriteLib.WriteHorizontalLine( document.B );
        }
      }
    }

    public static void writeSendingResultPage ( TextWriter writer , object optionalParameter )
    {

      // トラックバックを送信する記事のInit
      Page page = (Page) optionalParameter;
      var id = URIQueryParser.ParseID( page.Request.Params ); // 記事のID
      var item = GeneralContentsHandler.GetItem( id );// IDから記事を特定

      // url, isSuccess and forceFlg are read by the duplicate check and the finally block, so they
      // are declared outside the try.
      string url = null;
      bool isSuccess = false;
      bool forceFlg = false;
      try {

        // 何度も同じトラックバック送信先に送ってしまうと気まずいので、
        // 表示と結果返してよろしいかどうかの確認は別ページに分ける、 
        //   本当は管理モードの時に{body}に出したいが、何度も送信することになってさらに間が悪いのだ。

        lock ( item ) {// ドラフトのときはItemDraft [MT]
          if ( page.Request[ "forceToResendUrl" ] != null ) { // 再送信する場合（forceToResendUrlというパラメータが存在する場合）
            url = page.Request[ "forceToResendUrl" ]; // URLはそのパラメータ
            // A forced URL is first returned from pending to waiting, then claimed into processing
            // like a queued one.
            item.MovePendingTrackBackUrlToWaiting( url ); // post BEGIN_URL to queue if queue doesn't have it 
            item.MoveWaitingTrackBackUrlToProcessing( url ); // ペンディングリストのurl番目の項目を送信待ちリスト[ping_packing3]に移動し、送信待ちリストのurlを処理中リストtmp_url[ping_packing2_url]に移動する
            item.Update();
            forceFlg = true;
          } else if ( item.GetWaitingTrackBackUrls().Count > 0 ) { // 送信先リスト[ping_packing3_url]の残り件数が0じゃなければ：
            url = (string) item.GetWaitingTrackBackUrls()[ 0 ]; // 最初のURLを選ぶ
            item.MoveWaitingTrackBackUrlToProcessing( url ); // ペンディングリストのurl番目の項目を送信待ちリスト[ping_packing3]に移動し、送信待ちリストのurlを処理中リストtmp_url[ping_packing2_url]に移動する
            // Saving inside the lock persists the claimed URL before the slow send starts.
            item.Update();
          }
        } //[MT]この行で排他ロック解除 [MT]

        // Nothing was claimed, so finally skips its list update.
        if ( url == null ) {
          // もし送信先urlがnullだったら：
          using (var document = new MyOutputDocument(page.Response.Output, "TrackBack ping送信の終了", item.Keyword)) {
            document.B.WriteHxText( 1 , "TrackBack ping送信の終了" );
            document.B.WritePText( "送信対象リストの全てのTrackBack URLへの送信を完了しました。" );
            WriteLib.WriteHorizontalLine( document.B );
            WriteLib.WriteAdminFooter( document.B , item.Keyword );
          }
          return;
        } else if ( !forceFlg && item.GetAlreadySentTrackBackUrls().Contains( url ) ) {
          // MEMO: ドラフトいじる前はここもlock()の範囲内に含まれていたが、排他制御により都合が悪くなっていたので範囲外にだした。
          using (var document = new MyOutputDocument(page.Response.Output, "TrackBack ping重複送信の確認", item.Keyword)) {
            // A queued URL already in the already-sent list is not pinged again. Because isSuccess
            // stays false, finally moves it to pending while the admin chooses to resend or delete
            // it.
            document.B.WriteHxText( 1 , "TrackBack ping重複送信の確認" );
            document.B.WritePText( "指定されたURLは、既にTrackBack ping送信を行っています。" );
            document.B.WritePText( "送信先: " + url );
            using ( var p = document.B.CreateP() ) {
              p.WriteText( "[" );
              p.WriteAText( WriteLib.BuildUrlToSendingTrackBackProcedure( TrackBackSendWebProcItem , id , url ) , "このTrackBack URLに対して再送信する" );
              p.WriteText( "][" );
              p.WriteAText( "AdminFn.aspx?fn=deltbreqconf&id=" + id.ID + "&url=" + System.Web.HttpUtility.UrlEncode( url ) , "このTrackBack URLを削除して、TrackBack pingを続ける" );
              p.WriteText( "]" );
            }
            WriteLib.WriteHorizontalLine( document.B );
            document.B.WritePText( "御注意: 上の2つのリンク以外の操作を行うと、これ以後のTrackBack ping送信に作業が進まなくなり、送信されません。" );
            WriteLib.WriteHorizontalLine( document.B );
          }
          return;
        } else {
          // Succeeded is read straight after construction, with no separate send call. The ping
          // carries the article's absolute URL, its full subject, its digest text and the section
          // title.
          TrackBackTransmitter sendingTransmitter = new TrackBackTransmitter( WriteLib.BuildContentAbsoluteUrl( page.Request.Url , item.ItemID ) , url , item.SubjectFull , item.GetDigestText() , SectionDefManager.GetSectionDef( item.Keyword ).Title );

          if ( !sendingTransmitter.Succeeded ) {
            // A failed send becomes an exception so the catch below renders the same error page as
            // any other fault.
            throw new ApplicationException( sendingTransmitter.Message );
          }
          isSuccess = true;
        }
      } catch ( Exception e ) {
        // url may still be null here when the failure came before a URL was chosen.
        using (var document = new MyOutputDocument(page.Response.Output, "TrackBack ping送信のエラー", item.Keyword)) {

          document.B.WriteHxText( 1 , "TrackBack ping送信のエラー" );
          document.B.WritePText( "TrackBack pingの送信に失敗しました。" );
          document.B.WritePText( "送信先: " + url );
          using ( NhP p = document.B.CreateP() ) {
            p.WriteText( "[" );
            p.WriteAText( WriteLib.BuildUrlToSendingTrackBackProcedure( TrackBackSendWebProcItem , id , url ) ,
                          "このTrackBack URLに対して再送信する" );
            p.WriteText( "][" );
            // Without a url argument, the link restarts the procedure, which pulls the next
            // waiting URL; this one goes to pending in finally.
            p.WriteAText( WriteLib.BuildUrlToSendingTrackBackProcedure( TrackBackSendWebProcItem , id ) ,
                          "このTrackBack URLをペンディングリストに入れTrackBack pingを続ける" );
            p.WriteText( "][" );
            p.WriteAText( "AdminFn.aspx?fn=deltbreqconf&id=" + id.ID + "&url=" + System.Web.HttpUtility.UrlEncode( url ) , "このTrackBack URLを削除して、TrackBack pingを続ける" );
            p.WriteText( "]" );
          }
          document.B.WritePText( "ペンディングリストに入れたTrackBack URLは、あとで再び送信を試みることができます。コンテンツの作成ページで、ペンディングリストのこのURLを選択した後、[選択したTrackBack URLを再度トラックバック送信対象に]ボタンをクリックして下さい。" );
          WriteLib.WriteHorizontalLine( document.B );

          document.B.WritePText( "御注意: 上の3つのリンク以外の操作を行うと、これ以後のTrackBack ping送信に作業が進まなくなり、送信されません。" );
          WriteLib.WriteHorizontalLine( document.B );
          document.B.WriteHxText( 2 , "例外情報" );
          // The exception text is written one paragraph per line so the stack frames stay readable
          // in XHTML.
          using ( StringReader sr = new StringReader( e.ToString() ) ) {
            for ( ;;) {
              string line = sr.ReadLine();
              if ( line == null ) {
                break;
              }
              document.B.WritePText( line );
            }
          }
          WriteLib.WriteHorizontalLine( document.B );
        }
        return;
      } finally {
        // Runs on every exit path, so a claimed URL never stays in processing: success moves it to
        // already-sent, and the error and duplicate paths move it to pending.
        if ( url != null ) {
          lock ( item ) {
            if ( isSuccess ) {
              item.MoveProcessingTrackBackUrlToAlreadySent( url ); // 処理中リスト1つ取り出し、送信済みリスト登録する
              item.Update();
            } else {
              item.MoveProcessingTrackBackUrlToPending( url ); // 処理中リスト1つ取り出し、ペンディングリストに登録する
              item.Update();
            }
          }
        }
      }
      // Only a successful send reaches this line; redirecting without a url starts the next round
      // with the next waiting URL.
      page.Response.Redirect( WriteLib.BuildUrlToSendingTrackBackProcedure( TrackBackSendWebProcItem , id ) );
    }
  }
}
