/*
 * Sends a plain mail with optional attachments through an SMTP host. It does nothing when the
 * recipient, sender or host is unset.
 */
using System;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace MagSiteLib {
  // 別途メール送信を行うためのコードを表す。
  public class MailSender {
    /// <summary>
    /// Treats null, blank, "*" or nobody@nowhere, each checked after trimming, as switched off.
    /// </summary>
    private static bool isDisable ( String s )
    {
      // MEMO: isNullEmptyOrAsterisk
      if ( s == null )
        return true;
      if ( s.Trim().Equals( "" ) )
        return true;
      if ( s.Trim().Equals( "*" ) )
        return true;
      if ( s.Trim().Equals( "nobody@nowhere" ) )
        return true;
      return false;
    }

    public static void Send ( string sendto , string sendfrom , string subject , string body , string smtpServerHostName , string[] attachFileNames )
    {
      // Any disabled value makes Send return without error, so callers cannot tell a skipped mail
      // from a sent one.
      if ( isDisable( sendto ) )
        return;
      if ( isDisable( sendfrom ) )
        return;
      if ( isDisable( smtpServerHostName ) )
        return;
      // 準備
      using ( SmtpClient sc = new SmtpClient( smtpServerHostName ) ) {
        MailAddress senderAddress = new MailAddress( sendfrom );
        MailAddress toAddress = new MailAddress( sendto );
        using ( MailMessage message
          = new MailMessage( senderAddress , toAddress ) ) {
          // メールの件名
          message.SubjectEncoding = Encoding.UTF8;
          // メール本文を設定
          message.Body = body;
          // メールの件名
          message.Subject = subject;
          // 添付ファイル
          foreach ( string filePath in attachFileNames ) {
            // Every path in attachFileNames is attached as a Base64 octet stream; a null array
            // throws when the foreach enumerates it.
            Attachment attachFile = new Attachment( filePath , "application/octet-stream" );
            attachFile.TransferEncoding = TransferEncoding.Base64;
            message.Attachments.Add( attachFile );
          }

          // メール送信
          sc.Send( message );
        }
      }
    }

  }
}
