/*
 * Starts a Japanese XHTML Strict document. Its stylesheet comes from the keyword's section
 * definition, or is default.css when General.IsKeyword rejects the keyword.
 */
using System.IO;
using System.Web;
using System.Web.UI;
using AWebProcedureFramework;
using NestedHtmlWriter;

namespace MagSiteLib {
  public class MyOutputDocument : NhQuickDocument {

    public MyOutputDocument ( TextWriter writer , string name , FullKeyword keyword ) :
      base( writer ,
            name ,
            General.IsKeyword( keyword ) ? SectionDefManager.GetSectionDef( keyword ).StyleSheetURI : "default.css" ,
            "text/css" ,
            "ja-JP" , NhDocumentType.XhtmlStrict )
    {}
  }

}
