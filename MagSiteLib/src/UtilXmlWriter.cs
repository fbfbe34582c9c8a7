/*
 * Wraps XmlWriter calls so each end tag or simple element written through them is followed by a
 * CRLF whitespace node, keeping the output broken into lines.
 */
using System.Xml;

namespace MagSiteLib {
  public class UtilXmlWriter {

    // 改行
    public static void WriteNewline( XmlWriter writer )
    {
      writer.WriteWhitespace( "\r\n" );
    }

    // 閉じるメソッド
    public static void WriteEndElement( XmlWriter writer )
    {
      writer.WriteEndElement();
      WriteNewline( writer );
    }

    // 改行付きのWriteElementString
    public static void WriteElementString( XmlWriter writer , string elementName , string namespaceURI , string val )
    {
      writer.WriteElementString( elementName , namespaceURI , val );
      WriteNewline( writer );
    }
  }

}
